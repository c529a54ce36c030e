/*
 * Lists target operating systems as consecutive integers. Only None has an explicit value, so each
 * later member is one more than the member before it. Concrete releases come first, grouped by
 * release and architecture. They are followed by the "All" members, which name families,
 * architectures and everything. Because each value comes from position alone, any stored or
 * transmitted integer is tied to the current order of members.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Operating systems.
    /// IT IS UNSAFE TO INSERT/DELETE ENTRIES FROM THIS LIST.
    /// </summary>
    public enum OperatingSystemsV2 : int // DO NOT EVER CHANGE THIS TYPE FROM INT (NUMBERS ARE ASSIGNED INCREMENTALLY IN THIS LIST)
    {
        /// <summary>
        /// Zero is the default for any uninitialized field or array element of this enum, so such a
        /// value reads as None rather than as a real system.
        /// </summary>
        None = 0,

        /// <summary>
        /// With None at 0 this member is 1, WindowsXPX86 is 2, WindowsXPX64 is 3, and so on down
        /// the list.
        /// </summary>
        Windows2000,       

        WindowsXPX86,
        WindowsXPX64,

        WindowsServer2003X86,
        WindowsServer2003IA64,
        WindowsServer2003X64,

        WindowsVistaX86,
        WindowsVistaX64,

        WindowsServer2008X86,
        WindowsServer2008IA64,
        WindowsServer2008X64,

        Windows7X86,
        Windows7X64,

        WindowsServer2008R2IA64,
        WindowsServer2008R2X64,

        Windows8X86,
        Windows8X64,
        Windows8ARM,
        WindowsServer2012X64,

        Windows_v63,

        Windows_v63_X64,

        Windows_v63_ARM,

        Windows_v63_Server_X64,

        Windows_v100,

        Windows_v100_X64,

        WindowsServer_v100_X64,

        WindowsServer_v100_ARM64,

        Windows_v100_RS1,

        Windows_v100_X64_RS1,

        WindowsServer_v100_X64_RS1,

        Windows_v100_RS2,

        Windows_v100_X64_RS2,

        WindowsServer_v100_X64_RS2,

        Windows_v100_RS3,

        Windows_v100_X64_RS3,

        Windows_v100_ARM64_RS3,

        WindowsServer_v100_X64_RS3,

        Windows_v100_RS4,

        Windows_v100_X64_RS4,

        Windows_v100_ARM64_RS4,

        WindowsServer_v100_X64_RS4,

        WindowsServer_v100_ARM64_RS4,

        Windows_v100_RS5,

        Windows_v100_X64_RS5,

        Windows_v100_ARM64_RS5,

        WindowsServer_v100_X64_RS5,

        WindowsServer_v100_ARM64_RS5,

        Windows_v100_19H1,

        Windows_v100_X64_19H1,

        Windows_v100_ARM64_19H1,

        /// <summary>
        /// This member sits after the 19H1 entries rather than beside the other RS2 members, so its
        /// value follows Windows_v100_ARM64_19H1. Moving it next to its RS2 siblings would renumber
        /// it and every member in between.
        /// </summary>
        Windows_v100_X64_RS2_Teams,

        Windows_v100_VB,

        Windows_v100_X64_VB,

        Windows_v100_ARM64_VB,

        Windows_v100_FE,

        Windows_v100_FE_ONECORE,

        Windows_v100_FE_ONECOREUAP,

        Windows_v100_X64_FE,

        Windows_v100_X64_FE_ONECORE,

        Windows_v100_X64_FE_ONECOREUAP,

        WINDOWS_v100_SERVER_X64_FE_FULL,

        WINDOWS_v100_SERVER_ARM64_FE_FULL,

        WINDOWS_v100_X64_CO_FULL,

        WINDOWS_v100_ARM64_CO_FULL,

        /// <summary>
        /// The aggregate members start here. The enum has no [Flags] attribute and its values are
        /// consecutive, so these are plain labels, not bitwise unions of the concrete members.
        /// Which systems each one covers is not encoded in the enum.
        /// </summary>
        AllWindowsXP,    
        AllWindowsServer2003,      
        AllWindowsVista,   
        AllWindowsServer2008,       
        AllWindows7,   
        AllWindowsServer2008R2,
        AllWindows8Client,
        AllWindowsServer2012,
        AllWindows8,

        AllWindows_v63Client,

        AllWindows_v63Server,


        AllWindows_v63,

        AllWindowsClient_v100,

        AllWindowsServer_v100,


        AllWindows_v100,

        AllWindowsClient_v100_RS1,

        AllWindowsServer_v100_RS1,

        AllWindows_v100_RS1,

        AllWindowsClient_v100_RS2,

        AllWindowsServer_v100_RS2,

        AllWindows_v100_RS2,

        AllWindowsClient_v100_RS3,

        AllWindowsServer_v100_RS3,

        AllWindows_v100_RS3_ARM64,

        AllWindows_v100_RS3,

        AllWindowsClient_v100_RS4,

        AllWindowsServer_v100_RS4,

        AllWindows_v100_RS4_ARM64,

        AllWindows_v100_RS4,

        AllWindowsClient_v100_RS5,

        AllWindowsServer_v100_RS5,

        AllWindows_v100_RS5_ARM64,

        AllWindows_v100_RS5,

        AllWindowsClient_v100_19H1,

        AllWindows_v100_19H1_ARM64,

        AllWindows_v100_19H1,

        AllWindowsClient_v100_VB,

        AllWindows_v100_VB_ARM64,

        AllWindows_v100_VB,

        AllWindowsClient_v100_FE,

        AllWindowsServer_v100_FE,

        AllWindows_v100_FE,

        AllWindowsClient_v100_CO,

        AllWindows_v100_CO_ARM64,

        AllWindows_v100_CO,

        AllWindows7AndAbove,
        AllWindows7andServerR2,

        AllX86,
        AllIA64,
        AllX64,

        AllARM,

        AllARM64,

        /// <summary>
        /// Applicable to all drivers.
        /// </summary>
        All,

        /// <summary>
        /// As the final member it holds the highest value, so members appended after it receive new
        /// numbers without shifting any existing one.
        /// </summary>
        V2CatalogOSes,
    }
}
