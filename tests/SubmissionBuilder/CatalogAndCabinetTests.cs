/*
 * Tests the catalog and cabinet output of DriverPackageInfo on temporary driver packages, mostly
 * targeting the one-OS RS5 x64 set from DriverPackageInfoTests. Catalogs are read back as plain
 * text lines, so the tests pin the exact layout: a version header, package-wide attributes, then
 * one Member block per file with its hash, page-hash flag and attributes. In each test the using
 * blocks dispose the info object before the package folder is removed.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;
    using Xunit;

    public class CatalogAndCabinetTests
    {
        /// <summary>
        /// INF text that marks widget.sys with a PETrust signature attribute; tests swap it in for
        /// the [Strings] header, so [Strings] stays at the end.
        /// </summary>
        private const string PETrustInf = "[SignatureAttributes]\nwidget.sys=SignatureAttributes.PETrust\n[SignatureAttributes.PETrust]\nPETrust=true\n[Strings]";

        /// <summary>
        /// Returns the catalog's lines so assertions match whole lines, including the two-space
        /// indent of member lines.
        /// </summary>
        private static string[] Catalog(string path)
        {
            return File.ReadAllLines(path);
        }

        [Fact]
        public void GenerateCatalogsWritesTheCatalogTheInfNames()
        {
            using (var package = new DriverPackage())
            using (var info = new DriverPackageInfo(package.Path, DriverPackageInfoTests.Rs5X64))
            {
                // With no arguments, one catalog is generated in the package folder, named by the
                // INF's CatalogFile entry.
                var catalogs = info.GenerateCatalogs();

                Assert.Equal(new[] { Path.Combine(package.Path, "widget.cat") }, catalogs.Cast<string>());
                // Hardware IDs appear lowercased, and each member is listed as package folder
                // name/file name with a SHA-256 hash and page hashes off by default.
                Assert.Equal(new[]
                {
                    "Catalog Version2",
                    "Attribute HWID1=pci\\ven_1234&dev_5678",
                    "Attribute OS=_v100_X64_RS5",
                    "Member widget/widget.inf",
                    "  Hash SHA256 " + Sha256(Path.Combine(package.Path, "widget.inf")),
                    "  PageHashes False",
                    "  Attribute File=widget.inf",
                    "  Attribute OSAttr=2:10.0",
                    "Member widget/widget.sys",
                    "  Hash SHA256 " + Sha256(Path.Combine(package.Path, "widget.sys")),
                    "  PageHashes False",
                    "  Attribute File=widget.sys",
                    "  Attribute OSAttr=2:10.0",
                }, Catalog(catalogs[0]));
            }
        }

        [Fact]
        public void GenerateDriverPackageCabHoldsThePackageFiles()
        {
            using (var package = new DriverPackage(DriverPackage.WidgetInf.Replace("[Strings]", PETrustInf)))
            using (var info = new DriverPackageInfo(package.Path, DriverPackageInfoTests.Rs5X64))
            {
                package.Write(Path.Combine("docs", "readme.txt"), "read me");
                var cab = Path.Combine(package.Outside, "driver.cab");
                info.GenerateDriverPackageCab(cab);

                var extracted = Path.Combine(package.Outside, "extracted");
                new CabinetInfo(cab).ExtractAll(extracted, true);
                // Every file in the folder is expected in the cabinet, including the docs file the
                // INF never names, sorted by relative path.
                Assert.Equal(new[] { "docs/readme.txt", "widget.inf", "widget.sys" }, Directory.GetFiles(extracted, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(extracted, f)).OrderBy(f => f));

                // The map reads the processed package, so the package is tested first.
                List<string> errors, warnings;
                Assert.True(info.TestSignability(out errors, out warnings));
                var map = info.GetFileToSignatureAttributeMap(package.Outside);
                // The map is keyed by the file's full path under the given folder and gives the
                // attribute name in lowercase.
                Assert.Equal(new Dictionary<string, string> { { Path.Combine(package.Outside, "widget.sys"), "petrust" } }, map);
            }
        }

        [Fact]
        public void CatalogsOfUntargetedArchitecturesAreLeftOut()
        {
            // Two architecture-decorated CatalogFile entries replace the plain one; with only x64
            // targeted, only the amd64 catalog should be written and no x86 catalog should exist.
            var inf = DriverPackage.WidgetInf.Replace("CatalogFile=widget.cat", "CatalogFile.NTamd64=gfx64.cat\nCatalogFile.NTx86=gfx86.cat");
            using (var package = new DriverPackage(inf))
            using (var info = new DriverPackageInfo(package.Path, DriverPackageInfoTests.Rs5X64))
            {
                var catalogs = info.GenerateCatalogs();

                Assert.Equal(new[] { Path.Combine(package.Path, "gfx64.cat") }, catalogs.Cast<string>());
                Assert.False(File.Exists(Path.Combine(package.Path, "gfx86.cat")));
            }
        }

        [Fact]
        public void InfSignatureAttributesAreCarriedIntoTheCatalog()
        {
            using (var package = new DriverPackage(DriverPackage.WidgetInf.Replace("[Strings]", PETrustInf)))
            using (var info = new DriverPackageInfo(package.Path, DriverPackageInfoTests.Rs5X64))
            {
                // Passing true carries INF signature attributes into the catalog: PETrust appears
                // as a catalog attribute and on widget.sys, whose page hashes turn on, while
                // widget.inf, listed before it, keeps them off.
                var catalog = Catalog(info.GenerateCatalogs(true)[0]);

                Assert.Contains("Attribute PETrust=true", catalog);
                var member = catalog.SkipWhile(l => l != "Member widget/widget.sys").ToArray();
                Assert.Contains("  PageHashes True", member);
                Assert.Contains("  Attribute PETrust=true", member);
                Assert.Contains("  PageHashes False", catalog.TakeWhile(l => l != "Member widget/widget.sys"));
            }
        }

        [Fact]
        public void CallerAttributesAreWrittenOnTheCatalogAndItsMembers()
        {
            using (var package = new DriverPackage())
            using (var info = new DriverPackageInfo(package.Path, DriverPackageInfoTests.Rs5X64))
            {
                var global = new Collection<CatalogAttributeInfo> { new CatalogAttributeInfo("Vendor", "Contoso") };
                var everyFile = new Collection<CatalogAttributeInfo> { new CatalogAttributeInfo("Note", "shipped") };
                // A per-file PageHashes attribute is expected to become that member's PageHashes
                // line rather than an Attribute line, while Extra stays an ordinary attribute on
                // widget.sys only.
                var perFile = new ListDictionary { { "widget.sys", new Collection<CatalogAttributeInfo> { new CatalogAttributeInfo("PageHashes", "true"), new CatalogAttributeInfo("Extra", "1") } } };

                var catalog = Catalog(info.GenerateCatalogs(global, everyFile, perFile, false)[0]);

                Assert.Contains("Attribute Vendor=Contoso", catalog);
                // The every-file attribute appears once per member, so twice for the two files.
                Assert.Equal(2, catalog.Count(l => l == "  Attribute Note=shipped"));
                var sys = catalog.SkipWhile(l => l != "Member widget/widget.sys").ToArray();
                Assert.Equal(new[] { "  PageHashes True", "  Attribute Extra=1" }, sys.Where(l => l.Contains("PageHashes") || l.Contains("Extra")));
                Assert.DoesNotContain("  Attribute Extra=1", catalog.TakeWhile(l => l != "Member widget/widget.sys"));
            }
        }

        [Fact]
        public void DownLevelSystemsGetAVersion1CatalogWithoutAcpiPnpIds()
        {
            // Adds two ACPI hardware IDs; for a Windows 7 target only acpi\con0001 should remain,
            // as HWID2, and the catalog drops to version 1 with SHA-1 hashes.
            var inf = DriverPackage.WidgetInf.Replace("PCI\\VEN_1234&DEV_5678", "PCI\\VEN_1234&DEV_5678\n%Desc%=Widget_Install,ACPI\\PNP0C0A\n%Desc%=Widget_Install,ACPI\\CON0001");
            using (var package = new DriverPackage(inf))
            using (var info = new DriverPackageInfo(package.Path, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows7X64 }))
            {
                var catalog = Catalog(info.GenerateCatalogs()[0]);

                Assert.Equal("Catalog Version1", catalog[0]);
                Assert.Equal(new[] { "Attribute HWID1=pci\\ven_1234&dev_5678", "Attribute HWID2=acpi\\con0001" }, catalog.Where(l => l.StartsWith("Attribute HWID")));
                Assert.Contains("Attribute OS=7X64", catalog);
                Assert.Contains("  Attribute OSAttr=2:6.1", catalog);
                // Index 5 is the first member's hash line, after the header, the two HWID lines,
                // the OS attribute and the Member line.
                Assert.StartsWith("  Hash SHA1 ", catalog[5]);
            }
        }

        private static string Sha256(string path)
        {
            // Lowercase hex SHA-256 of the file's bytes, the form expected in the catalog's Hash
            // lines.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }
    }
}
