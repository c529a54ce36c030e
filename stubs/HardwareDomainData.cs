// Stand-in for the outside HardwareDomainData library, which can't be had here: the Windows
// releases as data (name, architecture, version with build number, product line), with only the
// members that this project calls.
namespace Microsoft.MarketplaceServices.Ingestion.HardwareDomainData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum Architecture
    {
        X86,
        Amd64,
        Ia64,
        Arm,
        Arm64
    }

    /// <summary>
    /// The product type an INF models decoration carries.
    /// </summary>
    public enum ProductLine
    {
        Workstation = 1,
        DomainController = 2,
        Server = 3
    }

    public interface ICommonOS
    {
        Architecture Architecture { get; }

        Version Version { get; }

        ProductLine ProductLine { get; }
    }

    public class OS : ICommonOS
    {
        public string Name { get; internal set; }

        public Architecture Architecture { get; internal set; }

        public Version Version { get; internal set; }

        public ProductLine ProductLine { get; internal set; }
    }

    public class SystemOperatingSystem : ICommonOS
    {
        public Architecture Architecture { get; internal set; }

        public Version Version { get; internal set; }

        public ProductLine ProductLine { get; internal set; }
    }

    public static class OperatingSystems
    {
        /// <summary>
        /// One entry per Windows release, architecture and product line.
        /// </summary>
        public static readonly IEnumerable<OS> AllOSList = Releases.Data.Select(r => new OS { Name = r.Item1, Version = r.Item2, ProductLine = r.Item3, Architecture = r.Item4 }).ToArray();
    }

    public static class SystemOperatingSystems
    {
        public static readonly IEnumerable<SystemOperatingSystem> OSList = Releases.Data.Select(r => new SystemOperatingSystem { Version = r.Item2, ProductLine = r.Item3, Architecture = r.Item4 }).ToArray();
    }

    internal static class Releases
    {
        private const ProductLine W = ProductLine.Workstation;
        private const ProductLine S = ProductLine.Server;
        private const Architecture X86 = Architecture.X86;
        private const Architecture Amd64 = Architecture.Amd64;
        private const Architecture Ia64 = Architecture.Ia64;
        private const Architecture Arm = Architecture.Arm;
        private const Architecture Arm64 = Architecture.Arm64;

        internal static readonly IEnumerable<Tuple<string, Version, ProductLine, Architecture>> Data = new[]
        {
            Release("Windows XP", "5.1.2600", W, X86),
            Release("Windows XP x64", "5.2.3790", W, Amd64),
            Release("Windows Server 2003", "5.2.3790", S, X86, Amd64, Ia64),
            Release("Windows Vista", "6.0.6000", W, X86, Amd64),
            Release("Windows Server 2008", "6.0.6001", S, X86, Amd64, Ia64),
            Release("Windows 7", "6.1.7600", W, X86, Amd64),
            Release("Windows Server 2008 R2", "6.1.7600", S, Amd64, Ia64),
            Release("Windows 8", "6.2.9200", W, X86, Amd64, Arm),
            Release("Windows Server 2012", "6.2.9200", S, Amd64),
            Release("Windows 8.1", "6.3.9600", W, X86, Amd64, Arm),
            Release("Windows Server 2012 R2", "6.3.9600", S, Amd64),
            Release("Windows 10 1507", "10.0.10240", W, X86, Amd64),
            Release("Windows 10 1511", "10.0.10586", W, X86, Amd64),
            Release("Windows 10 1607", "10.0.14393", W, X86, Amd64),
            Release("Windows Server 2016", "10.0.14393", S, Amd64),
            Release("Windows 10 1703", "10.0.15063", W, X86, Amd64),
            Release("Windows 10 1709", "10.0.16299", W, X86, Amd64, Arm64),
            Release("Windows 10 1803", "10.0.17134", W, X86, Amd64, Arm64),
            Release("Windows 10 1809", "10.0.17763", W, X86, Amd64, Arm64),
            Release("Windows Server 2019", "10.0.17763", S, Amd64),
            Release("Windows 10 1903", "10.0.18362", W, X86, Amd64, Arm64),
            Release("Windows 10 2004", "10.0.19041", W, X86, Amd64, Arm64),
            Release("Windows Server 2022", "10.0.20348", S, Amd64),
            Release("Windows 11", "10.0.22000", W, Amd64, Arm64),
        }.SelectMany(r => r).ToArray();

        private static IEnumerable<Tuple<string, Version, ProductLine, Architecture>> Release(string name, string version, ProductLine productLine, params Architecture[] architectures)
        {
            return architectures.Select(a => Tuple.Create(name + " " + a, new Version(version), productLine, a));
        }
    }
}
