/*
 * Wraps one models-section line as a device: its resolved key is the description, its first value
 * names the install section, and its second value, lowercased, is the hardware ID.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System.Globalization;
    using System.Linq;

    public class Device
    {
        private readonly GenericDirective _directive;

        internal Device(GenericDirective directive, ModelsSection modelsSection)
        {
            _directive = directive;
            // Lookup falls back from the install section name plus ".nt" and the architecture, to
            // the name plus ".nt", then to the bare name; if none exists, InstallSection stays
            // null.
            var nt = "nt" + OsDecorator.GetArchitectureWithoutPlatformPrefix(modelsSection.OsDecorator.Architecture);
            var installSection = _directive.Section.Inf.GetSection(InstallSectionName + "." + nt);
            if (installSection == null)
            {
                installSection = _directive.Section.Inf.GetSection(InstallSectionName + ".nt");
            }

            if (installSection == null)
            {
                installSection = _directive.Section.Inf.GetSection(InstallSectionName);
            }

            if (installSection != null)
            {
                this.InstallSection = new InstallSection(installSection);
            }
        }

        public string DeviceDescription
        {
            get { return _directive.Key; }
        }

        public string HardwareId
        {
            // Gives null when the line has fewer than two values; any values after the second are
            // ignored.
            get { return _directive.Values.Skip(1).Select(h => h.ToLower(CultureInfo.InvariantCulture)).FirstOrDefault(); }
        }

        public InstallSection InstallSection { get; private set; }

        private string InstallSectionName
        {
            // First() throws on a line with no values, so the constructor fails for such a line.
            get { return _directive.Values.First(); }
        }
    }
}
