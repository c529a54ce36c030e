namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Manufacturer identifier.
    /// </summary>
    public class ManufacturerIdentifier
    {
        private readonly GenericDirective _manufacturerIdentifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerIdentifier"/> class.
        /// </summary>
        /// <param name="directive">The directive.</param>
        internal ManufacturerIdentifier(GenericDirective directive)
        {
            if (directive == null)
            {
                throw new ArgumentNullException("directive");
            }

            this._manufacturerIdentifier = directive;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                // A directive without a key is a bare models section name, so that value is used
                // as the name.
                return string.IsNullOrWhiteSpace(this._manufacturerIdentifier.Key) ?
                    this._manufacturerIdentifier.Value : this._manufacturerIdentifier.Key;
            }
        }

        /// <summary>
        /// Gets the name of the models section, without the os decorator.
        /// </summary>
        /// <value>
        /// The name of the models section without the os decorator.
        /// </value>
        public string ModelsSectionName
        {
            get
            {
                // With a key, the first value is the models section and any later values are OS
                // decorations.
                return string.IsNullOrWhiteSpace(this._manufacturerIdentifier.Key) ?
                    this._manufacturerIdentifier.Value : this._manufacturerIdentifier.Values.FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets the names of the models sections for this manufacturer ID.
        /// </summary>
        /// <value>
        /// The names of the models sections for this manufacturer ID.
        /// </value>
        public IEnumerable<string> ModelsSectionNames
        {
            get
            {
                var modelsSectionName = this.ModelsSectionName;

                yield return modelsSectionName;

                foreach (var version in this.TargetOsVersions)
                {
                    // Example: a models section "Mfg" with target "NTamd64" yields "Mfg", then
                    // "Mfg.NTamd64".
                    yield return string.Join(".", this.ModelsSectionName, version);
                }
            }
        }

        /// <summary>
        /// Gets the target os versions with which to combine with the models section name
        /// </summary>
        public IEnumerable<string> TargetOsVersions
        {
            get
            {
                // Without a key, the single value is the section name, so Skip(1) yields no
                // targets.
                return this._manufacturerIdentifier.Values.Skip(1);
            }
        }
    }
}
