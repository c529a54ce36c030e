namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MarketplaceServices.Ingestion.HardwareDomainData;

    /// <summary>
    /// Represents an inf file decoration for an operating system.
    /// </summary>
    public class OsDecorator : IOsDecorator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OsDecorator" /> class.
        /// </summary>
        public OsDecorator()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OsDecorator"/> class.
        /// </summary>
        /// <param name="name">The name portion of the decorator.</param>
        /// <param name="decorator">The name decorator.</param>
        public OsDecorator(string name, string decorator)
        {
            // Works out architecture, score and matching OS set once, so GetScore only has to
            // check set membership.
            var o = GetSupportedOS<OS>(name, decorator, MarketplaceServices.Ingestion.HardwareDomainData.OperatingSystems.AllOSList);
            Architecture = o.Item1;
            Score = o.Item2;
            OperatingSystems = o.Item3;
        }

        /// <summary>
        /// Gets the supported system operating systems based on the decoration.
        /// </summary>
        public HashSet<SystemOperatingSystem> GetSupportedSystemOS(string name, string decorator)
        {
            var o = GetSupportedOS<SystemOperatingSystem>(name, decorator, SystemOperatingSystems.OSList);

            return o.Item3;
        }

        /// <summary>
        /// Gets the version that matches the decorator for a models section.
        /// </summary>
        private static Tuple<Architecture, long, HashSet<T>> GetSupportedOS<T>(string name, string decorator, IEnumerable<T> osList)
            where T : ICommonOS
        {
            // The decorator has the form name[.arch[.major[.minor[.producttype[.x[.build]]]]]];
            // the part right after name is element 0, which is expected to be empty.
            Architecture lastArchitecture = Architecture.X86;
            long combinedScore = 0;
            HashSet<T> list = new HashSet<T>(osList);
            int score = 0;

            // A case-insensitive prefix check. Anything after name is split on dots, so name must
            // be followed by "." or nothing.
            if (!decorator.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                throw new InfLoadException("The name does not match the decorator.");
            }

            var decoration = decorator.Substring(name.Length).ToLower().Split('.');
            var architecture = string.Empty;
            if (decoration.Count() > 1)
            {
                architecture = decoration[1];
            }

            switch (architecture.ToLower())
            {
                case "":
                    lastArchitecture = Architecture.X86;
                    // Lower scores are less specific. Empty, "nt" and "ntx86" rank 0, 1 and 2, and
                    // all other architectures start at 0.
                    score = 0; 
                    break;
                case "nt":
                    lastArchitecture = Architecture.X86;
                    score = 1;
                    break;
                case "ntx86":
                    lastArchitecture = Architecture.X86;
                    score = 2;
                    break;
                case "ntamd64":
                    lastArchitecture = Architecture.Amd64;
                    break;
                case "ntia64":
                    lastArchitecture = Architecture.Ia64;
                    break;
                case "ntarm":
                    lastArchitecture = Architecture.Arm;
                    break;
                case "ntarm64":
                    lastArchitecture = Architecture.Arm64;
                    break;

                default:
                    throw new InfLoadException("Invalid architecture in models section decorator specified: " + architecture);
            }

            // After this, only OSes of the decorated architecture remain; the version and product
            // filters below only narrow the set further.
            list.RemoveWhere(o => o.Architecture != lastArchitecture);

            // check for a os version requirement
            int buildNumber = 0;
            // Major and minor version are lower bounds. Each part that is present adds 10 to the
            // score, and a part that is not a number makes int.Parse throw FormatException.
            if (decoration.Count() > 2 && !string.IsNullOrWhiteSpace(decoration[2]))
            {
                int majorVersion = int.Parse(decoration[2]);
                score += 10;
                list.RemoveWhere(o => o.Version.Major < majorVersion);

                // if there is something specified after the version number
                if (decoration.Count() > 3 && !string.IsNullOrWhiteSpace(decoration[3]))
                {
                    int minorVersion = int.Parse(decoration[3]);
                    score += 10;
                    list.RemoveWhere(o => o.Version < new Version(majorVersion, minorVersion));

                    // check for build numbers
                    if (decoration.Count() > 6)
                    {
                        buildNumber = int.Parse(decoration[6]);
                        score += 10;
                        list.RemoveWhere(o => o.Version < new Version(majorVersion, minorVersion, buildNumber));
                    }
                }
            }

            // check for ProductType
            if (decoration.Count() > 4 && !string.IsNullOrWhiteSpace(decoration[4]))
            {
                string type = decoration[4];
                // The "0x" or "x" prefix is removed. What is left is parsed as a ProductLine name
                // or its decimal value, and an unknown value makes Enum.Parse throw.
                if (type.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    type = type.Substring(2);
                }
                else if (type.StartsWith("x", StringComparison.OrdinalIgnoreCase))
                {
                    type = type.Substring(1);
                }

                var productType = (ProductLine)Enum.Parse(typeof(ProductLine), type);
                score += 10;
                list.RemoveWhere(o => o.ProductLine != productType);
            }

            // This puts number of supported OSes first (lower being better) then score, then build number

            combinedScore = (((long)list.Count * 100 - score) * int.MaxValue) - buildNumber;
            return Tuple.Create(lastArchitecture, combinedScore, list);
        }

        /// <summary>
        /// Gets the architecture of the decorator.
        /// </summary>
        internal Architecture Architecture { get; private set; }

        /// <summary>
        /// Set only by the two-argument constructor; with the default constructor, GetScore throws
        /// on a null set.
        /// </summary>
        private HashSet<OS> OperatingSystems { get; set; }

        /// <summary>
        /// Gets the score of the decorator based on the operating system.
        /// </summary>
        /// <value>
        /// The score.
        /// </value>
        internal long Score { get; private set; }

        /// <summary>
        /// Gets the short operating system decorator for attestation purposes.
        /// </summary>
        /// <returns>The Os Decorator's string representation.</returns>
        public static string GetShortOperatingSystemDecoratorForAttestation(OS operatingSystem)
        {
            return string.Concat(operatingSystem.Name, ".", GetArchitectureWithoutPlatformPrefix(operatingSystem.Architecture), ".", operatingSystem.Version);
        }

        /// <summary>
        /// Gets the short operating system decorator.
        /// </summary>
        /// <returns>The Os Decorator's string representation.</returns>
        public static string GetShortOperatingSystemDecorator(OS operatingSystem)
        {
            return GetArchitectureWithoutPlatformPrefix(operatingSystem.Architecture) + "." + operatingSystem.Version;
        }

        /// <summary>
        /// Gets the short architecture.
        /// </summary>
        /// <param name="architecture">The architecture.</param>
        /// <returns>The string representation of the Architecture.</returns>
        public static string GetArchitectureWithoutPlatformPrefix(Architecture architecture)
        {
            string result = string.Empty;
            // An architecture value not listed here yields an empty string.
            switch (architecture)
            {
                case Architecture.X86:
                    result = "x86";
                    break;
                case Architecture.Amd64:
                    result = "amd64";
                    break;
                case Architecture.Ia64:
                    result = "ia64";
                    break;
                case Architecture.Arm:
                    result = "arm";
                    break;
                case Architecture.Arm64:
                    result = "arm64";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Gets the score for the given operating system based on the decorator.
        /// </summary>
        /// <param name="operatingSystem">The operating system.</param>
        /// <returns>
        /// A value of null if the decorator does not support the OS, else
        /// the score of the decorator for the operating system.
        /// </returns>
        internal long? GetScore(OS operatingSystem)
        {
            return !OperatingSystems.Contains(operatingSystem) ? (long?)null : Score;
        }
    }
}
