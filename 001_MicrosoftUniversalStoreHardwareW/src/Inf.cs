/*
 * Loads an INF file into a list of named sections and exposes its version data, manufacturers,
 * models sections, target computers and localized strings. Load reads the file through InfReader
 * as XML, Load(XmlDocument) merges /inf/section elements by name into GenericSection objects, and
 * the private constructor links each section back to this Inf, builds the string tables, reads the
 * Version section and turns manufacturers into models sections. %name% tokens in keys and values
 * are resolved on demand by ResolveString against the table of SelectedCulture, with the results
 * cached per culture. Any failure while loading reaches the caller as InfLoadException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;

    public class Inf : List<GenericSection>
    {
        /// <summary>
        /// Matches a %name% token with at least one character between the percent signs, so an
        /// empty %% pair is left alone.
        /// </summary>
        internal static Regex VariableRegex = new Regex(@"%(?<variable>[^%]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Orders sections by how many NameParts they have, fewest first; List.Sort is not stable,
        /// so sections with equal counts may swap places.
        /// </summary>
        internal static Comparison<GenericSection> SectionNameLengthComparison = (section, genericSection) => section.NameParts.Length.CompareTo(genericSection.NameParts.Length);
        private readonly GenericSection _manufacturerSection;
        /// <summary>
        /// Maps each culture, the suffix after "strings.", to its raw key/value table;
        /// _resolvedStrings holds a matching cache of resolved text per culture.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _localizedStrings;
        private Dictionary<string, Dictionary<string, string>> _resolvedStrings;
        private readonly GenericSection _targetComputersSection;
        private readonly GenericSection _versionSection;

        public IEnumerable<ManufacturerIdentifier> ManufacturerIdentifiers { get; private set; }

        public List<ModelsSection> ModelsSections { get; private set; }

        /// <summary>
        /// Keeps only models sections whose decorator gives a non-null score for the OS and orders
        /// them by that score, lowest first.
        /// </summary>
        public List<ModelsSection> GetMostRelevantModelsSection(OS operatingSystem)
        {
            return ModelsSections.Where(ms => ms.OsDecorator.GetScore(operatingSystem) != null)
                .OrderBy(ms => ms.OsDecorator.GetScore(operatingSystem)).ToList();
        }

        private void LoadModelsSections()
        {
            ModelsSections = new List<ModelsSection>();
            // Each models section name that has a matching section becomes a ModelsSection; names
            // with no such section are skipped without error.
            foreach (var manufacturerIdentifier in ManufacturerIdentifiers)
            {
                var sectionNames = manufacturerIdentifier.ModelsSectionNames.ToArray();
                foreach (var sectionName in sectionNames)
                {
                    var section = GetSection(sectionName);
                    if (section != null)
                    {
                        var modelsSection = new ModelsSection(manufacturerIdentifier, section);
                        ModelsSections.Add(modelsSection);
                    }
                }
            }
        }

        /// <summary>
        /// Replaced by LoadStrings during construction with the first culture.
        /// </summary>
        private string _selectedCulture = "";

        private Inf(IEnumerable<GenericSection> sections)
            : base(sections)
        {
            // Directive Key and Values resolve through Section.Inf, so the link is set before the
            // DriverVer and manufacturer directives are read below.
            ForEach(s => s.Inf = this);

            // Must run before anything resolves a string, because ResolveString indexes the
            // per-culture tables that LoadStrings creates.
            LoadStrings();

            _versionSection = this.FirstOrDefault(s => s.Name.Equals("version", StringComparison.OrdinalIgnoreCase));
            if (_versionSection == null)
            {
                // When reached through Load, this exception is wrapped once more in another
                // InfLoadException.
                throw new InfLoadException("Version section is missing from inf");
            }

            _targetComputersSection = this.FirstOrDefault(s => s.Name.Equals("targetcomputers", StringComparison.OrdinalIgnoreCase));

            DriverVer = new DriverVer(_versionSection.GetDirective("driverver"));

            _manufacturerSection = this.FirstOrDefault(s => s.Name.Equals("manufacturer", StringComparison.OrdinalIgnoreCase));

            if (_manufacturerSection != null)
            {
                // ToArray builds the identifiers once, so LoadModelsSections and later readers
                // share the same objects.
                ManufacturerIdentifiers = _manufacturerSection.Select(d => new ManufacturerIdentifier(d)).ToArray();
            }
            else
            {
                ManufacturerIdentifiers = new List<ManufacturerIdentifier>();
            }

            LoadModelsSections();
        }

        public DriverVer DriverVer { get; private set; }

        public string Signature { get { return _versionSection["Signature"]; } }

        public string Class { get { return _versionSection["Class"]; } }

        public string ClassGuid { get { return _versionSection["ClassGuid"]; } }

        public string Provider { get { return _versionSection["Provider"]; } }

        public Guid? ExtensionId
        {
            get
            {
                // A blank ExtensionId gives null; a present but malformed one makes Guid.Parse
                // throw FormatException.
                if (!string.IsNullOrWhiteSpace(_versionSection["ExtensionId"]))
                    return Guid.Parse(_versionSection["ExtensionId"]);
                return null;
            }
        }

        public IEnumerable<string> Cultures
        {
            // Keys are lowercased so that SelectedCulture can match them with a plain Contains.
            get { return _localizedStrings.Keys.Select(k => k.ToLower()).ToArray(); }
        }

        public IEnumerable<Guid> TargetComputers
        {
             get {  
                 // Each directive's joined value must parse as a Guid; parsing is deferred until
                 // the result is enumerated, and a bad value throws then.
                 return _targetComputersSection != null ? 
                 _targetComputersSection.Select(d => Guid.Parse(d.Value)) :
                 new List<Guid>(); 
             }        
        }

        public string SelectedCulture
        {
            get { return _selectedCulture; }
            set
            {
                // An unknown culture falls back to the first key the string table enumerates, and
                // a null value throws; First never fails because LoadStrings always leaves at
                // least one culture.
                _selectedCulture = Cultures.Contains(value.ToLower()) ? value.ToLower() : Cultures.First();
            }
        }

        private Dictionary<string, string> ResolvedStrings
        {
            get { return _resolvedStrings[SelectedCulture]; }
        }

        public Dictionary<string, string> Strings
        {
            get { return _localizedStrings[SelectedCulture]; }
        }

        public string ResolveString(string @string)
        {
            if (string.IsNullOrWhiteSpace(@string)) return @string;
            // The cache is per culture, so each input text is resolved once for each selected
            // culture.
            if (ResolvedStrings.ContainsKey(@string)) return ResolvedStrings[@string];

            // Each token is replaced by its own string, taken literally; unknown tokens stay.
            var resolved = VariableRegex.Replace(@string, m => Strings.ContainsKey(m.Groups["variable"].Value) ? Strings[m.Groups["variable"].Value] : m.Value);
            // With Strings {Mfg=Widgets}, "%Mfg% device %X%" becomes "Widgets device %X%" and is
            // cached under the original text.
            ResolvedStrings.Add(@string, resolved);
            return resolved;
        }

        public GenericSection GetSection(string name)
        {
            // Matches names case-insensitively and returns the first match in the current list
            // order, or null.
            return this.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Hides List.Add rather than overriding it, so a call made through a
        /// List&lt;GenericSection&gt; reference skips the Inf link and the re-sort.
        /// </summary>
        public void Add(GenericSection value)
        {
            base.Add(value);
            value.Inf = this;
            Sort(SectionNameLengthComparison);
        }

        /// <summary>
        /// The whole list is re-sorted, then every section, not only the new ones, is re-linked to
        /// this Inf.
        /// </summary>
        public void AddRange(IEnumerable<GenericSection> sections)
        {
            base.AddRange(sections);
            Sort(SectionNameLengthComparison);
            ForEach(s => s.Inf = this);
        }

        public static Inf Load(string path)
        {
            // This check is outside the try, so a blank path gives ArgumentNullException
            // unwrapped.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");
            try
            {
                using (var reader = new InfReader(path))
                {
                    reader.Read();
                    return Parse(reader.ReadOuterXml());
                }
            }
            catch (Exception e)
            {
                // Every failure, including a missing Version section or duplicate string keys, is
                // rewrapped with the file name and inner message, and the cause is kept as
                // InnerException.
                throw new InfLoadException(string.Format("Could not load the Inf file {0} due to {1} ", Path.GetFileName(path), e.Message), e);
            }
        }

        private static Inf Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return Load(doc);
        }

        private void LoadStrings()
        {
            // Takes any section whose name starts with "strings"; the text after the first dot is
            // the culture, e.g. Strings.de-DE gives de-DE, and a name without a dot gives an empty
            // culture.
            var stringsSections = this.Where(s => s.OriginalName.StartsWith("strings", StringComparison.OrdinalIgnoreCase))
                .Select(stringsSection =>
                {
                    var parts = stringsSection.OriginalName.Split('.');

                    var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var stringDef in stringsSection)
                    {
                        // A key repeated within one section, in any letter case, throws;
                        // ToDictionary below also throws if two sections yield the same culture.
                        if (strings.ContainsKey(stringDef.OriginalKey))
                        {
                            throw new ArgumentException("Strings section:" + stringsSection.OriginalName + " already contains key:" + stringDef.OriginalKey);
                        }

                        // Stores the raw, unresolved value, joined with commas when the line has
                        // several fields.
                        strings.Add(stringDef.OriginalKey, stringDef.OriginalValue);
                    }

                    return new { Culture = parts.Skip(1).FirstOrDefault() ?? "", Strings = strings };
                })
                .ToDictionary(s => s.Culture, s => s.Strings, StringComparer.OrdinalIgnoreCase);

            if (stringsSections.Any())
            {
                // Each culture starts with an empty cache that ResolveString fills.
                _resolvedStrings = stringsSections.Keys.ToDictionary(k => k, v => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
                _localizedStrings = stringsSections;
            }
            else
            {
                // With no strings sections, one empty table under the empty key keeps
                // SelectedCulture and ResolveString working, and tokens then stay unresolved.
                _resolvedStrings = new Dictionary<string, Dictionary<string, string>>() { { string.Empty, new Dictionary<string, string>() } };
                _localizedStrings = new Dictionary<string, Dictionary<string, string>>() { { string.Empty, new Dictionary<string, string>() } };
            }

            SelectedCulture = Cultures.First();
        }

        /// <summary>
        /// Null and empty values are returned unchanged; others lose their leading and trailing
        /// whitespace.
        /// </summary>
        private static string TrimString(string value)
        {
            if (!String.IsNullOrEmpty(value))
                return value.Trim();
            return value;
            
        }

        private static Inf Load(XmlDocument doc)
        {
            // A null document gives an Inf with no sections, which then fails for the missing
            // Version section.
            var sections = doc == null ? new List<GenericSection>() : doc.SelectNodes("/inf/section").Cast<XmlElement>().Select(s => new
            {
                Name = s.GetAttribute("name"),
                Directives = s.SelectNodes("item").Cast<XmlElement>().Select(
                    i => new
                    {
                        Key = i.GetAttribute("key"),
                        Values = i.SelectNodes("field").Cast<XmlElement>().Select(f => TrimString(f.InnerText)).ToArray()
                    }).ToArray()
            }).GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(s =>
            {
                // Sections whose names differ only in case are merged: e.g. [Foo] and [FOO] become
                // one section with the directives of both in document order, named after the
                // first.
                return new GenericSection(s.SelectMany(d => d.Directives).Select(d =>new GenericDirective { Key = d.Key, Values = d.Values.ToArray() })){ Name = s.First().Name };
            }).ToList();
            // Sections keep document order here; only Add and AddRange sort them by name length.
            return new Inf(sections);
        }

        public static IEnumerable<string> GetInfFilePathsFromDirectory(string directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            // Subfolders are searched too; the extension filter is repeated because a three-letter
            // pattern in Directory.GetFiles also matches longer extensions such as .infx, and
            // AutoRun.inf is dropped at any depth.
            var infFiles = Directory.GetFiles(directory, "*.inf", SearchOption.AllDirectories)
                .Where(p => string.Equals(Path.GetExtension(p), ".inf", StringComparison.OrdinalIgnoreCase))
                .Where(p => !string.Equals(Path.GetFileName(p), "AutoRun.inf", StringComparison.OrdinalIgnoreCase));
            return infFiles;
        }
    }
}
