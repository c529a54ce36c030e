/*
 * Tests the OS set helpers in OSUtility and related types. Group values such as AllWindows7 expand
 * into their member values, set operations mix groups with single values, and sets convert to and
 * from comma-separated text. The tests also cover user-friendly name conversion in throwing and
 * non-throwing forms, catalog OS strings, and OS code lookup.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class OSUtilityTests
    {
        [Fact]
        public void OperatingSystemSetsExpandCombineAndCollapse()
        {
            var windows7 = OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows7);
            Assert.Equal(new[] { OperatingSystemsV2.Windows7X64, OperatingSystemsV2.Windows7X86 }, windows7.OrderBy(o => o.ToString()));
            // Expanding a group returns the same set object held in the mapping, not a copy, so
            // callers must not modify it.
            Assert.Same(OperatingSystemMapping.GetMapping()[OperatingSystemsV2.AllWindows7], windows7);
            Assert.Equal(new[] { OperatingSystemsV2.Windows7X64 }, OSUtility.GetOperatingSystemList(OperatingSystemsV2.Windows7X64));

            Assert.True(OSUtility.ContainsV2(OperatingSystemsV2.AllWindows7AndAbove, OperatingSystemsV2.Windows_v100_X64_RS5));
            // ContainsV2 needs the whole second value covered, while ContainsAnyV2 needs only one
            // shared member: Windows7X64 lies inside AllWindows7 but does not cover it.
            Assert.False(OSUtility.ContainsV2(OperatingSystemsV2.Windows7X64, OperatingSystemsV2.AllWindows7));
            Assert.True(OSUtility.ContainsAnyV2(OperatingSystemsV2.Windows7X64, OperatingSystemsV2.AllWindows7));
            Assert.False(OSUtility.ContainsAnyV2(new[] { OperatingSystemsV2.Windows8X86 }, windows7));

            Assert.Equal(new[] { OperatingSystemsV2.Windows7X86 }, OSUtility.Intersect(new[] { OperatingSystemsV2.AllWindows7 }, new[] { OperatingSystemsV2.Windows7X86, OperatingSystemsV2.Windows8X86 }));
            // Union expands the group, giving Windows7X64, Windows7X86 and Windows8X86, three in
            // all.
            Assert.Equal(3, OSUtility.Union(new[] { OperatingSystemsV2.AllWindows7 }, new[] { OperatingSystemsV2.Windows7X86, OperatingSystemsV2.Windows8X86 }).Count);

            var text = OSUtility.ConvertToString(new[] { OperatingSystemsV2.AllWindows7 });
            Assert.Equal(new[] { "Windows7X64", "Windows7X86" }, text.Split(", ").OrderBy(s => s));
            // Parsing the expanded text collapses it back to the group value.
            Assert.Equal(new[] { OperatingSystemsV2.AllWindows7 }, OSUtility.ParseV2(text));
            // Parsing trims spaces and drops None, unknown names and empty entries, so only
            // Windows7X86 remains.
            Assert.Equal(new[] { OperatingSystemsV2.Windows7X86 }, OSUtility.ParseV2(" Windows7X86 , None, Bogus,"));
            Assert.Empty(OSUtility.ParseV2("None"));
        }

        [Fact]
        public void UserFriendlyNamesConvertOrFail()
        {
            Assert.Equal(new[] { OperatingSystemsV2.WindowsServer2008R2X64 }, OSUtility.ConvertUserFriendly("windows 7 server x64"));

            ISet<OperatingSystemsV2> osEnum;
            string osTranslated;
            OSUtility.ConvertUserFriendlyEx("Windows Server Solutions x64", out osEnum, out osTranslated);
            Assert.Equal(new[] { OperatingSystemsV2.WindowsServer2008R2X64 }, osEnum);
            Assert.Equal("Windows Server Solutions x64", osTranslated);

            // The non-throwing form returns an empty set and an empty string for an unknown name,
            // where ConvertUserFriendly throws ArgumentOutOfRangeException.
            OSUtility.ConvertUserFriendlyNoThrow("Windows 12", out osEnum, out osTranslated);
            Assert.Empty(osEnum);
            Assert.Equal(string.Empty, osTranslated);

            Assert.Throws<ArgumentOutOfRangeException>(() => OSUtility.ConvertUserFriendly("Windows 12"));
            Assert.Throws<ArgumentOutOfRangeException>(() => OSUtility.ConvertUserFriendlyEx(null, out osEnum, out osTranslated));
            Assert.Throws<ArgumentOutOfRangeException>(() => OSUtility.ValidateDTMResultsOS(""));
            OSUtility.ValidateDTMResultsOS("Windows Vista Client x64");
        }

        [Fact]
        public void CatalogStringsAndOSCodesTranslate()
        {
            Assert.Equal("7X64", OperatingSystemsV2.Windows7X64.ToCatOSString());
            Assert.Equal("_v63_ARM", OperatingSystemsV2.Windows_v63_ARM.ToCatOSString());
            // A group value has no catalog OS string and yields an empty string.
            Assert.Equal(string.Empty, OperatingSystemsV2.AllWindows8.ToCatOSString());

            Assert.Equal(OperatingSystemsV2.Windows_v100_X64_RS5, OSFamilyTranslator.GetOSEnumByOSCode("win_10_1_rs5_x64"));
            // Codes match regardless of case, and a code with an extra trailing part is still
            // expected to resolve.
            Assert.Equal(OperatingSystemsV2.WindowsServer2003X64, OSFamilyTranslator.GetOSEnumByOSCode("WIN_2003_X64_RS1"));
            Assert.Throws<ArgumentException>(() => OSFamilyTranslator.GetOSEnumByOSCode("WIN_99"));
            // The two unknown codes fail differently: ArgumentException for WIN_99 and
            // KeyNotFoundException for 999.
            Assert.Throws<KeyNotFoundException>(() => OSFamilyTranslator.GetOSEnumByOSCode("999"));
        }
    }
}
