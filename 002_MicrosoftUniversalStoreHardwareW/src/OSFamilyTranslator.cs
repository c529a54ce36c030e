/*
 * Translates an OS code name, given as a string, into an OperatingSystemsV2 value. The string is
 * first parsed into the OSCode enum, and that enum value is then looked up in a fixed static
 * dictionary. The mapping is many-to-one: for example, WIN_10_X86, WIN_10_1_X86 and
 * WIN_10_1_TH2_X86 all yield Windows_v100. Some OSCode members may have no entry in the
 * dictionary. The class holds no state beyond that read-only-in-practice table, which the static
 * field initializer builds before the first call.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;

    using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;

    /// <summary>
    /// Static and stateless apart from the lookup table, so callers need no setup or call order.
    /// The dictionary initializer rejects duplicate keys. Adding an OSCode that is already listed
    /// would make type initialization throw, and every later use of the class would then fail.
    /// </summary>
    public static class OSFamilyTranslator
    {
        #region Public Methods

        /// <summary>
        /// Gets the Supported OS Value from the OS code enum
        /// </summary>
        /// <param name="osCodeEnum">The OS Code Enum</param>
        /// <returns>The corresponding Supported OS enum</returns>
        public static OperatingSystemsV2 GetOSEnumByOSCode(string osCodeEnum)
        {
            // The parse ignores case, so "win_10_x64" and "WIN_10_X64" give the same OSCode.
            // Enum.Parse throws ArgumentNullException for null. It throws ArgumentException for an
            // empty, whitespace or unknown name. It also accepts a numeric string such as "3" and
            // returns that underlying value even if no member is defined for it. A comma-separated
            // list of names is combined into one value.
            var osEnumValue = (OSCode)Enum.Parse(typeof(OSCode), osCodeEnum, true);
            // The indexer throws KeyNotFoundException for any OSCode that parsed successfully but
            // has no entry in the table. That includes a numeric string with no matching member,
            // and any enum member not listed below. Worked example: "WIN_10_1_RS3_ARM64" parses to
            // OSCode.WIN_10_1_RS3_ARM64, and the lookup returns
            // OperatingSystemsV2.Windows_v100_ARM64_RS3.
            return OSFamilyTranslator.osCodeToOSEnum[osEnumValue];
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Maps OS codes to the corresponding supported OS values
        /// </summary>
        private static IDictionary<OSCode, OperatingSystemsV2> osCodeToOSEnum = new Dictionary<OSCode, OperatingSystemsV2>
            {
                { OSCode.WIN_1_0_1710, OperatingSystemsV2.Windows2000 },
                { OSCode.WIN_2_0_Workstation, OperatingSystemsV2.WindowsXPX86 },
                { OSCode.WIN_2_0_AMD64, OperatingSystemsV2.WindowsXPX64 },
                { OSCode.WIN_2_0_RS1_X86, OperatingSystemsV2.WindowsXPX86 },
                { OSCode.WIN_2003_X86_0_0_2600, OperatingSystemsV2.WindowsServer2003X86 },
                { OSCode.WIN_2003_64_0_0_2600, OperatingSystemsV2.WindowsServer2003X64 },
                { OSCode.WIN_2003_Ia64_0_0_2600, OperatingSystemsV2.WindowsServer2003IA64 },
                { OSCode.WIN_2003_X64_RS1, OperatingSystemsV2.WindowsServer2003X64 },
                { OSCode.WIN_6_0, OperatingSystemsV2.WindowsVistaX86 },
                { OSCode.WIN_6_0_AMD64, OperatingSystemsV2.WindowsVistaX64 },
                { OSCode.WIN_6_0_SERVER_X86, OperatingSystemsV2.WindowsServer2008X86 },
                { OSCode.WIN_6_0_SERVER_AMD64, OperatingSystemsV2.WindowsServer2008X64 },
                { OSCode.WIN_6_0_SERVER_IA64, OperatingSystemsV2.WindowsServer2008IA64 },
                { OSCode.WIN_7_0, OperatingSystemsV2.Windows7X86 },
                { OSCode.WIN_7_0_AMD64, OperatingSystemsV2.Windows7X64 },
                { OSCode.WIN_7_0_SERVER_AMD64, OperatingSystemsV2.WindowsServer2008R2X64 },
                { OSCode.WIN_7_0_SERVER_IA64, OperatingSystemsV2.WindowsServer2008R2IA64 },
                { OSCode.WIN_7_0_SERVER_AMD64_RS1, OperatingSystemsV2.WindowsServer2008R2X64 },
                { OSCode.WIN_8_0, OperatingSystemsV2.Windows8X86 },
                { OSCode.WIN_8_0_AMD64, OperatingSystemsV2.Windows8X64 },
                { OSCode.WIN_8_0_ARM, OperatingSystemsV2.Windows8ARM },
                { OSCode.WIN_8_0_SERVER_AMD64, OperatingSystemsV2.WindowsServer2012X64 },
                { OSCode.WIN_BLUE_AND_UP_X86, OperatingSystemsV2.Windows_v63 },
                { OSCode.WIN_BLUE_AND_UP_AMD64, OperatingSystemsV2.Windows_v63_X64 },
                { OSCode.WIN_BLUE_AND_UP_ARM, OperatingSystemsV2.Windows_v63_ARM },
                { OSCode.WIN_BLUE_AND_UP_SERVER_AMD64, OperatingSystemsV2.Windows_v63_Server_X64 },
                { OSCode.WIN_10_X86, OperatingSystemsV2.Windows_v100 },
                { OSCode.WIN_10_X64, OperatingSystemsV2.Windows_v100_X64 },
                { OSCode.WIN_10_SERVER_ARM64, OperatingSystemsV2.WindowsServer_v100_ARM64 },
                { OSCode.WIN_10_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64 },
                { OSCode.WIN_10_1_X86, OperatingSystemsV2.Windows_v100 },
                { OSCode.WIN_10_1_X64, OperatingSystemsV2.Windows_v100_X64 },
                { OSCode.WIN_10_1_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64 },
                { OSCode.WIN_10_1_TH2_X86, OperatingSystemsV2.Windows_v100 },
                { OSCode.WIN_10_1_TH2_X64, OperatingSystemsV2.Windows_v100_X64 },
                { OSCode.WIN_10_1_TH2_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64 },
                { OSCode.WIN_10_1_RS1_X86, OperatingSystemsV2.Windows_v100_RS1 },
                { OSCode.WIN_10_1_RS1_X64, OperatingSystemsV2.Windows_v100_X64_RS1 },
                { OSCode.WIN_10_1_RS1_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64_RS1 },
                { OSCode.WIN_10_1_RS2_X86, OperatingSystemsV2.Windows_v100_RS2 },
                { OSCode.WIN_10_1_RS2_X64, OperatingSystemsV2.Windows_v100_X64_RS2 },
                { OSCode.WIN_10_1_RS3_X86, OperatingSystemsV2.Windows_v100_RS3 },
                { OSCode.WIN_10_1_RS3_X64, OperatingSystemsV2.Windows_v100_X64_RS3 },
                { OSCode.WIN_10_1_RS3_ARM64, OperatingSystemsV2.Windows_v100_ARM64_RS3 },
                { OSCode.WIN_10_1_RS3_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64_RS3 },
                { OSCode.WIN_10_1_RS4_X86, OperatingSystemsV2.Windows_v100_RS4 },
                { OSCode.WIN_10_1_RS4_X64, OperatingSystemsV2.Windows_v100_X64_RS4 },
                { OSCode.WIN_10_1_RS4_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64_RS4 },
                { OSCode.WIN_10_1_RS4_ARM64, OperatingSystemsV2.Windows_v100_ARM64_RS4 },
                { OSCode.WIN_10_1_RS4_SERVER_ARM64, OperatingSystemsV2.WindowsServer_v100_ARM64_RS4 },
                { OSCode.WIN_10_1_RS5_X86, OperatingSystemsV2.Windows_v100_RS5 },
                { OSCode.WIN_10_1_RS5_X64, OperatingSystemsV2.Windows_v100_X64_RS5 },
                { OSCode.WIN_10_1_RS5_SERVER_X64, OperatingSystemsV2.WindowsServer_v100_X64_RS5 },
                { OSCode.WIN_10_1_RS5_ARM64, OperatingSystemsV2.Windows_v100_ARM64_RS5 },
                { OSCode.WIN_10_1_RS5_SERVER_ARM64, OperatingSystemsV2.WindowsServer_v100_ARM64_RS5 },
                { OSCode.WIN_10_1_19H1_X86, OperatingSystemsV2.Windows_v100_19H1 },
                { OSCode.WIN_10_1_19H1_X64, OperatingSystemsV2.Windows_v100_X64_19H1 },
                { OSCode.WIN_10_1_19H1_ARM64, OperatingSystemsV2.Windows_v100_ARM64_19H1 },
                { OSCode.WIN_10_1_RS2_X64_TEAMS, OperatingSystemsV2.Windows_v100_X64_RS2_Teams },
                { OSCode.SURFACE_HUB_OS, OperatingSystemsV2.Windows_v100_VB },
                { OSCode.SURFACE_HUB_OS_AMD64, OperatingSystemsV2.Windows_v100_X64_VB },
                { OSCode.SURFACE_HUB_OS_ARM64, OperatingSystemsV2.Windows_v100_ARM64_VB },
                { OSCode.WIN_10_FE_X86, OperatingSystemsV2.Windows_v100_FE },
                { OSCode.WIN_10_FE_ONECORE_X86, OperatingSystemsV2.Windows_v100_FE_ONECORE },
                { OSCode.WIN_10_FE_ONECORE_UAP_X86, OperatingSystemsV2.Windows_v100_FE_ONECOREUAP },
                { OSCode.WIN_10_FE_X64, OperatingSystemsV2.Windows_v100_X64_FE },
                { OSCode.WIN_10_FE_ONECORE_X64, OperatingSystemsV2.Windows_v100_X64_FE_ONECORE },
                { OSCode.WIN_10_FE_ONECORE_UAP_X64, OperatingSystemsV2.Windows_v100_X64_FE_ONECOREUAP },
                { OSCode.WIN_10_FE_SERVER_X64, OperatingSystemsV2.WINDOWS_v100_SERVER_X64_FE_FULL },
                { OSCode.WIN_10_FE_SERVER_ARM64, OperatingSystemsV2.WINDOWS_v100_SERVER_ARM64_FE_FULL },
                { OSCode.WIN_10_FE_CO_X64, OperatingSystemsV2.WINDOWS_v100_X64_CO_FULL },
                { OSCode.WIN_10_FE_CO_ARM64, OperatingSystemsV2.WINDOWS_v100_ARM64_CO_FULL },
            };

        #endregion
    }
}
