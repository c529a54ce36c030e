namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Linq;

    /// <summary>
    /// Parses the DriverVer directive, a date followed by a version.
    /// </summary>
    public class DriverVer
    {
        private readonly DateTime _date;
        private readonly Version _version;

        internal DriverVer(GenericDirective directive)
        {
            // A missing or unparseable date leaves Date as DateTime.MinValue, and no error is
            // raised.
            DateTime.TryParse(directive.Values.FirstOrDefault(), out _date);
            var versionParam = directive.Values.Skip(1).FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(versionParam))
            {
                if (Version.TryParse(versionParam, out _version))
                {
                    if (_version.Build == -1 || _version.Revision == -1)
                        _version = new Version(_version.Major, _version.Minor, Math.Max(_version.Build, 0), Math.Max(_version.Revision, 0));
                }
            }
        }

        public DateTime Date { get { return _date; } }

        public Version Version { get { return _version; } }
    }
}
