/*
 * Picks the first section whose resolved name is "manufacturer", ignoring case, and turns each of
 * its directives into a ManufacturerIdentifier. When no such section exists,
 * ManufacturerIdentifiers is left null, not empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public class ManufacturerSection
    {
        private readonly GenericSection _manufacturerSection;

        internal ManufacturerSection(IEnumerable<GenericSection> sections)
        {
            _manufacturerSection = sections.FirstOrDefault(s => s.Name.Equals("manufacturer", System.StringComparison.OrdinalIgnoreCase));

            if (_manufacturerSection == null)
            {
                return;
            }
            ManufacturerIdentifiers = _manufacturerSection.Select(d => new ManufacturerIdentifier(d)).ToArray();
        }

        public IEnumerable<ManufacturerIdentifier> ManufacturerIdentifiers { get; private set; }
    }
}
