namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Globalization;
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
            // A missing DriverVer line or a missing or unparseable date leaves Date as
            // DateTime.MinValue, and no error is raised. The date is month/day/year whatever the
            // machine's culture.
            var values = directive != null ? directive.Values : new string[0];
            DateTime.TryParse(values.FirstOrDefault(), CultureInfo.InvariantCulture, DateTimeStyles.None, out _date);
            var versionParam = values.Skip(1).FirstOrDefault();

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
