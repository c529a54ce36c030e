/*
 * Contract that maps a models section name and its decoration to the operating systems it covers.
 */
using System.Collections.Generic;
using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public interface IOsDecorator
    {
        HashSet<SystemOperatingSystem> GetSupportedSystemOS(string name, string decorator);
    }
}
