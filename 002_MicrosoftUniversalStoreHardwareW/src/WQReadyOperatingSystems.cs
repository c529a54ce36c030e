/*
 * Mirrors SubmissionInfoOperatingSystems constant for constant, with the same values except the
 * two Server 2008 R2 names.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    internal static class WQReadyOperatingSystems
    {
        public const string Windows2000 = "Windows 2000";

        // Windows XP-based.
        public const string WindowsXPx86 = "Windows XP";
        public const string WindowsXPx64 = "Windows XP x64";

        // Windows Server 2003-based.
        public const string WindowsServer2003x86 = "Windows Server 2003";
        public const string WindowsHomeServer = "Windows Home Server";
        public const string WindowsServer2003x64 = "Windows Server 2003 x64";
        public const string WindowsServer2003ia64 = "Windows Server 2003 ia64";

        // Windows Vista-based.
        public const string WindowsVistax86 = "Windows Vista Client";
        public const string WindowsVistax64 = "Windows Vista Client x64";

        // Windows Server 2008-based.
        public const string WindowsServer2008x86 = "Windows Server 2008";
        public const string WindowsServer2008x64 = "Windows Server 2008 x64";
        public const string WindowsServer2008ia64 = "Windows Server 2008 ia64";

        // Windows 7-based.
        public const string Windows7x86 = "Windows 7 Client";
        public const string Windows7x64 = "Windows 7 Client x64";

        // Windows Server 2008 Release 2=based.
        public const string WindowsServer2008R2x64 = "Windows Server 2008 Release 2 x64";
        /// <summary>
        /// Uses uppercase "IA64", while the other ia64 names in this class are lowercase, so a
        /// case-sensitive comparison treats the two styles as different strings.
        /// </summary>
        public const string WindowsServer2008R2ia64 = "Windows Server 2008 Release 2 IA64";

        public const string WindowsServerSolutionsx64 = "Windows Server Solutions x64";
    }
}
