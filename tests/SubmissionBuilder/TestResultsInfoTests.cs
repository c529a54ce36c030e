/*
 * Checks how TestResultsInfo is filled from a CPK cabinet or from entered fields, and how it maps,
 * normalizes or refuses values. Each test instance owns a TempFolder for its CPK files; xUnit
 * builds a new instance per test and calls Dispose afterwards, so no files carry over between
 * tests. Bad inputs are checked through the exception type, or the ErrorCode of a
 * SubmissionBuilderException.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.IO;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class TestResultsInfoTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        [Fact]
        public void CpkIsReadIntoTestResults()
        {
            // Cpk.Xml() with no arguments gives the default Windows 7 Client x64 device display
            // CPK that the asserts below read back.
            var cpk = Cpk.Write(_folder.Path, "results", Cpk.Xml());

            var results = new TestResultsInfo(cpk);

            Assert.Equal(Cpk.Version, results.Version);
            Assert.Equal(TestResultsInfo.KnownDTMVersion.Version16, results.DTMVersion);
            Assert.Equal("Windows 7 Client x64", results.OperatingSystem);
            // The OS string is also parsed to its enum form, here a single value.
            Assert.Equal(new[] { OperatingSystemsV2.Windows7X64 }, results.OperatingSystemEnum);
            Assert.Equal("Device", results.Category);
            Assert.Equal("Display", results.Subcategory);
            Assert.Equal("Designed for Windows", results.QualificationLevel);
            Assert.Equal(new[] { "Power Enabled" }, results.AddlQualifications);
            Assert.False(results.IsInbox);
            Assert.Equal(cpk, results.Path);
        }

        [Fact]
        public void EnteredTestResultsAreKept()
        {
            var results = new TestResultsInfo("1.5.0.0", "windows vista client", "Device", "Display", "Designed for Windows", false, "/logs/results.cpk/");

            Assert.Equal(TestResultsInfo.KnownDTMVersion.VersionUnsupported, results.DTMVersion);
            Assert.Equal("Windows Vista Client", results.OperatingSystem);
            Assert.Equal("/logs/results.cpk", results.Path);
            // Surrounding spaces and the trailing slash are both removed from the driver path.
            results.DriverPath = " /drivers/widget/ ";
            Assert.Equal("/drivers/widget", results.DriverPath);

            // An inbox entry refuses driver and symbols paths with ArgumentNullException.
            var inbox = new TestResultsInfo(Cpk.Version, "Windows XP", "Device", "Display", "Designed for Windows", true, null);
            Assert.Throws<ArgumentNullException>(() => inbox.DriverPath = "/drivers/widget");
            Assert.Throws<ArgumentNullException>(() => inbox.SymbolsPath = "/symbols");
            Assert.Throws<ArgumentOutOfRangeException>(() => new TestResultsInfo(Cpk.Version, "Windows 12", "Device", "Display", "Designed for Windows", true, null));
            Assert.Throws<ArgumentException>(() => new TestResultsInfo(Cpk.Version, "Windows XP", "", "Display", "Designed for Windows", true, null));
            Assert.Equal(ErrorCode.OldDtmBuild, Assert.Throws<SubmissionBuilderException>(() => new TestResultsInfo("1.7.0.0", "Windows XP", "Device", "Display", "Designed for Windows", true, null)).ErrorCode);
        }

        /// <summary>
        /// Each fault string chooses how the broken CPK is built: two named cases, raw XML starting
        /// with "&lt;", or "field=value" to override one Cpk.Xml field.
        /// </summary>
        [Theory]
        [InlineData("no cabinet", ErrorCode.CorruptCpkFile)]
        [InlineData("no SubmissionInfo.xml", ErrorCode.CorruptCpkFile)]
        [InlineData("<Submission><DTMResults><ProductTested/></DTMResults></Submission>", ErrorCode.MissingFields)]
        [InlineData("subcategory=", ErrorCode.MissingFields)]
        [InlineData("category=Printer Logo", ErrorCode.MissingFields)]
        [InlineData("qualification=Unknown", ErrorCode.MissingFields)]
        [InlineData("qualification=Best", ErrorCode.MissingFields)]
        [InlineData("submissionType=", ErrorCode.MissingFields)]
        [InlineData("os=Windows 12", ErrorCode.CorruptCpkFile)]
        [InlineData("dtmVersion=abc", ErrorCode.CorruptCpkFile)]
        [InlineData("dtmVersion=1.5.0.0", ErrorCode.OldDtmBuild)]
        [InlineData("dtmVersion=1.7.0.0", ErrorCode.OldDtmBuild)]
        [InlineData("os=Windows Server 2003 x64", ErrorCode.Server2003SystemSubmissionsNoLongerAccepted)]
        public void BadCpkIsRejected(string fault, ErrorCode errorCode)
        {
            string cpk;
            if (fault == "no cabinet")
            {
                cpk = _folder.Write("results.cpk", "not a cabinet");
                // The same case also checks that a CPK path that does not exist throws
                // FileNotFoundException rather than a builder error.
                Assert.Throws<FileNotFoundException>(() => new TestResultsInfo(Path.Combine(_folder.Path, "missing.cpk")));
            }
            else if (fault == "no SubmissionInfo.xml")
            {
                // The cabinet is valid but holds the XML under another name, so no
                // SubmissionInfo.xml is found.
                cpk = Cpk.Write(_folder.Path, "results", "other.xml", Cpk.Xml());
            }
            else if (fault.StartsWith("<"))
            {
                cpk = Cpk.Write(_folder.Path, "results", fault);
            }
            else
            {
                // Takes everything after the first '='; "os=Windows Server 2003 x64" gives
                // "Windows Server 2003 x64" and "subcategory=" gives an empty string.
                var value = fault.Substring(fault.IndexOf('=') + 1);
                // The submissionType case passes null to leave the field out. The 2003 case also
                // sets Systems Logo/Server, so the server rejection is reached instead of a plain
                // OS refusal.
                var xml = fault.StartsWith("subcategory") ? Cpk.Xml(subcategory: value)
                    : fault.StartsWith("category") ? Cpk.Xml(category: value)
                    : fault.StartsWith("qualification") ? Cpk.Xml(qualification: value)
                    : fault.StartsWith("submissionType") ? Cpk.Xml(submissionType: null)
                    : fault.StartsWith("dtmVersion") ? Cpk.Xml(dtmVersion: value)
                    : fault.Contains("2003") ? Cpk.Xml(os: value, category: "Systems Logo", subcategory: "Server")
                    : Cpk.Xml(os: value);
                cpk = Cpk.Write(_folder.Path, "results", xml);
            }

            var ex = Assert.Throws<SubmissionBuilderException>(() => new TestResultsInfo(cpk));
            Assert.Equal(errorCode, ex.ErrorCode);
        }

        /// <summary>
        /// Each row gives raw CPK category, subcategory and qualification for one OS, with the
        /// qualification level, category and subcategory the entry is expected to end up with.
        /// </summary>
        [Theory]
        [InlineData("Windows 7 Client", "Device Logo", "Display", "Unclassified Signature", "Designed for Windows", "Device", "Display")]
        [InlineData("Windows XP", "Device Logo", "Display", "Certified for Windows Vista", "Designed for Windows XP", "Device", "Display")]
        [InlineData("Windows Server 2008", "Device Logo", "Display", "Unknown", "Designed for Windows XP", "Device", "Display")]
        [InlineData("Windows 7 Client", "Device Logo", "Supported", "Unknown", "Supported", "Device", "Supported")]
        [InlineData("Windows Server 2008 x64", "Systems Logo", "standard", "works with windows vista", "Designed for Windows XP", "Systems", "Server")]
        public void QualificationLevelIsMapped(string os, string category, string subcategory, string qualification, string expectedLevel, string expectedCategory, string expectedSubcategory)
        {
            var results = new TestResultsInfo(Cpk.Write(_folder.Path, "results", Cpk.Xml(os: os, category: category, subcategory: subcategory, qualification: qualification)));

            Assert.Equal(expectedLevel, results.QualificationLevel);
            Assert.Equal(expectedCategory, results.Category);
            Assert.Equal(expectedSubcategory, results.Subcategory);
            // The "Hyper-V Support" additional qualification is expected exactly when the CPK
            // category is "Systems Logo".
            Assert.Equal(category == "Systems Logo", results.AddlQualifications.Contains("Hyper-V Support"));
        }
    }
}
