/*
 * Exercises SubmissionInfo end to end. Entries are added, edited and removed under its consistency
 * rules, saved to XML and loaded back, and turned into a manifest plus a cabinet by
 * CreateSubmissionPackage. Each test builds a fresh SubmissionInfo from TestResultsInfo entries,
 * either entered through the Entry helper or read from CPK files written by Cpk.Write. Refusals
 * are checked through the ErrorCode of the thrown SubmissionBuilderException. Tests that create
 * packages work inside a DriverPackage or TempFolder, so every output file lands in a folder
 * removed when the using block ends.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class SubmissionInfoTests
    {
        /// <summary>
        /// Builds an entered TestResultsInfo whose category, subcategory, kit version and
        /// qualification default to a plain device display entry. Callers pass only the operating
        /// system, inbox flag and log path, plus any field the rule under test needs to differ.
        /// </summary>
        private static TestResultsInfo Entry(string os, bool isInbox, string path, string category = "Device", string subcategory = "Display", string version = Cpk.Version, string qualification = "Designed for Windows")
        {
            return new TestResultsInfo(version, os, category, subcategory, qualification, isInbox, path);
        }

        /// <summary>
        /// Assert.Throws matches the exact exception type, so the test fails if the action
        /// completes or throws anything other than SubmissionBuilderException. Otherwise the code
        /// carried by that exception is returned for comparison.
        /// </summary>
        private static ErrorCode Refused(Action action)
        {
            return Assert.Throws<SubmissionBuilderException>(action).ErrorCode;
        }

        [Fact]
        public void CreateSubmissionPackageWritesTheManifestAndCabinet()
        {
            // DriverPackage supplies a driver folder (Path) and a scratch folder next to it
            // (Outside); the symbols, readme, CPK and output all go under Outside.
            using (var package = new DriverPackage())
            {
                var symbols = Path.Combine(package.Outside, "symbols");
                Directory.CreateDirectory(symbols);
                File.WriteAllText(Path.Combine(symbols, "widget.pdb"), "symbols");
                var readme = Path.Combine(package.Outside, "readme.txt");
                File.WriteAllText(readme, "read me");
                var output = Path.Combine(package.Outside, "out");
                Directory.CreateDirectory(output);

                // The entry is read from a real CPK so packaging has a log file to cab; the driver
                // and symbols paths are set afterwards because this entry is not inbox.
                var results = new TestResultsInfo(Cpk.Write(package.Outside, "results", Cpk.Xml()));
                results.DriverPath = package.Path;
                results.SymbolsPath = symbols;
                var submission = new SubmissionInfo(new Version(1, 0));
                submission.AddTestResults(results);
                submission.ReadmeFile = readme;
                var progress = new List<SubmissionEventArgs>();
                // Every progress event is kept so the test can check both a per-file message and
                // the final percentage.
                submission.CabbingStatus += (sender, e) => progress.Add(e);

                submission.CreateSubmissionPackage(Path.Combine(output, "submission.xml"));

                var manifest = new XmlDocument();
                manifest.Load(Path.Combine(output, "submission.xml"));
                // The manifest is expected to record the driver folder, the log id, the entry's
                // operating system and the additional qualification taken from the CPK.
                Assert.Equal(package.Path, manifest.SelectSingleNode("/wqReady/submissionDetails/drivers/driver/path").InnerText);
                Assert.Equal("000", manifest.SelectSingleNode("/wqReady/submissionDetails/drivers/driver/logs/logId").InnerText);
                Assert.Equal("Windows 7 Client x64", manifest.SelectSingleNode("/wqReady/submissionDetails/logs/log/operatingSystem").InnerText);
                Assert.Equal("Power Enabled", manifest.SelectSingleNode("/wqReady/osQualificationLevels/osQualificationLevel[@name='Windows 7 Client x64']/additionalQualifications/additionalQualification").InnerText);

                var extracted = Path.Combine(package.Outside, "extracted");
                new CabinetInfo(Path.Combine(output, "submission.cab")).ExtractAll(extracted, true);
                // Ordinal ordering compares character codes, so "WQReady.xml" ('W' is 87) sorts
                // ahead of "driver000.cab" ('d' is 100), fixing the order the expected array
                // relies on.
                Assert.Equal(new[] { "WQReady.xml", "driver000.cab", "log000.cab", "readme.txt", "symbols000.cab" }, Directory.GetFiles(extracted).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                // Besides being listed, the inner driver cabinet must itself open as a valid
                // cabinet.
                Assert.True(new CabinetInfo(Path.Combine(extracted, "driver000.cab")).IsValid());
                Assert.Contains(progress, e => e.Message == "Creating the package: widget.sys...");
                // The last progress event is expected to report 100, so a run that stops reporting
                // early fails here.
                Assert.Equal(100, progress.Last().Current);
            }
        }

        [Fact]
        public void SavedSubmissionLoadsBackWithTheSameEntries()
        {
            using (var folder = new TempFolder())
            {
                var submission = new SubmissionInfo(new Version(1, 0));
                // Only the non-inbox entry gets driver, symbols and locale values, so the round
                // trip covers both shapes of entry.
                var x64 = Entry("Windows 7 Client x64", false, "/logs/a.cpk");
                x64.DriverPath = "/drivers/widget";
                x64.SymbolsPath = "/symbols/widget";
                x64.DriverLocales.Add("en-US");
                submission.AddTestResults(x64);
                submission.AddTestResults(Entry("Windows Vista Client", true, "/logs/b.cpk"));
                var file = Path.Combine(folder.Path, "submission.xml");
                submission.SaveFile(file);

                // The loader is built with version 2.0 while the file was saved by a 1.0 instance.
                // The test expects the load to succeed anyway, with exactly one OldXml raised
                // through SubmissionError.
                var loaded = new SubmissionInfo(new Version(2, 0));
                var errors = new List<ErrorCode>();
                loaded.SubmissionError += (sender, e) => errors.Add(e.ErrorCode);
                Assert.True(loaded.LoadFile(file));

                Assert.Equal(2, loaded.Count);
                var first = loaded.GetAt(0);
                // All saved fields are compared as one array so a mismatch shows every value at
                // once; paths here are only stored, never opened.
                Assert.Equal(new object[] { "Windows 7 Client x64", "Device", "Display", "Designed for Windows", "/logs/a.cpk", false, "/drivers/widget", "/symbols/widget", "en-US", Cpk.Version },
                    new object[] { first.OperatingSystem, first.Category, first.Subcategory, first.QualificationLevel, first.Path, first.IsInbox, first.DriverPath, first.SymbolsPath, first.DriverLocales[0], first.Version });
                Assert.True(loaded.GetAt(1).IsInbox);
                Assert.Equal("Windows Vista Client", loaded.GetAt(1).OperatingSystem);
                Assert.Equal(new[] { ErrorCode.OldXml }, errors);
                // A missing file makes LoadFile return false rather than throw.
                Assert.False(loaded.LoadFile(Path.Combine(folder.Path, "missing.xml")));
            }
        }

        [Fact]
        public void AddAndEditRefuseInconsistentEntries()
        {
            var submission = new SubmissionInfo(new Version(1, 0));
            var driver = Entry("Windows 7 Client x64", false, "/logs/a.cpk");
            driver.DriverPath = "/drivers/widget";
            driver.DriverLocales.Add("en-US");
            // This first entry is the reference each refusal below is measured against.
            submission.AddTestResults(driver);

            // A second entry whose category differs from the first is refused before any other
            // check is reached.
            Assert.Equal(ErrorCode.InconsistentCategory, Refused(() => submission.AddTestResults(Entry("Windows 7 Client x64", true, "/logs/b.cpk", "Systems"))));
            // Same OS and log path as the first entry but marked inbox, so the driver type no
            // longer matches.
            Assert.Equal(ErrorCode.InconsistentDriverType, Refused(() => submission.AddTestResults(Entry("Windows 7 Client x64", true, "/logs/a.cpk"))));
            var sameDriver = Entry("Windows 7 Client x64", false, "/logs/a.cpk");
            // The DriverPath setter trims a trailing slash (see TestResultsInfoTests), so
            // "/drivers/widget/" becomes the path already in the submission and is refused as a
            // duplicate driver.
            sameDriver.DriverPath = "/drivers/widget/";
            Assert.Equal(ErrorCode.DuplicateDriver, Refused(() => submission.AddTestResults(sameDriver)));
            var sameLocale = Entry("Windows 7 Client x64", false, "/logs/a.cpk");
            // A different driver folder passes the duplicate check, but repeating the "en-US"
            // locale is refused.
            sameLocale.DriverPath = "/drivers/other";
            sameLocale.DriverLocales.Add("en-US");
            Assert.Equal(ErrorCode.DuplicateLocales, Refused(() => submission.AddTestResults(sameLocale)));

            submission.AddTestResults(Entry("Windows 7 Client", true, "/logs/b.cpk"));
            Assert.Equal(ErrorCode.DuplicateEntry, Refused(() => submission.AddTestResults(Entry("Windows 7 Client", true, "/logs/b.cpk"))));
            // A refused edit must leave the stored entry untouched, as the following Category
            // check confirms.
            Assert.Equal(ErrorCode.InconsistentCategory, Refused(() => submission.EditTestResults(1, Entry("Windows 7 Client", true, "/logs/b.cpk", "Systems"))));
            Assert.Equal("Device", submission.GetAt(1).Category);
            // A consistent edit replaces the entry at index 1 in place, and RemoveAt then shrinks
            // the count from two to one.
            submission.EditTestResults(1, Entry("Windows Vista Client", true, "/logs/c.cpk"));
            Assert.Equal("Windows Vista Client", submission.GetAt(1).OperatingSystem);
            submission.RemoveAt(1);
            Assert.Equal(1, submission.Count);

            // Failover cluster entries must share one subcategory, and the same OS and subcategory
            // twice is a duplicate even with another log path.
            var cluster = new SubmissionInfo(new Version(1, 0));
            cluster.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/a.cpk", "Failover Cluster Solution", "Storage"));
            Assert.Equal(ErrorCode.InconsistentSubcategory, Refused(() => cluster.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/b.cpk", "Failover Cluster Solution", "Network"))));
            Assert.Equal(ErrorCode.DuplicateEntry, Refused(() => cluster.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/b.cpk", "Failover Cluster Solution", "Storage"))));

            // For Systems/Server entries, a second entry on the same OS is a duplicate. An entry
            // whose subcategory differs is refused for that. One whose kit version differs from
            // the first is refused with its own code.
            var server = new SubmissionInfo(new Version(1, 0));
            server.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/a.cpk", "Systems", "Server"));
            Assert.Equal(ErrorCode.DuplicateEntry, Refused(() => server.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/b.cpk", "Systems", "Server"))));
            Assert.Equal(ErrorCode.InconsistentSubcategory, Refused(() => server.AddTestResults(Entry("Windows Server 2008", true, "/logs/b.cpk", "Systems", "Desktop"))));
            Assert.Equal(ErrorCode.ServerSystemSubmissionNotAllSameDTMVersion, Refused(() => server.AddTestResults(Entry("Windows Server 2008", true, "/logs/b.cpk", "Systems", "Server", "1.5.0.0"))));
        }

        [Fact]
        public void ServerVirtualizationValidationTakesFiveMatchingCpks()
        {
            const string Svvp = "Server Virtualization Validation";
            var submission = new SubmissionInfo(new Version(1, 0));
            // Adds five entries on one OS with logs /logs/0.cpk to /logs/4.cpk; each of these is
            // expected to be accepted.
            for (int i = 0; i < 5; i++)
            {
                submission.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/" + i + ".cpk", "Systems", Svvp));
            }

            // The sixth entry is refused on count alone, and the message text is checked as well
            // as the code.
            var sixth = Assert.Throws<SubmissionBuilderException>(() => submission.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/5.cpk", "Systems", Svvp)));
            Assert.Equal(ErrorCode.Not5SvvpCpks, sixth.ErrorCode);
            Assert.Equal("More than 5 submission inventory items are not allowed", sixth.Message);

            // Dropping to four entries lets the following refusals test version, OS, duplicate-log
            // and subcategory rules instead of the count limit.
            submission.RemoveAt(4);
            var otherKit = Assert.Throws<SubmissionBuilderException>(() => submission.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/5.cpk", "Systems", Svvp, "1.6.9000.0")));
            Assert.Equal(ErrorCode.InconsistentSvvpCpks, otherKit.ErrorCode);
            Assert.Equal("Each CPK must be from the same DTM controller", otherKit.Message);
            Assert.Equal(ErrorCode.InconsistentSvvpOS, Refused(() => submission.AddTestResults(Entry("Windows Server 2008", true, "/logs/5.cpk", "Systems", Svvp))));
            // "/logs/0.cpk" is already in the submission, so reusing it is refused as a duplicate
            // CPK.
            Assert.Equal(ErrorCode.DuplicateSvvpCpk, Refused(() => submission.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/0.cpk", "Systems", Svvp))));
            Assert.Equal(ErrorCode.InconsistentSubcategory, Refused(() => submission.AddTestResults(Entry("Windows Server 2008 x64", true, "/logs/5.cpk", "Systems", "Server"))));

            // With the type set to Dua, packaging four SVVP entries is refused for not having
            // five, before any output is written.
            submission.Type = SubmissionType.Dua;
            Assert.Equal(ErrorCode.Not5SvvpCpks, Refused(() => submission.CreateSubmissionPackage("/tmp/svvp.xml")));
        }

        [Fact]
        public void CreateSubmissionPackageRefusesABadSubmission()
        {
            using (var package = new DriverPackage())
            {
                var output = Path.Combine(package.Outside, "submission.xml");
                var cpk = Cpk.Write(package.Outside, "results", Cpk.Xml());
                // Wraps one entry in a new SubmissionInfo so each refusal below starts from a
                // submission that was accepted when built.
                Func<TestResultsInfo, SubmissionInfo> single = entry =>
                {
                    var submission = new SubmissionInfo(new Version(1, 0));
                    submission.AddTestResults(entry);
                    return submission;
                };
                // Builds a non-inbox entry with a chosen log path and driver folder; a null log
                // path is allowed when adding and only refused at packaging.
                Func<string, string, TestResultsInfo> driverEntry = (path, driverPath) =>
                {
                    var entry = Entry("Windows 7 Client x64", false, path);
                    entry.DriverPath = driverPath;
                    return entry;
                };

                // An empty submission fails with InvalidOperationException instead of a
                // SubmissionBuilderException.
                Assert.Throws<InvalidOperationException>(() => new SubmissionInfo(new Version(1, 0)).CreateSubmissionPackage(output));
                Assert.Equal(ErrorCode.MissingCpkFilePath, Refused(() => single(driverEntry(null, package.Path)).CreateSubmissionPackage(output)));
                Assert.Equal(ErrorCode.MissingCpkFile, Refused(() => single(driverEntry(Path.Combine(package.Outside, "missing.cpk"), package.Path)).CreateSubmissionPackage(output)));
                // The driver binary is passed as the log file, so it exists but cannot be read as
                // a CPK.
                Assert.Equal(ErrorCode.CorruptCpkFile, Refused(() => single(driverEntry(Path.Combine(package.Path, "widget.sys"), package.Path)).CreateSubmissionPackage(output)));
                // The CPK describes the default OS read in TestResultsInfoTests ("Windows 7 Client
                // x64"), while the entry claims Vista, so the file is the wrong one for the entry.
                Assert.Equal(ErrorCode.WrongCpkFile, Refused(() => single(Entry("Windows Vista Client", true, cpk)).CreateSubmissionPackage(output)));
                // A non-inbox entry with no DriverPath is refused when packaging, though it was
                // accepted when added.
                Assert.Equal(ErrorCode.MissingDriverPackagePath, Refused(() => single(Entry("Windows 7 Client x64", false, cpk)).CreateSubmissionPackage(output)));

                // The first entry has no symbols and the second has a SymbolsPath. The refusal is
                // expected to point at index 1, the second entry.
                var twoSymbols = single(driverEntry(cpk, package.Path));
                var x86 = Entry("Windows 7 Client", false, Cpk.Write(package.Outside, "x86", Cpk.Xml(os: "Windows 7 Client")));
                x86.DriverPath = package.Path;
                x86.SymbolsPath = package.Outside;
                twoSymbols.AddTestResults(x86);
                var symbolsError = Assert.Throws<SubmissionBuilderException>(() => twoSymbols.CreateSubmissionPackage(output));
                Assert.Equal(new object[] { ErrorCode.InconsistentSymbols, 1 }, new object[] { symbolsError.ErrorCode, symbolsError.Index });

                // The driver file is emptied to make the signability check fail, and the refusal
                // carries its individual messages in Errors. The file is rewritten right after so
                // the readme check below runs against a driver that is not empty.
                var unsignable = single(driverEntry(cpk, package.Path));
                package.Write("widget.sys", "");
                var signabilityError = Assert.Throws<SubmissionBuilderException>(() => unsignable.CreateSubmissionPackage(output));
                Assert.Equal(ErrorCode.SignabilityFailed, signabilityError.ErrorCode);
                Assert.Contains(signabilityError.Errors, e => e.StartsWith("22.9.2"));
                package.Write("widget.sys", "MZ driver code");

                var noReadme = single(driverEntry(cpk, package.Path));
                noReadme.ReadmeFile = Path.Combine(package.Outside, "missing.txt");
                Assert.Equal(ErrorCode.MissingReadmeFile, Refused(() => noReadme.CreateSubmissionPackage(output)));
                // After all these refusals no manifest may exist at the output path.
                Assert.False(File.Exists(output));
            }
        }

        [Fact]
        public void WarningsAreRaisedAndCanCancel()
        {
            using (var folder = new TempFolder())
            {
                var output = Path.Combine(folder.Path, "submission.xml");
                var integrated = new SubmissionInfo(new Version(1, 0));
                // The CPK marks a Windows 7 entry as inbox, which raises IntegratedErrorWin7
                // through SubmissionError. The handler sets Cancel, turning that warning into the
                // thrown refusal.
                integrated.AddTestResults(new TestResultsInfo(Cpk.Write(folder.Path, "x86", Cpk.Xml(os: "Windows 7 Client", submissionType: "Inbox"))));
                var raised = new List<ErrorCode>();
                integrated.SubmissionError += (sender, e) => { raised.Add(e.ErrorCode); e.Cancel = true; };
                Assert.Equal(ErrorCode.IntegratedErrorWin7, Refused(() => integrated.CreateSubmissionPackage(output)));

                // Two Vista system entries with different qualifications raise
                // QualificationLevelsMix. This handler does not cancel, so the package is still
                // written.
                var mixed = new SubmissionInfo(new Version(1, 0));
                mixed.AddTestResults(new TestResultsInfo(Cpk.Write(folder.Path, "a", Cpk.Xml(os: "Windows Vista Client", category: "Systems Logo", subcategory: "Desktop (Business)", qualification: "Certified for Windows Vista"))));
                mixed.AddTestResults(new TestResultsInfo(Cpk.Write(folder.Path, "b", Cpk.Xml(os: "Windows Vista Client", category: "Systems Logo", subcategory: "Desktop (Consumer)", qualification: "Works with Windows Vista"))));
                mixed.SubmissionError += (sender, e) => raised.Add(e.ErrorCode);
                mixed.CreateSubmissionPackage(output);

                // Both handlers add to the same list, so the expected sequence holds the cancelled
                // warning from the first submission and then the warning from the second.
                Assert.Equal(new[] { ErrorCode.IntegratedErrorWin7, ErrorCode.QualificationLevelsMix }, raised);
                var manifest = new XmlDocument();
                manifest.Load(output);
                Assert.Equal("True", manifest.SelectSingleNode("/wqReady/isInbox").InnerText);
                // The Vista level element's own text is expected to be "Certified for Windows
                // Vista".
                Assert.Equal("Certified for Windows Vista", manifest.SelectSingleNode("/wqReady/osQualificationLevels/osQualificationLevel[@name='Windows Vista Client']/text()").Value);
                // The cabinet name is the manifest path with its extension swapped, so
                // submission.xml pairs with submission.cab.
                Assert.True(new CabinetInfo(Path.ChangeExtension(output, ".cab")).IsValid());
            }
        }

        [Fact]
        public void DownLevelSignabilityIsWrittenWhenAsked()
        {
            // The INF is edited to list an NTx86 decoration next to NTamd64, with a models section
            // and an install section for it.
            using (var package = new DriverPackage(DriverPackage.WidgetInf.Replace("%Contoso%=Contoso,NTamd64", "%Contoso%=Contoso,NTamd64,NTx86").Replace("[Widget_Files]", "[Contoso.NTx86]\n%Desc%=Widget_Install,PCI\\VEN_1234&DEV_5678\n[Widget_Install.NTx86]\nCopyFiles=Widget_Files\n[Widget_Files]")))
            {
                var output = Path.Combine(package.Outside, "submission.xml");
                var submission = new SubmissionInfo(new Version(1, 0));
                var results = new TestResultsInfo(Cpk.Write(package.Outside, "results", Cpk.Xml()));
                results.DriverPath = package.Path;
                submission.AddTestResults(results);

                // The second argument asks for down-level signability to be written into the
                // manifest.
                submission.CreateSubmissionPackage(output, true);

                var manifest = new XmlDocument();
                manifest.Load(output);
                var driver = manifest.SelectSingleNode("/wqReady/submissionDetails/drivers/driver");
                // Expected results for the edited INF: Windows 2000 signable, XP x86 not signable,
                // XP x64 signable. An XP x64 level flagged isDownLevel is written, and no Windows
                // XP level at all.
                Assert.Equal("True", driver.SelectSingleNode("windows2000Signable").InnerText);
                Assert.Equal("False", driver.SelectSingleNode("windowsXPx86Signable").InnerText);
                Assert.Equal("True", driver.SelectSingleNode("windowsXPx64Signable").InnerText);
                Assert.Equal("True", manifest.SelectSingleNode("/wqReady/osQualificationLevels/osQualificationLevel[@name='Windows XP x64']/@isDownLevel").Value);
                Assert.Null(manifest.SelectSingleNode("/wqReady/osQualificationLevels/osQualificationLevel[@name='Windows XP']"));
            }
        }
    }
}
