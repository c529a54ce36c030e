/*
 * xUnit tests for the INF reading code: each test writes INF text to a temporary folder, loads it
 * through Inf, OsDecorator or InfReader, and checks the parsed values. Most tests share the
 * WidgetInf sample. Its decorated models and install sections, localized strings and unresolved
 * tokens exercise the lookups. Operating systems come from the HardwareDomainData release list,
 * picked by name through Find.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.InfReader
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;
    using Xunit;

    public class InfTests : IDisposable
    {
        /// <summary>
        /// The Manufacturer line decorates Contoso three ways, but the file has no undecorated
        /// [Contoso] section. Widget_Install exists both decorated for NTamd64 and plain, so the
        /// x86 device must fall back. Desc carries a literal $1, and Both names the undefined
        /// %Unknown%.
        /// </summary>
        internal const string WidgetInf = @"; a sample driver
[Version]
Signature=""$WINDOWS NT$""
Class=Sample
ClassGuid={78A1C341-4539-11d3-B88D-00C04FAD5171}
Provider=%ProviderName%
ExtensionId={11111111-2222-3333-4444-555555555555}
DriverVer=06/21/2018,10.0.17134
CatalogFile=widget.cat

[Manufacturer]
%Mfg%=Contoso,NTamd64,NTamd64.10.0...17763,NTx86

[Contoso.NTamd64]
%Desc%=Widget_Install,ROOT\Widget,ROOT\Other

[Contoso.NTamd64.10.0...17763]
%Desc%=Widget_Install,ROOT\Widget

[Contoso.NTx86]
%Desc%=Widget_Install,ROOT\Widget

[Widget_Install.NTamd64]
FeatureScore=0xFE
Reboot

[Widget_Install]
FeatureScore=5

[TargetComputers]
{aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee}

[Strings]
ProviderName=""Contoso""
Mfg=""Contoso Mfg""
Desc=""Widget $1""
Both=""%Desc% by %Mfg% and %Unknown%""

[Strings.0407]
ProviderName=""Contoso GmbH""
Mfg=""Contoso Hersteller""
Desc=""Gerät""
";

        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own folder, and Dispose
        /// releases it when that test ends.
        /// </summary>
        private readonly TempFolder _folder = new TempFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// Names are the release name plus the architecture member, as in "Windows 10 1809 Amd64";
        /// Single throws if a name matches no entry or more than one.
        /// </summary>
        private static OS Find(string name)
        {
            return OperatingSystems.AllOSList.Single(o => o.Name == name);
        }

        /// <summary>
        /// Under de-DE a day-first parse of 06/21/2018 would fail, since 21 is no month, so getting
        /// June 21 shows the date is read month-first whatever the culture.
        /// </summary>
        [Fact]
        public void LoadReadsVersionSectionsAndStrings()
        {
            // DriverVer's month/day/year date is read the same under a day-first culture.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var inf = Inf.Load(_folder.Write("widget.inf", WidgetInf));
            // The culture is put back right after Load so the assertions below run under the
            // original one.
            CultureInfo.CurrentCulture = culture;

            Assert.Equal("$WINDOWS NT$", inf.Signature);
            Assert.Equal("Sample", inf.Class);
            Assert.Equal("{78A1C341-4539-11d3-B88D-00C04FAD5171}", inf.ClassGuid);
            Assert.Equal("Contoso", inf.Provider);
            Assert.Equal(new Guid("11111111-2222-3333-4444-555555555555"), inf.ExtensionId);
            Assert.Equal(new DateTime(2018, 6, 21), inf.DriverVer.Date);
            // DriverVer 10.0.17134 comes back with a zero revision, equal to
            // Version(10,0,17134,0); new Version("10.0.17134") alone would have revision -1 and
            // would not compare equal.
            Assert.Equal(new Version(10, 0, 17134, 0), inf.DriverVer.Version);
            Assert.Equal(new[] { new Guid("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee") }, inf.TargetComputers);
            // Section and key lookups ignore case: VERSION finds [Version] and catalogfile finds
            // CatalogFile.
            Assert.Equal("widget.cat", inf.GetSection("VERSION")["catalogfile"]);
            // [Strings] gives the default culture "", and [Strings.0407] gives "0407".
            Assert.Equal(new[] { "", "0407" }, inf.Cultures);

            // Selecting a culture switches Strings and the values drawn from them, such as
            // Provider.
            inf.SelectedCulture = "0407";
            Assert.Equal("Contoso GmbH", inf.Provider);
            Assert.Equal("Gerät", inf.Strings["Desc"]);
            // A culture with no Strings section does not keep the previous choice 0407; the
            // selection falls back to the default "".
            inf.SelectedCulture = "0c0c";
            Assert.Equal("", inf.SelectedCulture);
        }

        [Fact]
        public void ResolveStringReplacesEachTokenWithItsOwnLiteralString()
        {
            var inf = Inf.Load(_folder.Write("widget.inf", WidgetInf));

            // Desc's value Widget $1 is inserted with its $1 intact, Mfg resolves, and the
            // undefined %Unknown% is left as written.
            Assert.Equal("Widget $1 by Contoso Mfg and %Unknown%", inf.ResolveString(inf.Strings["Both"]));
            Assert.Equal("Widget $1 Contoso Mfg", inf.ResolveString("%Desc% %Mfg%"));
            Assert.Equal("%Missing%", inf.ResolveString("%Missing%"));
            inf.SelectedCulture = "0407";
            // Tokens resolve against the selected culture's strings.
            Assert.Equal("Gerät Contoso Hersteller", inf.ResolveString("%Desc% %Mfg%"));
        }

        /// <summary>
        /// A directive with a key prints as key=value with its raw value 0xFE, while the keyless
        /// Reboot line prints as its value alone.
        /// </summary>
        [Fact]
        public void DirectiveToStringPrintsKeylessLinesAsTheirValue()
        {
            var inf = Inf.Load(_folder.Write("widget.inf", WidgetInf));

            var install = inf.GetSection("widget_install.ntamd64");
            Assert.Equal(new[] { "FeatureScore=0xFE", "Reboot" }, install.Select(d => d.ToString()));
        }

        [Fact]
        public void LoadListsDevicesOfEachModelsSection()
        {
            var inf = Inf.Load(_folder.Write("widget.inf", WidgetInf));

            // One [Manufacturer] entry gives one identifier, named by resolving %Mfg%.
            var identifier = inf.ManufacturerIdentifiers.Single();
            Assert.Equal("Contoso Mfg", identifier.Name);
            // ModelsSectionNames lists the bare name plus each decoration joined by a dot, even
            // though no [Contoso] section exists. ModelsSections keeps only the sections present,
            // in Manufacturer-line order.
            Assert.Equal(new[] { "Contoso", "Contoso.NTamd64", "Contoso.NTamd64.10.0...17763", "Contoso.NTx86" }, identifier.ModelsSectionNames);
            Assert.Equal(new[] { "Contoso.NTamd64", "Contoso.NTamd64.10.0...17763", "Contoso.NTx86" }, inf.ModelsSections.Select(m => m.GenericSection.Name));

            // The NTamd64 line lists ROOT\Widget and ROOT\Other but yields one device, whose
            // hardware ID is the first ID, lowercased.
            var device = inf.ModelsSections[0].Devices.Single();
            Assert.Equal("Widget $1", device.DeviceDescription);
            Assert.Equal(@"root\widget", device.HardwareId);
            // The install section matched here is Widget_Install.NTamd64: its FeatureScore 0xFE is
            // kept as the hex digits FE, 254 as a number, and its Reboot line sets RebootRequired.
            Assert.Equal("FE", device.InstallSection.FeatureScore);
            Assert.Equal(0xFE, device.InstallSection.FeatureScoreNumericValue);
            Assert.True(device.InstallSection.RebootRequired);

            // The x86 models section falls back to the undecorated install section.
            var x86Device = inf.ModelsSections[2].Devices.Single();
            // The plain section's FeatureScore=5 is given back as two hex digits, 05, and it has
            // no Reboot line.
            Assert.Equal("05", x86Device.InstallSection.FeatureScore);
            Assert.False(x86Device.InstallSection.RebootRequired);
        }

        /// <summary>
        /// With no FeatureScore the result is null and int.MaxValue. The value x1A is read as hex
        /// 26, and 80 is also read as hex, giving 128 rather than 80. A lowercase reboot still
        /// counts.
        /// </summary>
        [Theory]
        [InlineData("", null, int.MaxValue)]
        [InlineData("FeatureScore=x1A", "1A", 0x1A)]
        [InlineData("FeatureScore=80\r\nreboot", "80", 0x80)]
        public void InstallSectionReadsFeatureScoreForms(string lines, string score, int numericValue)
        {
            // A minimal INF with an undecorated Manufacturer entry, one device and an install
            // section made of the row's lines.
            var inf = Inf.Load(_folder.Write("score.inf", "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nDriverVer=01/01/2018,1.0\r\n[Manufacturer]\r\nM=Models\r\n[Models]\r\nD=Install,id\r\n[Install]\r\n" + lines + "\r\n"));

            var installSection = inf.ModelsSections.Single().Devices.Single().InstallSection;
            Assert.Equal(score, installSection.FeatureScore);
            Assert.Equal(numericValue, installSection.FeatureScoreNumericValue);
            Assert.Equal(lines.Contains("reboot"), installSection.RebootRequired);
        }

        /// <summary>
        /// NTamd64.10.0...17763 follows the INF form architecture.major.minor.product type.suite
        /// mask.build, with the two middle parts empty. Windows 10 1809 Amd64 at 10.0.17763 reaches
        /// that build, so both amd64 sections apply, the narrower first. 1803 at 10.0.17134 is
        /// below it and gets only NTamd64.
        /// </summary>
        [Fact]
        public void MostRelevantModelsSectionRanksTheNarrowestDecorationFirst()
        {
            var inf = Inf.Load(_folder.Write("widget.inf", WidgetInf));

            var rs5 = inf.GetMostRelevantModelsSection(Find("Windows 10 1809 Amd64"));
            Assert.Equal(new[] { "Contoso.NTamd64.10.0...17763", "Contoso.NTamd64" }, rs5.Select(m => m.GenericSection.Name));

            var rs4 = inf.GetMostRelevantModelsSection(Find("Windows 10 1803 Amd64"));
            Assert.Equal(new[] { "Contoso.NTamd64" }, rs4.Select(m => m.GenericSection.Name));

            Assert.Equal(new[] { "Contoso.NTx86" }, inf.GetMostRelevantModelsSection(Find("Windows 7 X86")).Select(m => m.GenericSection.Name));
            // An architecture the INF has no section for gives an empty result rather than an
            // error.
            Assert.Empty(inf.GetMostRelevantModelsSection(Find("Windows 11 Arm64")));
        }

        [Fact]
        public void SupportedSystemOSFiltersByArchitectureVersionAndProductType()
        {
            IOsDecorator decorator = new OsDecorator();

            var servers = decorator.GetSupportedSystemOS("Models", "Models.NTamd64.10.0.0x3");
            Assert.Equal(new[] { "10.0.14393", "10.0.17763", "10.0.20348" }, servers.Select(o => o.Version.ToString()).OrderBy(v => v));
            Assert.True(servers.All(o => o.Architecture == Architecture.Amd64 && o.ProductLine == ProductLine.Server));

            // The lowercase decorator still matches Models; ntarm keeps the Arm entries, and the
            // 6.3 version leaves out Windows 8 Arm at 6.2.9200.
            var win81 = decorator.GetSupportedSystemOS("Models", "models.ntarm.6.3");
            Assert.Equal(new[] { new Version(6, 3, 9600) }, win81.Select(o => o.Version));

            // A decorator with no architecture stands for x86 and reaches back to Windows XP at
            // 5.1.2600.
            var undecorated = decorator.GetSupportedSystemOS("Models", "Models");
            Assert.True(undecorated.All(o => o.Architecture == Architecture.X86));
            Assert.Contains(undecorated, o => o.Version == new Version(5, 1, 2600));

            // An unknown architecture fails with the decoration, lowercased, in the message, and a
            // decorator that does not start with the section name fails too.
            var ex = Assert.Throws<InfLoadException>(() => decorator.GetSupportedSystemOS("Models", "Models.NTmips"));
            Assert.Contains("ntmips", ex.Message);
            Assert.Throws<InfLoadException>(() => decorator.GetSupportedSystemOS("Models", "Other.NTamd64"));
        }

        /// <summary>
        /// The short decorator is the lowercased architecture followed by the full version; the
        /// attestation form puts the OS name in front, giving Windows 10 1809
        /// Arm64.arm64.10.0.17763.
        /// </summary>
        [Fact]
        public void ShortDecoratorsNameArchitectureAndVersion()
        {
            var os = Find("Windows 10 1809 Arm64");

            Assert.Equal("arm64.10.0.17763", OsDecorator.GetShortOperatingSystemDecorator(os));
            Assert.Equal("Windows 10 1809 Arm64.arm64.10.0.17763", OsDecorator.GetShortOperatingSystemDecoratorForAttestation(os));
        }

        /// <summary>
        /// A file without [Version] fails with an InfLoadException that names the file and wraps
        /// another InfLoadException. Text before any section header surfaces as a wrapped
        /// ParsingException. An NTsparc decoration names ntsparc in its message.
        /// </summary>
        [Fact]
        public void LoadRejectsAFileWithoutVersionOrSectionsOrWithABadDecoration()
        {
            var noVersion = Assert.Throws<InfLoadException>(() => Inf.Load(_folder.Write("a.inf", "[Manufacturer]\r\nM=Models\r\n")));
            Assert.Contains("a.inf", noVersion.Message);
            Assert.IsType<InfLoadException>(noVersion.InnerException);

            var noSections = Assert.Throws<InfLoadException>(() => Inf.Load(_folder.Write("b.inf", "; only a comment\r\nkey=value\r\n")));
            Assert.IsType<ParsingException>(noSections.InnerException);

            var badArchitecture = Assert.Throws<InfLoadException>(() => Inf.Load(_folder.Write("c.inf", "[Version]\r\nDriverVer=01/01/2018,1.0\r\n[Manufacturer]\r\nM=Models,NTsparc\r\n[Models.NTsparc]\r\nD=Install,id\r\n")));
            Assert.Contains("ntsparc", badArchitecture.Message);
        }

        /// <summary>
        /// The search descends into sub, skips autorun.inf, and ignores packed .inf_ files and
        /// other extensions; both lists are sorted so the check does not depend on the returned
        /// order.
        /// </summary>
        [Fact]
        public void GetInfFilePathsFromDirectoryFindsDriverInfsOnly()
        {
            var first = _folder.Write("widget.inf", WidgetInf);
            var nested = _folder.Write(Path.Combine("sub", "other.inf"), WidgetInf);
            _folder.Write("autorun.inf", WidgetInf);
            _folder.Write("packed.inf_", WidgetInf);
            _folder.Write("readme.txt", "text");

            Assert.Equal(new[] { first, nested }.OrderBy(p => p), Inf.GetInfFilePathsFromDirectory(_folder.Path).OrderBy(p => p));
            Assert.Throws<ArgumentNullException>(() => Inf.GetInfFilePathsFromDirectory(null));
        }

        /// <summary>
        /// After one Read, ReadOuterXml returns the whole file as an inf element holding section
        /// elements named by attribute. Each section holds item elements with an optional key and
        /// one field element per value.
        /// </summary>
        [Fact]
        public void InfReaderPresentsTheFileAsXml()
        {
            var path = _folder.Write("widget.inf", "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\n[Install]\r\nReboot\r\nA=1, \"two, three\"\r\nB=one\\\r\n, two\r\n");

            using (var reader = new InfReader(path))
            {
                reader.Read();
                var doc = new XmlDocument();
                doc.LoadXml(reader.ReadOuterXml());
                Assert.Equal("inf", doc.DocumentElement.Name);
                Assert.Equal(new[] { "Version", "Install" }, doc.SelectNodes("/inf/section/@name").Cast<XmlAttribute>().Select(a => a.Value));
                // The keyless Reboot line becomes an item whose single field holds its text.
                Assert.Equal("Reboot", doc.SelectSingleNode("/inf/section[@name='Install']/item[1]/field").InnerText);
                // A quoted value keeps its comma inside one field; Trim lets the check ignore any
                // spaces kept around the field text.
                Assert.Equal(new[] { "1", "two, three" }, doc.SelectNodes("/inf/section[@name='Install']/item[@key='A']/field").Cast<XmlElement>().Select(f => f.InnerText.Trim()));
                // A field continued with a backslash keeps its text when the next line starts a new field.
                Assert.Equal(new[] { "one", "two" }, doc.SelectNodes("/inf/section[@name='Install']/item[@key='B']/field").Cast<XmlElement>().Select(f => f.InnerText.Trim()));
            }
        }

        /// <summary>
        /// With the true flag, the reader handles both an ASCII stream without a byte order mark
        /// and a file starting with the UTF-16 little-endian mark, and their values come through as
        /// plain text.
        /// </summary>
        [Fact]
        public void InfReaderForcesAnsiStreamWithoutByteOrderMarkToUnicode()
        {
            var bytes = Encoding.ASCII.GetBytes("[Version]\r\nProvider=Ansi\r\n");

            using (var reader = new InfReader(new MemoryStream(bytes), true))
            {
                reader.Read();
                Assert.Contains("<field>Ansi</field>", reader.ReadOuterXml());
            }

            // The file is written as raw bytes: the UTF-16 little-endian mark FF FE followed by
            // UTF-16 text.
            var unicode = _folder.Write("unicode.inf", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("[Version]\r\nProvider=Wide\r\n")).ToArray());
            using (var reader = new InfReader(unicode, true))
            {
                reader.Read();
                Assert.Contains("<field>Wide</field>", reader.ReadOuterXml());
            }
        }
    }
}
