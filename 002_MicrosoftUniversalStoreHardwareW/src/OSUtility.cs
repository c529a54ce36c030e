/*
 * Translates operating-system names and OperatingSystemsV2 values into sets of discrete values,
 * then compares or combines those sets. Every comparison and set operation first expands each
 * value through GetOperatingSystemList. That method replaces a group key found in
 * OperatingSystemMapping.GetMapping() with its mapped set and wraps any other value in a
 * one-element set, so a group and its members are compared as sets of discrete values.
 * ConvertUserFriendlyNoThrow does the name lookup, and ConvertUserFriendly, ConvertUserFriendlyEx
 * and ValidateDTMResultsOS wrap it and throw when nothing matched. ParseV2 works the other way: it
 * reads a comma-separated list of enum names and collapses it to a group key when a mapping entry
 * expands to exactly the same set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    public static class OSUtility
    {
        /// <summary>
        /// Converts a user-friendly string to a list of OperatingSystems
        /// Throws an exception if the string provided doesn't match any known user-friendly entries
        /// </summary>
        /// <param name="os">a user-friendly string containig an operating system name</param>
        /// <returns>OperatingSystem corresponding to the provided string</returns>
        public static ISet<OperatingSystemsV2> ConvertUserFriendly(string os)
        {
            ISet<OperatingSystemsV2> result;
            string _;
            // The translated name is discarded here; only the set is kept.
            ConvertUserFriendlyNoThrow(os, out result, out _);
            // ConvertUserFriendlyNoThrow returns an empty set for null, empty or unknown names, so
            // this check turns each of those cases into an exception; a set holding only None is
            // rejected too.
            if (!result.Any() || result.All(operatingSystem => operatingSystem == OperatingSystemsV2.None))
            {
                throw new ArgumentOutOfRangeException("os", os, "The supplied operating system was not handled by the Convert method.");
            }
            return result;
        }

        /// <summary>
        /// Applies the same check as ConvertUserFriendly but also hands back the name in its
        /// WQReadyOperatingSystems form.
        /// </summary>
        public static void ConvertUserFriendlyEx(string os, out ISet<OperatingSystemsV2> osEnum, out string osTranslated)
        {
            ConvertUserFriendlyNoThrow(os, out osEnum, out osTranslated);
            if (!osEnum.Any() || osEnum.All(operatingSystem => operatingSystem == OperatingSystemsV2.None))
            {
                throw new ArgumentOutOfRangeException("os", os, "The supplied operating system was not handled by the Convert method.");
            }
        }

        /// <summary>
        /// Converts OperatingSystemsV2 settings into a string representation.
        /// </summary>
        /// <param name="operatingSystems">Operating systems to convert.</param>
        /// <returns>String that represents the operating systems.</returns>
        public static string ConvertToString(IEnumerable<OperatingSystemsV2> operatingSystems)
        {
            // Groups are expanded and duplicates dropped before joining, so passing a group
            // together with one of its own members lists that member once. Names come from the
            // enum's ToString, and their order follows HashSet enumeration.
            return string.Join(", ", new HashSet<OperatingSystemsV2>(operatingSystems.SelectMany(os => GetOperatingSystemList(os))));
        }

        /// <summary>
        /// Converts an operating-system string to an OperatingSystemsV2 enum.
        /// Does not throw if input unrecognized; rather, sets out values to reasonable defaults.
        /// </summary>
        public static void ConvertUserFriendlyNoThrow(string os, out ISet<OperatingSystemsV2> osEnum, out string osTranslated)
        {
            // Null or empty input gives an empty set and an empty name instead of throwing; the
            // wrappers above rely on the empty set to detect failure.
            if (string.IsNullOrEmpty(os))
            {
                osEnum = new HashSet<OperatingSystemsV2> { };
                osTranslated = string.Empty;
                return;
            }

            // Each branch accepts the name in either its SubmissionInfoOperatingSystems or its
            // WQReadyOperatingSystems form, ignoring case, and reports the WQReadyOperatingSystems
            // form. Branches are tested top to bottom, and the first match wins.
            if (os.Equals(SubmissionInfoOperatingSystems.Windows2000, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.Windows2000, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.Windows2000);
                osTranslated = WQReadyOperatingSystems.Windows2000;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsXPx86, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsXPx86, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsXPX86);
                osTranslated = WQReadyOperatingSystems.WindowsXPx86;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsXPx64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsXPx64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsXPX64);
                osTranslated = WQReadyOperatingSystems.WindowsXPx64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2003x86, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2003x86, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2003X86);
                osTranslated = WQReadyOperatingSystems.WindowsServer2003x86;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsHomeServer, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsHomeServer, StringComparison.OrdinalIgnoreCase))
            {
                // Home Server shares the WindowsServer2003X86 set but keeps its own translated
                // name, so only the name distinguishes it from Server 2003 x86.
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2003X86);
                osTranslated = WQReadyOperatingSystems.WindowsHomeServer;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2003x64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2003x64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2003X64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2003x64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2003ia64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2003ia64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2003IA64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2003ia64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsVistax86, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsVistax86, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsVistaX86);
                osTranslated = WQReadyOperatingSystems.WindowsVistax86;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsVistax64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsVistax64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsVistaX64);
                osTranslated = WQReadyOperatingSystems.WindowsVistax64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2008x86, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2008x86, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008X86);
                osTranslated = WQReadyOperatingSystems.WindowsServer2008x86;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2008x64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2008x64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008X64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2008x64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2008ia64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2008ia64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008IA64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2008ia64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.Windows7x86, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.Windows7x86, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.Windows7X86);
                osTranslated = WQReadyOperatingSystems.Windows7x86;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.Windows7x64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.Windows7x64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.Windows7X64);
                osTranslated = WQReadyOperatingSystems.Windows7x64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2008R2x64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2008R2x64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008R2X64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2008R2x64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServer2008R2ia64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServer2008R2ia64, StringComparison.OrdinalIgnoreCase))
            {
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008R2IA64);
                osTranslated = WQReadyOperatingSystems.WindowsServer2008R2ia64;
            }
            else if (os.Equals(SubmissionInfoOperatingSystems.WindowsServerSolutionsx64, StringComparison.OrdinalIgnoreCase) || os.Equals(WQReadyOperatingSystems.WindowsServerSolutionsx64, StringComparison.OrdinalIgnoreCase))
            {
                // Likewise, Server Solutions reuses the WindowsServer2008R2X64 set with a distinct
                // translated name.
                osEnum = GetOperatingSystemList(OperatingSystemsV2.WindowsServer2008R2X64);
                osTranslated = WQReadyOperatingSystems.WindowsServerSolutionsx64;
            }
            else
            {
                // Any other name falls through to the same empty result as null input.
                osEnum = new HashSet<OperatingSystemsV2> { };
                osTranslated = string.Empty;
            }

            return;
        }

        /// <summary>
        /// Validates a user-friendly plaintext string containing an operating system name,
        /// used to represent the platform results collected.
        /// </summary>
        /// <param name="os">a plaintext string containing an operating system name</param>
        public static void ValidateDTMResultsOS(string os)
        {
            // Called only for its exception: the converted set is discarded, so an unrecognized
            // name throws ArgumentOutOfRangeException and a recognized one returns without effect.
            ConvertUserFriendly(os);
        }

        /// <summary>
        /// Compares two group of operating systems, and returns true if operatingSystems1 contains all of the operating systems in
        /// operatingSystems2.
        /// </summary>
        public static bool ContainsV2(OperatingSystemsV2 operatingSystems1, OperatingSystemsV2 operatingSystems2)
        {
            // Both sides are expanded first, so a group contains each of its members while a
            // single member does not contain its group. An empty expansion on the right is
            // contained by anything, because IsSupersetOf an empty set is true.
            var os1List = GetOperatingSystemList(operatingSystems1);
            var os2List = GetOperatingSystemList(operatingSystems2);
            return os1List.IsSupersetOf(os2List);
        }

        /// <summary>
        /// Compares two group of operating systems, and returns true if operatingSystems1 contains all of the operating systems in
        /// operatingSystems2.
        /// </summary>
        public static bool ContainsV2(IEnumerable<OperatingSystemsV2> operatingSystems1, IEnumerable<OperatingSystemsV2> operatingSystems2)
        {
            // Each input may mix group keys and single values; both are flattened into one set
            // before the superset test. An empty second sequence therefore returns true.
            var osList1 = new HashSet<OperatingSystemsV2>(operatingSystems1.SelectMany(os => GetOperatingSystemList(os)));
            var osList2 = new HashSet<OperatingSystemsV2>(operatingSystems2.SelectMany(os => GetOperatingSystemList(os)));
            return osList1.IsSupersetOf(osList2);
        }

        /// <summary>
        /// Checks if operatingSystems1 contains at least one item from operatingSystems2.
        /// </summary>
        public static bool ContainsAnyV2(OperatingSystemsV2 operatingSystems1, OperatingSystemsV2 operatingSystems2)
        {
            var os1List = GetOperatingSystemList(operatingSystems1);
            var os2List = GetOperatingSystemList(operatingSystems2);
            // True when the two expansions share at least one value. For example, a group and one
            // of its members overlap, while two different single values do not. An empty side
            // always gives false.
            return os1List.Intersect(os2List).Any();
        }

        /// <summary>
        /// Checks if operatingSystems contains at least one item in subset.
        /// </summary>
        public static bool ContainsAnyV2(IEnumerable<OperatingSystemsV2> operatingSystems, IEnumerable<OperatingSystemsV2> subset)
        {
            // Flattens both sequences the same way ContainsV2 does; an empty subset gives false,
            // the opposite of ContainsV2's result.
            var expandOs = new HashSet<OperatingSystemsV2>(operatingSystems.SelectMany(os => GetOperatingSystemList(os)));
            var expandSubset = new HashSet<OperatingSystemsV2>(subset.SelectMany(os => GetOperatingSystemList(os)));
            return expandOs.Intersect(expandSubset).Any();
        }

        /// <summary>
        /// Returns true if the value is not a group entry of the operating system mapping.
        /// </summary>
        internal static bool IsDiscreteOSValue(OperatingSystemsV2 operatingSystems)
        {
            // A value counts as discrete when it is not a mapping key, meaning
            // GetOperatingSystemList would wrap it rather than expand it.
            return (!OperatingSystemMapping.GetMapping().ContainsKey(operatingSystems));
        }

        public static ISet<OperatingSystemsV2> GetOperatingSystemList(OperatingSystemsV2 operatingSystems)
        {
            // For a group key, the set held by the mapping is returned as is; any other value,
            // None included, is wrapped in a new one-element set.
            if (OperatingSystemMapping.GetMapping().TryGetValue(operatingSystems, out var mappedOperatingSystems))
            {
                return mappedOperatingSystems;
            }

            return new HashSet<OperatingSystemsV2> { operatingSystems };
        }

        public static ISet<OperatingSystemsV2> ParseV2(string operatingSystems)
        {
            // Tokens are expanded to discrete values, so a string naming a group and a string
            // listing all of that group's members yield the same set here.
            var osSet = GenerateOsSetFromString(operatingSystems);
            if (!osSet.Any())
            {
                // Empty, blank or wholly unrecognized input returns an empty set.
                return new HashSet<OperatingSystemsV2> { };
            }

            // Looks for a group whose expansion equals the parsed set exactly; a partial overlap
            // does not count.
            var matchedEntries = OperatingSystemMapping.GetMapping().Where(entry => entry.Value.SetEquals(osSet));
            if (!matchedEntries.Any())
            {
                // With no exact match, the flattened discrete values are returned, so the result
                // may hold several values.
                return osSet;
            }

            // If several groups expand to the same set, the last one in mapping enumeration order
            // is chosen. The result is then a single group key; for example, tokens listing every
            // member of one group collapse to that group's key.
            return new HashSet<OperatingSystemsV2> { matchedEntries.Last().Key };
        }

        public static IEnumerable<OperatingSystemsV2> Intersect(IEnumerable<OperatingSystemsV2> operatingSystems1, IEnumerable<OperatingSystemsV2> operatingSystems2)
        {
            // Returns the discrete values common to both expanded inputs, never collapsed back to
            // a group key as ParseV2 does.
            return new HashSet<OperatingSystemsV2>(
                operatingSystems1.SelectMany(t => GetOperatingSystemList(t)).Intersect(operatingSystems2.SelectMany(t => GetOperatingSystemList(t))));
        }

        public static ISet<OperatingSystemsV2> Union(IEnumerable<OperatingSystemsV2> operatingSystems1, IEnumerable<OperatingSystemsV2> operatingSystems2)
        {
            // Flattens both sides the same way and returns their combined discrete values without
            // duplicates.
            return new HashSet<OperatingSystemsV2>(operatingSystems1.SelectMany(t => GetOperatingSystemList(t))
                                                .Union(operatingSystems2.SelectMany(t => GetOperatingSystemList(t))));
        }

        private static ISet<OperatingSystemsV2> GenerateOsSetFromString(string operatingSystems)
        {
            // Splits on commas, trims each token and drops blank ones, so " A, ,B " gives the two
            // tokens A and B.
            var tokenList = operatingSystems.Trim().Split(',').Select(os => os.Trim()).Where(os => !string.IsNullOrWhiteSpace(os));
            var entryList = tokenList.SelectMany(osString =>
            {
                // This Enum.TryParse overload is case-sensitive and also accepts numeric strings;
                // a parsed group name is expanded immediately.
                if (Enum.TryParse(osString, out OperatingSystemsV2 entry))
                {
                    return GetOperatingSystemList(entry);
                }
                // An unparsable token becomes None and is filtered out below along with any
                // literal None, so bad tokens are ignored rather than failing the whole parse.
                return new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.None };
            }).Where(os => os != OperatingSystemsV2.None);
            return new HashSet<OperatingSystemsV2>(entryList);
        }
    }
}
