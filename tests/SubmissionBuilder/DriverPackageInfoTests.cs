/*
 * Tests the signability checks of DriverPackageInfo on temporary packages, each INF made from the
 * widget INF by a text replacement. The Errors helper runs TestSignability for one OS set, by
 * default RS5 x64, and checks that the result matches whether the error list is empty, so every
 * failure case also covers that contract. Other tests cover progress events, inbox INF detection,
 * retesting after the OS set changes, cache removal on Close, and constructor and folder-content
 * checks.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class DriverPackageInfoTests
    {
        internal static readonly ISet<OperatingSystemsV2> Rs5X64 = new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_X64_RS5 };

        private static List<string> Errors(DriverPackage package, ISet<OperatingSystemsV2> operatingSystems = null)
        {
            using (var info = new DriverPackageInfo(package.Path, operatingSystems ?? Rs5X64))
            {
                List<string> errors, warnings;
                // Comparing the return value with errors.Count == 0 fails the test if
                // TestSignability returns true with errors, or false with none.
                Assert.Equal(info.TestSignability(out errors, out warnings), errors.Count == 0);
                return errors;
            }
        }

        [Fact]
        public void CleanPackageIsSignableAndReportsProgress()
        {
            using (var package = new DriverPackage())
            using (var info = new DriverPackageInfo(package.Path, Rs5X64))
            {
                var events = new List<SubmissionEventArgs>();
                // Events are collected to check that one names the INF being parsed and that the
                // last has Current equal to Maximum.
                info.SignabilityStatus += (sender, e) => events.Add(e);

                List<string> errors, warnings;
                Assert.True(info.TestSignability(out errors, out warnings));

                Assert.Empty(errors);
                Assert.Empty(warnings);
                Assert.Contains(events, e => e.Message.StartsWith("Parsing INF: ") && e.Message.EndsWith("widget.inf"));
                Assert.Equal(11 + 6, events.Last().Maximum);
                Assert.Equal(events.Last().Maximum, events.Last().Current);
                Assert.False(info.ContainsInboxDriverInf);
            }
        }

        /// <summary>
        /// Each row replaces find with replace in the widget INF and expects an error starting with
        /// expectedError; a non-null infFolder moves the INF into that subfolder, so the root holds
        /// none.
        /// </summary>
        [Theory]
        [InlineData("[Version]", "[Version]", "sub", "No installation INF found in the root path")]
        [InlineData("MZ driver code", "", null, "22.9.2: File (/widget.sys) copied by an INF must not be zero bytes.")]
        [InlineData("DefaultDestDir=13\n", "DefaultDestDir=13\nInf_Files=17\n", null, "22.9.12: INF file (/widget.inf) cannot be copied to %windir%\\inf.")]
        [InlineData("[SourceDisksFiles]\nwidget.sys=1\n", "[SourceDisksFiles]\n", null, "22.9.10: widget.sys in [widget_files] is missing from [SourceDisksFiles] section")]
        [InlineData("CatalogFile=widget.cat\n", "", null, "22.9.4: Missing AMD64 CatalogFile entry")]
        [InlineData("DriverVer=06/21/2018", "DriverVer=12/31/2099", null, "22.9.7: DriverVer set to a date in the future")]
        [InlineData("DriverVer=06/21/2018", "DriverVer=2018-06-21", null, "22.9.6: DriverVer missing or in incorrect format")]
        [InlineData("[Widget_Files]\nwidget.sys", "[Widget_Files]\nhal.dll,widget.sys", null, "22.9.8: Windows 10/Windows Server 10 file redistribution violation (/widget.sys --> hal.dll).")]
        [InlineData("PCI\\VEN_1234&DEV_5678", "USB\\Class_03", null, "B2.6.4.9: All Universal Serial Bus (USB) devices must have VID and PID")]
        [InlineData("[Strings]", "[SignatureAttributes.PETrust]\nPETrust=true\n[SignatureAttributes.HalExt]\nHalExt=true\n[Strings]", null, "Incorrect signature request. There exists an incompatitible combination")]
        [InlineData("[Strings]", "[SignatureAttributes]\nmissing.sys=SignatureAttributes.PETrust\n[SignatureAttributes.PETrust]\nPETrust=true\n[Strings]", null, "Filename 'missing.sys' in [signatureattributes] section of file 'widget.inf' was not found in driver package")]
        [InlineData("1=%Disk%,,,\"\"", "1=%Disk%,,,\\..\\outside", null, "22.9.1: 1=%disk%,,,\\..\\outside in [sourcedisksnames] of widget/widget.inf appears to be referencing files outside")]
        [InlineData("1=%Disk%,,,\"\"", "1=%Disk%,,,\\x64", null, "22.9.1: widget.sys in [widget_files] of widget/widget.inf is missing")]
        public void PackageThatBreaksARuleIsNotSignable(string find, string replace, string infFolder, string expectedError)
        {
            // Replace changes every occurrence, and a find absent from the INF leaves it
            // unchanged, so each find must match the intended text exactly.
            var inf = DriverPackage.WidgetInf.Replace(find, replace);
            // The INF-copy rule needs the INF listed as a copied file with a source entry, which
            // one replacement cannot add, so these extra replacements run only for that row.
            if (expectedError.StartsWith("22.9.12"))
            {
                inf = inf.Replace("CopyFiles=Widget_Files", "CopyFiles=Widget_Files,Inf_Files\n[Inf_Files]\nwidget.inf").Replace("widget.sys=1", "widget.sys=1\nwidget.inf=1");
            }

            using (var package = new DriverPackage(inf))
            {
                if (infFolder != null)
                {
                    // An empty file is written first to get the destination path, then File.Move
                    // with overwrite true replaces it with the real INF.
                    File.Move(Path.Combine(package.Path, "widget.inf"), package.Write(Path.Combine(infFolder, "widget.inf"), ""), true);
                }

                // For the zero-byte row the driver file is rewritten with the empty replacement
                // text; the INF replacement changes nothing because the INF lacks that text.
                if (find.Contains("MZ"))
                {
                    package.Write("widget.sys", replace);
                }

                // An ordinal StartsWith matches only the leading text, so a message may carry more
                // detail after it.
                Assert.Contains(Errors(package), e => e.StartsWith(expectedError, StringComparison.Ordinal));
            }
        }

        [Fact]
        public void FilesInSubfoldersAndCabinetsAreFound()
        {
            // A source disk path of \x64 makes the driver file be looked for in an x64 subfolder,
            // so moving it there should leave no errors.
            using (var package = new DriverPackage(DriverPackage.WidgetInf.Replace("1=%Disk%,,,\"\"", "1=%Disk%,,,\\x64")))
            {
                File.Move(Path.Combine(package.Path, "widget.sys"), package.Write(Path.Combine("x64", "widget.sys"), ""), true);
                Assert.Empty(Errors(package));
            }

            // Here the disk names data.cab, and the driver file exists only inside that cabinet,
            // which is built from a folder outside the package.
            using (var package = new DriverPackage(DriverPackage.WidgetInf.Replace("1=%Disk%,,,\"\"", "1=%Disk%,data.cab,,\"\"")))
            {
                var cabFolder = Path.Combine(package.Outside, "cab");
                Directory.CreateDirectory(cabFolder);
                File.Move(Path.Combine(package.Path, "widget.sys"), Path.Combine(cabFolder, "widget.sys"));
                new CabinetInfo(Path.Combine(package.Path, "data.cab")).CompressDirectory(cabFolder, true, CabinetCompressionLevel.Fast, null, null);

                Assert.Empty(Errors(package));
            }
        }

        [Fact]
        public void InboxDriverInfIsFlaggedAndNotTested()
        {
            using (var package = new DriverPackage())
            {
                package.Write("ntprint.inf", "[Version]\nSignature=\"$WINDOWS NT$\"\n");
                using (var info = new DriverPackageInfo(package.Path, Rs5X64))
                {
                    Assert.True(info.ContainsInboxDriverInf);
                    List<string> errors, warnings;
                    Assert.True(info.TestSignability(out errors, out warnings));
                }
            }
        }

        [Fact]
        public void NewOperatingSystemsAreTestedAgain()
        {
            using (var package = new DriverPackage())
            using (var info = new DriverPackageInfo(package.Path, Rs5X64))
            {
                List<string> errors, warnings;
                Assert.True(info.TestSignability(out errors, out warnings));

                // The next TestSignability checks the new set; the widget INF has only NTamd64
                // models, so errors mention ARM64.
                info.OperatingSystems = new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows_v100_ARM64_RS5 };

                Assert.False(info.TestSignability(out errors, out warnings));
                Assert.Contains(errors, e => e.Contains("ARM64"));
                // A set holding only None is rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => info.OperatingSystems = new HashSet<OperatingSystemsV2> { OperatingSystemsV2.None });
            }
        }

        [Fact]
        public void DisposeRemovesTheCache()
        {
            using (var package = new DriverPackage())
            {
                var info = new DriverPackageInfo(package.Path, Rs5X64);
                List<string> errors, warnings;
                info.TestSignability(out errors, out warnings);
                Assert.True(Directory.Exists(info.CachePath));
                Assert.True(File.Exists(Path.Combine(info.CachePath, "DriverInfsParsed.xml")));

                // Close acts as dispose: it deletes the cache folder, and later calls throw
                // ObjectDisposedException, so no using block wraps the object.
                info.Close();

                Assert.False(Directory.Exists(info.CachePath));
                Assert.Throws<ObjectDisposedException>(() => info.TestSignability(out errors, out warnings));
            }
        }

        [Fact]
        public void ConstructorRejectsBadArguments()
        {
            using (var package = new DriverPackage())
            {
                Assert.Throws<ArgumentNullException>(() => new DriverPackageInfo(null, Rs5X64));
                Assert.Throws<ArgumentException>(() => new DriverPackageInfo(package.Path, new HashSet<OperatingSystemsV2>()));
                Assert.Throws<DirectoryNotFoundException>(() => new DriverPackageInfo(Path.Combine(package.Outside, "missing"), Rs5X64));

                package.Write("results.cpk", "cpk");
                using (var info = new DriverPackageInfo(package.Path, Rs5X64))
                {
                    List<string> errors, warnings;
                    var ex = Assert.Throws<SubmissionBuilderException>(() => info.TestSignability(out errors, out warnings));
                    Assert.Equal(ErrorCode.CPK_FilesNotAllowedInDriverPackageFolders, ex.ErrorCode);
                }
            }
        }
    }
}
