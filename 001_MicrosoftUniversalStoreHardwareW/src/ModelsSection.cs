/*
 * Ties one models section to the manufacturer entry that names it. It derives an OsDecorator from
 * the entry's models-section name and the section's resolved name. It then builds one Device per
 * directive, passing itself to each as its parent.
 */
using System.Linq;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public sealed class ModelsSection
    {
        internal ModelsSection(ManufacturerIdentifier manufacturerIdentifier, GenericSection genericSection)
        {
            ManufacturerIdentifier = manufacturerIdentifier;
            GenericSection = genericSection;
            OsDecorator = new OsDecorator(manufacturerIdentifier.ModelsSectionName, genericSection.Name);
            Devices = genericSection.Select(d => new Device(d, this)).ToArray();
        }

        public OsDecorator OsDecorator { get; private set; }

        public System.Collections.Generic.IEnumerable<Device> Devices { get; private set; }

        public ManufacturerIdentifier ManufacturerIdentifier { get; private set; }

        public GenericSection GenericSection { get; private set; }

    }
}
