
/*
 * Turns a single OperatingSystemsV2 value into the short string used for it in CAT properties,
 * through one switch with a fixed string per case. Most strings are the enum name with its leading
 * Windows dropped, though several cases depart from that rule and some values share a string.
 * Group values from the mapping table, such as All or AllX64, have no case here and, like None,
 * give an empty string. Only single operating systems yield a non-empty result.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    ///     Extension methods to convert upload portal OperatingSystemsV2 to strings used in the CAT model properties
    /// </summary>
    public static class OperatingSystemsV2Extensions
    {
        /// <summary>
        /// Convert enum to CAT OS string.
        /// </summary>
        /// <param name="os">The OperatingSystemsV2 string</param>
        /// <returns>CAT OS string</returns>
        public static string ToCatOSString(this OperatingSystemsV2 os)
        {
            // The result is never null, because the default branch returns string.Empty for
            // anything not listed.
            switch (os)
            {
                // Windows2000 becomes just "2000". This is the same rule of dropping the leading
                // Windows that gives "XPX86" for WindowsXPX86 and "7X64" for Windows7X64.
                case OperatingSystemsV2.Windows2000:
                    return "2000";
                case OperatingSystemsV2.WindowsXPX86:
                    return "XPX86";
                case OperatingSystemsV2.WindowsXPX64:
                    return "XPX64";
                case OperatingSystemsV2.WindowsServer2003X86:
                    return "Server2003X86";
                case OperatingSystemsV2.WindowsServer2003IA64:
                    return "Server2003IA64";
                case OperatingSystemsV2.WindowsServer2003X64:
                    return "Server2003X64";
                case OperatingSystemsV2.WindowsVistaX86:
                    return "VistaX86";
                case OperatingSystemsV2.WindowsVistaX64:
                    return "VistaX64";
                case OperatingSystemsV2.WindowsServer2008X86:
                    return "Server2008X86";
                case OperatingSystemsV2.WindowsServer2008IA64:
                    return "Server2008IA64";
                case OperatingSystemsV2.WindowsServer2008X64:
                    return "Server2008X64";
                case OperatingSystemsV2.Windows7X86:
                    return "7X86";
                case OperatingSystemsV2.Windows7X64:
                    return "7X64";
                case OperatingSystemsV2.WindowsServer2008R2IA64:
                    return "Server2008R2IA64";
                case OperatingSystemsV2.WindowsServer2008R2X64:
                    return "Server2008R2X64";
                case OperatingSystemsV2.Windows8X86:
                    return "8X86";
                case OperatingSystemsV2.Windows8X64:
                    return "8X64";
                case OperatingSystemsV2.Windows8ARM:
                    return "8ARM";
                case OperatingSystemsV2.WindowsServer2012X64:
                    return "Server2012X64";
                // For the _v63 and _v100 values, dropping Windows leaves a leading underscore, and
                // that underscore stays in the string: Windows_v63_X64 gives "_v63_X64".
                case OperatingSystemsV2.Windows_v63:
                    return "_v63";
                case OperatingSystemsV2.Windows_v63_X64:
                    return "_v63_X64";
                case OperatingSystemsV2.Windows_v63_ARM:
                    return "_v63_ARM";
                case OperatingSystemsV2.Windows_v63_Server_X64:
                    return "_v63_Server_X64";
                case OperatingSystemsV2.Windows_v100:
                    return "_v100";
                case OperatingSystemsV2.Windows_v100_X64:
                    return "_v100_X64";
                // Server values under _v100 drop only Windows. The string is Server followed by
                // the same _v100 form the client values use, so WindowsServer_v100_X64 gives
                // "Server_v100_X64".
                case OperatingSystemsV2.WindowsServer_v100_X64:
                    return "Server_v100_X64";
                case OperatingSystemsV2.WindowsServer_v100_ARM64:
                    return "Server_v100_ARM64";
                case OperatingSystemsV2.Windows_v100_RS1:
                    return "_v100_RS1";
                case OperatingSystemsV2.Windows_v100_X64_RS1:
                    return "_v100_X64_RS1";
                case OperatingSystemsV2.WindowsServer_v100_X64_RS1:
                    return "Server_v100_X64_RS1";
                case OperatingSystemsV2.Windows_v100_RS2:
                    return "_v100_RS2";
                case OperatingSystemsV2.Windows_v100_X64_RS2:
                    return "_v100_X64_RS2";
                case OperatingSystemsV2.WindowsServer_v100_X64_RS2:
                    return "Server_v100_X64_RS2";
                case OperatingSystemsV2.Windows_v100_RS3:
                    return "_v100_RS3";
                case OperatingSystemsV2.Windows_v100_X64_RS3:
                    return "_v100_X64_RS3";
                case OperatingSystemsV2.Windows_v100_ARM64_RS3:
                    return "_v100_ARM64_RS3";
                case OperatingSystemsV2.WindowsServer_v100_X64_RS3:
                    return "Server_v100_X64_RS3";
                case OperatingSystemsV2.Windows_v100_RS4:
                    return "_v100_RS4";
                case OperatingSystemsV2.Windows_v100_X64_RS4:
                    return "_v100_X64_RS4";
                case OperatingSystemsV2.Windows_v100_ARM64_RS4:
                    return "_v100_ARM64_RS4";
                case OperatingSystemsV2.WindowsServer_v100_X64_RS4:
                    return "Server_v100_X64_RS4";
                case OperatingSystemsV2.WindowsServer_v100_ARM64_RS4:
                    return "Server_v100_ARM64_RS4";
                case OperatingSystemsV2.Windows_v100_RS5:
                    return "_v100_RS5";
                case OperatingSystemsV2.Windows_v100_X64_RS5:
                    return "_v100_X64_RS5";
                case OperatingSystemsV2.Windows_v100_ARM64_RS5:
                    return "_v100_ARM64_RS5";
                case OperatingSystemsV2.WindowsServer_v100_X64_RS5:
                    return "Server_v100_X64_RS5";
                case OperatingSystemsV2.WindowsServer_v100_ARM64_RS5:
                    return "Server_v100_ARM64_RS5";
                case OperatingSystemsV2.Windows_v100_19H1:
                    return "_v100_19H1";
                case OperatingSystemsV2.Windows_v100_X64_19H1:
                    return "_v100_X64_19H1";
                case OperatingSystemsV2.Windows_v100_ARM64_19H1:
                    return "_v100_ARM64_19H1";
                // The Teams value keeps its suffix, so its string stays distinct from the one for
                // plain Windows_v100_X64_RS2.
                case OperatingSystemsV2.Windows_v100_X64_RS2_Teams:
                    return "_v100_X64_RS2_Teams";
                // The VB values spell the suffix as Vb in the string, so here the string is not
                // simply the enum name with Windows dropped. A case-sensitive comparison has to
                // match Vb.
                case OperatingSystemsV2.Windows_v100_VB:
                    return "_v100_Vb";
                case OperatingSystemsV2.Windows_v100_X64_VB:
                    return "_v100_X64_Vb";
                case OperatingSystemsV2.Windows_v100_ARM64_VB:
                    return "_v100_ARM64_Vb";
                // Three enum values share one string here, and the three X64 values below share
                // another. The conversion cannot be reversed for them: "_v100_21H1" alone does not
                // tell which of the three values produced it.
                case OperatingSystemsV2.Windows_v100_FE:
                case OperatingSystemsV2.Windows_v100_FE_ONECORE:
                case OperatingSystemsV2.Windows_v100_FE_ONECOREUAP:
                    return "_v100_21H1";
                case OperatingSystemsV2.Windows_v100_X64_FE:
                case OperatingSystemsV2.Windows_v100_X64_FE_ONECORE:
                case OperatingSystemsV2.Windows_v100_X64_FE_ONECOREUAP:
                    return "_v100_X64_21H1";
                // The FE server and CO values carry 21H2 in their strings, while the FE client
                // values carry 21H1. The X64 server string and the X64 CO string differ only by
                // the Server prefix.
                case OperatingSystemsV2.WINDOWS_v100_SERVER_X64_FE_FULL:
                    return "Server_v100_X64_21H2";
                case OperatingSystemsV2.WINDOWS_v100_SERVER_ARM64_FE_FULL:
                    return "Server_v100_ARM64_21H2";
                case OperatingSystemsV2.WINDOWS_v100_X64_CO_FULL:
                    return "_v100_X64_21H2";
                case OperatingSystemsV2.WINDOWS_v100_ARM64_CO_FULL:
                    return "_v100_ARM64_21H2";
                // None and any value without a case, group values included, return string.Empty
                // rather than throwing. An empty result therefore marks a value that has no CAT
                // string.
                case OperatingSystemsV2.None:
                default:
                    return string.Empty;
            }
        }
    }
}
