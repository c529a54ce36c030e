/*
 * Expands operating system group values into the sets of single operating systems they stand for,
 * using a fixed parent-to-children table in which a child may itself be a group. GetMapping is the
 * only public entry point. On its first call it runs each key of OsMappingDefinition through the
 * recursive GetFullOperatingSystemList and stores the flattened result in OsSetCache; later calls
 * return that same dictionary. A group value never appears inside a computed set, because only
 * values that are not keys of the table are ever returned as members. The cache is shared by all
 * callers, and the fill is guarded by locking on the cache object itself.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This class provides mapping between parent and child operating systems.
    /// </summary>
    public static class OperatingSystemMapping
    {
        /// <summary>
        /// Returns mapping of parent to child operating systems.
        /// </summary>
        /// <returns>Returns a dictionary with parent operating system as key and child operating systems as value. </returns>
        public static Dictionary<OperatingSystemsV2, ISet<OperatingSystemsV2>> GetMapping()
        {
            // The cache is filled on the first call when it is empty and then reused. The check
            // and the fill are locked, so a thread that finds the cache being filled waits for the
            // whole map.
            lock (OsSetCache)
            {
                // An empty cache means no fill has happened yet. After the first fill it holds one
                // entry per key of OsMappingDefinition, so later calls go straight to the return.
                // Because only emptiness is checked, the cache is never rebuilt once filled.
                if (!OsSetCache.Any())
                {
                    // Only keys of the table get cache entries. A single value such as Windows7X86
                    // is not a key, so the returned dictionary has no entry for it. Looking it up
                    // with the indexer throws KeyNotFoundException, and TryGetValue returns false.
                    foreach (var parentRootOS in OsMappingDefinition.Keys)
                    {
                        // Each key is expanded on its own, without reusing results already
                        // computed for other keys. A nested group is therefore flattened again
                        // every time it appears: AllWindows8Client is computed as its own entry
                        // and again inside AllWindows8, AllWindows7AndAbove and V2CatalogOSes.
                        // This work happens only on the call that fills the cache, while the lock
                        // is held.
                        OsSetCache.Add(parentRootOS, GetFullOperatingSystemList(parentRootOS));
                    }
                }
            }

            // The dictionary returned is the cache itself, not a copy, and it is returned after
            // the lock is released. All callers share it and its ISet values, so any change a
            // caller makes to the dictionary or to one of its sets is seen by every later caller.
            return OsSetCache;
        }

        /// <summary>
        /// This function will recursively find all supported operating systems for the given one
        /// e.g. AllWindows8 will turn into {Windows8X64, Windows8x86, Windows8ARM}
        /// </summary>
        /// <param name="operatingSystems">The operating systems.</param>
        /// <returns>Returns hash set of operating systems.</returns>
        private static ISet<OperatingSystemsV2> GetFullOperatingSystemList(OperatingSystemsV2 operatingSystems)
        {
            // A value that is not a key of the table is a leaf and comes back as a one-element set
            // of itself. This is also where the recursion stops. Each nested call moves one level
            // down the table, so the recursion ends only while the table has no cycles. A group
            // listed inside its own children, directly or through other groups, would keep
            // recursing without end.
            if (!OsMappingDefinition.TryGetValue(operatingSystems, out var children))
            {
                // No mapping found, but this is a leaf node so return it as is
                return new HashSet<OperatingSystemsV2>() { operatingSystems };
            }

            // A group key is not added to its own result; only the leaves reached below it are. A
            // key whose child set was empty would therefore come back as an empty set.
            IEnumerable<OperatingSystemsV2> ret = new HashSet<OperatingSystemsV2>();
            // Children may be leaves or further groups in any mix. For example, AllARM64 lists the
            // single value WindowsServer_v100_ARM64 next to groups such as
            // AllWindows_v100_RS4_ARM64, and both kinds go through the same recursive call.
            foreach (var unpackedOne in children)
            {
                // The recursive call runs right away because it is an argument, but Union only
                // chains a lazy sequence that drops duplicates when it is enumerated. Duplicates
                // arise where branches overlap. For V2CatalogOSes, AllWindows8 expands to
                // Windows8X86, Windows8X64, Windows8ARM and WindowsServer2012X64, and its sibling
                // AllWindowsServer2012 yields WindowsServer2012X64 again. That value appears only
                // once in the result.
                ret = ret.Union(GetFullOperatingSystemList(unpackedOne));
            }

            // Copying into a new HashSet enumerates the chained Union sequence once, so the caller
            // gets a concrete set rather than a deferred query that would redo the unions each
            // time it is read. Worked through for AllWindows8: its children AllWindows8Client and
            // AllWindowsServer2012 expand to {Windows8X86, Windows8X64, Windows8ARM} and
            // {WindowsServer2012X64}. The result holds those four values.
            return new HashSet<OperatingSystemsV2>(ret);
        }

        /// <summary>
        /// This object defines which counts as a subset of another
        /// e.g. AllIA64 contains WindowsServer2008R2IA64 + WindowsServer2008IA64
        /// We store the flag itself inside the hierarchy because we also need to deal with
        /// driver packages that declare non-root oses (e.g. specifying WindowsServer2008IA64 instead of some larger root like AllWindows7AndAbove.
        /// </summary>
        private static readonly Dictionary<OperatingSystemsV2, ISet<OperatingSystemsV2>> OsMappingDefinition = new Dictionary<OperatingSystemsV2, ISet<OperatingSystemsV2>>()
        {
            { OperatingSystemsV2.AllWindowsXP, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX86, OperatingSystemsV2.WindowsXPX64 } },
            { OperatingSystemsV2.AllWindowsServer2003, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2003X86, OperatingSystemsV2.WindowsServer2003IA64, OperatingSystemsV2.WindowsServer2003X64 } },
            { OperatingSystemsV2.AllWindowsVista, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsVistaX86, OperatingSystemsV2.WindowsVistaX64 } },
            { OperatingSystemsV2.AllWindowsServer2008, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008X86, OperatingSystemsV2.WindowsServer2008IA64, OperatingSystemsV2.WindowsServer2008X64 } },
            { OperatingSystemsV2.AllWindows7, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows7X86, OperatingSystemsV2.Windows7X64 } },
            { OperatingSystemsV2.AllWindowsServer2008R2, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008R2IA64, OperatingSystemsV2.WindowsServer2008R2X64 } },
            { OperatingSystemsV2.AllWindows8Client, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows8X86, OperatingSystemsV2.Windows8X64, OperatingSystemsV2.Windows8ARM } },
            { OperatingSystemsV2.AllWindowsServer2012, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2012X64 } },
            { OperatingSystemsV2.AllWindows8, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindows8Client, OperatingSystemsV2.AllWindowsServer2012 } },
            { OperatingSystemsV2.AllWindows_v63Client, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v63, OperatingSystemsV2.Windows_v63_X64, OperatingSystemsV2.Windows_v63_ARM } },
            { OperatingSystemsV2.AllWindows_v63Server, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v63_Server_X64 } },
            { OperatingSystemsV2.AllWindows_v63, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindows_v63Client, OperatingSystemsV2.AllWindows_v63Server } },
            { OperatingSystemsV2.AllWindowsClient_v100, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100, OperatingSystemsV2.Windows_v100_X64 } },
            { OperatingSystemsV2.AllWindowsServer_v100, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64, OperatingSystemsV2.WindowsServer_v100_ARM64 } },
            { OperatingSystemsV2.AllWindows_v100, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100, OperatingSystemsV2.AllWindowsServer_v100 } },
            { OperatingSystemsV2.AllWindowsClient_v100_RS1, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_RS1, OperatingSystemsV2.Windows_v100_X64_RS1 } },
            { OperatingSystemsV2.AllWindowsServer_v100_RS1, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64_RS1 } },
            { OperatingSystemsV2.AllWindows_v100_RS1, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_RS1, OperatingSystemsV2.AllWindowsServer_v100_RS1 } },
            { OperatingSystemsV2.AllWindowsClient_v100_RS2, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_RS2, OperatingSystemsV2.Windows_v100_X64_RS2, OperatingSystemsV2.Windows_v100_X64_RS2_Teams } },
            { OperatingSystemsV2.AllWindowsServer_v100_RS2, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64_RS2 } },
            { OperatingSystemsV2.AllWindows_v100_RS2, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_RS2, OperatingSystemsV2.AllWindowsServer_v100_RS2 } },
            { OperatingSystemsV2.AllWindowsClient_v100_RS3, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_RS3, OperatingSystemsV2.Windows_v100_X64_RS3, OperatingSystemsV2.Windows_v100_ARM64_RS3 } },
            { OperatingSystemsV2.AllWindowsServer_v100_RS3, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64_RS3 } },
            { OperatingSystemsV2.AllWindows_v100_RS3_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_RS3 } },
            { OperatingSystemsV2.AllWindows_v100_RS3, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_RS3, OperatingSystemsV2.AllWindowsServer_v100_RS3 } },
            { OperatingSystemsV2.AllWindowsClient_v100_19H1, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_19H1, OperatingSystemsV2.Windows_v100_X64_19H1, OperatingSystemsV2.Windows_v100_ARM64_19H1 } },
            { OperatingSystemsV2.AllWindows_v100_19H1_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_19H1 } },
            { OperatingSystemsV2.AllWindows_v100_19H1, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_19H1 } },
            { OperatingSystemsV2.AllWindowsClient_v100_VB, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_VB, OperatingSystemsV2.Windows_v100_X64_VB, OperatingSystemsV2.Windows_v100_ARM64_VB } },
            { OperatingSystemsV2.AllWindows_v100_VB_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_VB } },
            { OperatingSystemsV2.AllWindows_v100_VB, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_VB } },
            { OperatingSystemsV2.AllWindowsClient_v100_RS4, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_RS4, OperatingSystemsV2.Windows_v100_X64_RS4, OperatingSystemsV2.Windows_v100_ARM64_RS4 } },
            { OperatingSystemsV2.AllWindowsServer_v100_RS4, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64_RS4, OperatingSystemsV2.WindowsServer_v100_ARM64_RS4 } },
            { OperatingSystemsV2.AllWindows_v100_RS4_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_RS4, OperatingSystemsV2.WindowsServer_v100_ARM64_RS4 } },
            { OperatingSystemsV2.AllWindows_v100_RS4, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_RS4, OperatingSystemsV2.AllWindowsServer_v100_RS4 } },
            { OperatingSystemsV2.AllWindowsClient_v100_RS5, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_RS5, OperatingSystemsV2.Windows_v100_X64_RS5, OperatingSystemsV2.Windows_v100_ARM64_RS5 } },
            { OperatingSystemsV2.AllWindowsServer_v100_RS5, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer_v100_X64_RS5, OperatingSystemsV2.WindowsServer_v100_ARM64_RS5 } },
            { OperatingSystemsV2.AllWindows_v100_RS5_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_RS5, OperatingSystemsV2.WindowsServer_v100_ARM64_RS5 } },
            { OperatingSystemsV2.AllWindows_v100_RS5, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_RS5, OperatingSystemsV2.AllWindowsServer_v100_RS5 } },
            { OperatingSystemsV2.AllWindows7andServerR2, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindows7, OperatingSystemsV2.AllWindowsServer2008R2 } },
            { OperatingSystemsV2.AllX86, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows2000, OperatingSystemsV2.WindowsXPX86, OperatingSystemsV2.WindowsServer2003X86, OperatingSystemsV2.WindowsVistaX86, OperatingSystemsV2.WindowsServer2008X86, OperatingSystemsV2.Windows7X86, OperatingSystemsV2.Windows8X86, OperatingSystemsV2.Windows_v63, OperatingSystemsV2.Windows_v100, OperatingSystemsV2.Windows_v100_RS1, OperatingSystemsV2.Windows_v100_RS2, OperatingSystemsV2.Windows_v100_RS3, OperatingSystemsV2.Windows_v100_RS4, OperatingSystemsV2.Windows_v100_RS5, OperatingSystemsV2.Windows_v100_19H1, OperatingSystemsV2.Windows_v100_VB, OperatingSystemsV2.Windows_v100_FE, OperatingSystemsV2.Windows_v100_FE_ONECORE, OperatingSystemsV2.Windows_v100_FE_ONECOREUAP } },
            { OperatingSystemsV2.AllIA64, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.WindowsServer2003IA64, OperatingSystemsV2.WindowsServer2008IA64, OperatingSystemsV2.WindowsServer2008R2IA64 } },
            { OperatingSystemsV2.AllX64, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.WindowsXPX64, OperatingSystemsV2.WindowsServer2003X64, OperatingSystemsV2.WindowsVistaX64, OperatingSystemsV2.WindowsServer2008X64, OperatingSystemsV2.Windows7X64, OperatingSystemsV2.WindowsServer2008R2X64, OperatingSystemsV2.Windows8X64, OperatingSystemsV2.WindowsServer2012X64, OperatingSystemsV2.Windows_v63_X64, OperatingSystemsV2.Windows_v63_Server_X64, OperatingSystemsV2.Windows_v100_X64, OperatingSystemsV2.WindowsServer_v100_X64, OperatingSystemsV2.Windows_v100_X64_RS1, OperatingSystemsV2.WindowsServer_v100_X64_RS1, OperatingSystemsV2.Windows_v100_X64_RS2, OperatingSystemsV2.WindowsServer_v100_X64_RS2, OperatingSystemsV2.Windows_v100_X64_RS2_Teams, OperatingSystemsV2.Windows_v100_X64_RS3, OperatingSystemsV2.WindowsServer_v100_X64_RS3, OperatingSystemsV2.Windows_v100_X64_RS4, OperatingSystemsV2.WindowsServer_v100_X64_RS4, OperatingSystemsV2.Windows_v100_X64_RS5, OperatingSystemsV2.WindowsServer_v100_X64_RS5, OperatingSystemsV2.Windows_v100_X64_19H1, OperatingSystemsV2.Windows_v100_X64_VB, OperatingSystemsV2.Windows_v100_X64_FE, OperatingSystemsV2.Windows_v100_X64_FE_ONECORE, OperatingSystemsV2.Windows_v100_X64_FE_ONECOREUAP, OperatingSystemsV2.WINDOWS_v100_SERVER_X64_FE_FULL, OperatingSystemsV2.WINDOWS_v100_X64_CO_FULL } },
            { OperatingSystemsV2.AllARM, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.Windows8ARM, OperatingSystemsV2.Windows_v63_ARM } },
            { OperatingSystemsV2.AllWindowsClient_v100_FE, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_FE, OperatingSystemsV2.Windows_v100_FE_ONECORE, OperatingSystemsV2.Windows_v100_FE_ONECOREUAP, OperatingSystemsV2.Windows_v100_X64_FE, OperatingSystemsV2.Windows_v100_X64_FE_ONECORE, OperatingSystemsV2.Windows_v100_X64_FE_ONECOREUAP } },
            { OperatingSystemsV2.AllWindowsServer_v100_FE, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WINDOWS_v100_SERVER_X64_FE_FULL, OperatingSystemsV2.WINDOWS_v100_SERVER_ARM64_FE_FULL } },
            { OperatingSystemsV2.AllWindows_v100_FE, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_FE, OperatingSystemsV2.AllWindowsServer_v100_FE } },
            { OperatingSystemsV2.AllWindowsClient_v100_CO, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WINDOWS_v100_X64_CO_FULL, OperatingSystemsV2.WINDOWS_v100_ARM64_CO_FULL } },
            { OperatingSystemsV2.AllWindows_v100_CO_ARM64, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WINDOWS_v100_ARM64_CO_FULL } },
            { OperatingSystemsV2.AllWindows_v100_CO, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsClient_v100_CO } },
            { OperatingSystemsV2.AllWindows7AndAbove, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.AllWindows7, OperatingSystemsV2.AllWindowsServer2008R2, OperatingSystemsV2.AllWindows8, OperatingSystemsV2.AllWindows_v63, OperatingSystemsV2.AllWindows_v100, OperatingSystemsV2.AllWindows_v100_RS1, OperatingSystemsV2.AllWindows_v100_RS2, OperatingSystemsV2.AllWindows_v100_RS3, OperatingSystemsV2.AllWindows_v100_RS4, OperatingSystemsV2.AllWindows_v100_RS5, OperatingSystemsV2.AllWindows_v100_19H1, OperatingSystemsV2.AllWindows_v100_VB, OperatingSystemsV2.AllWindows_v100_FE, OperatingSystemsV2.AllWindows_v100_CO } },
            { OperatingSystemsV2.AllARM64, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.WindowsServer_v100_ARM64, OperatingSystemsV2.AllWindows_v100_RS3_ARM64, OperatingSystemsV2.AllWindows_v100_RS4_ARM64, OperatingSystemsV2.AllWindows_v100_RS5_ARM64, OperatingSystemsV2.AllWindows_v100_19H1_ARM64, OperatingSystemsV2.AllWindows_v100_VB_ARM64, OperatingSystemsV2.WINDOWS_v100_SERVER_ARM64_FE_FULL, OperatingSystemsV2.WINDOWS_v100_ARM64_CO_FULL } },
            { OperatingSystemsV2.All, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.AllX86, OperatingSystemsV2.AllIA64, OperatingSystemsV2.AllX64, OperatingSystemsV2.AllARM, OperatingSystemsV2.AllARM64 } },
            { OperatingSystemsV2.V2CatalogOSes, new HashSet<OperatingSystemsV2>() { OperatingSystemsV2.AllWindows8, OperatingSystemsV2.AllWindowsServer2012, OperatingSystemsV2.AllWindows_v63, OperatingSystemsV2.AllWindows_v100, OperatingSystemsV2.AllWindows_v100_RS1, OperatingSystemsV2.AllWindows_v100_RS2, OperatingSystemsV2.AllWindows_v100_RS3, OperatingSystemsV2.AllWindows_v100_RS4, OperatingSystemsV2.AllWindows_v100_RS5, OperatingSystemsV2.AllWindows_v100_19H1, OperatingSystemsV2.AllWindows_v100_VB, OperatingSystemsV2.AllWindows_v100_FE, OperatingSystemsV2.AllWindows_v100_CO } },
        };

        /// <summary>
        /// The OS extensions cache in case OperatingSystemsV2 is set to "ALL".
        /// </summary>
        private static Dictionary<OperatingSystemsV2, ISet<OperatingSystemsV2>> OsSetCache = new Dictionary<OperatingSystemsV2, ISet<OperatingSystemsV2>>();
    }
}
