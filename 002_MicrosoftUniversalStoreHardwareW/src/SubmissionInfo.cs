/*
 * Builds a hardware submission from a list of test-result entries. It checks each entry as it is
 * added, writes an XML manifest, and packs the manifest, log cabs, driver cabs, symbol cabs and an
 * optional readme into one cab. Every added entry passes CheckIfAddIsPossible, which compares it
 * with the first entry and applies rules for its category. CreateSubmissionPackage runs
 * VerifyTestLogs, ValidateEntries, VerifyDrivers, then SaveFile and the cabbing, in that order.
 * ValidateEntries sets the integrated flags that SaveFile writes, and VerifyDrivers opens the
 * driver packages that SaveFile tests and the cab loop closes. LoadFile rebuilds entries from a
 * saved manifest, and two events report progress and let the caller confirm or cancel warnings.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
using System.Globalization;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    public class SubmissionInfo
    {
        /// <summary>
        /// Records, for one driver package, which operating-system sets have had a signability test
        /// and which of them passed. SaveFile shares one instance among all entries with the same
        /// driver path, so TestSignabilityIfNecessary runs each OS test at most once per package.
        /// </summary>
        private class DriverPackageSignabilityTestResults
        {
            public ISet<OperatingSystemsV2> OSesRun
            {
                get
                {
                    return this.operatingSystemsRun;
                }
                set
                {
                    this.operatingSystemsRun = value;
                }
            }

            public ISet<OperatingSystemsV2> OSesPassed
            {
                get
                {
                    return this.operatingSystemsPassed;
                }
                set
                {
                    this.operatingSystemsPassed = value;
                }
            }

            /// <summary>
            /// Both sets start empty rather than null, so the first OSUtility.Union in
            /// TestSignabilityIfNecessary has a set to merge into.
            /// </summary>
            ISet<OperatingSystemsV2> operatingSystemsRun = new HashSet<OperatingSystemsV2>();
            ISet<OperatingSystemsV2> operatingSystemsPassed = new HashSet<OperatingSystemsV2>();
        }

        /// <summary>
        /// Key comparer for SaveFile's driver-path dictionary, so two paths that differ only in
        /// letter case share one signability record.
        /// </summary>
        private class CaseInsensitiveEqualityComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                // Hashes the invariant upper-case form, so strings that differ only in case get
                // the same hash and land with the keys Equals treats as equal.
                return obj.ToUpper(CultureInfo.InvariantCulture).GetHashCode();
            }
        }

        /// <summary>
        /// Value in the map from OS name to the qualification level written under
        /// osQualificationLevels. IsDownLevel is true only for entries added from passed down-level
        /// signability tests, not from a test log.
        /// </summary>
        private class OSQualificationLevel
        {
            public OSQualificationLevel(string qualLevel, Boolean isDownLevel)
            {
                this.QualLevel = qualLevel;
                this.IsDownLevel = isDownLevel;
            }

            public string QualLevel { get; set; }

            public bool IsDownLevel { get; set; }
        }

        /// <summary>
        /// Read from the isHct element by LoadFile and written back by SaveFile for non-Initial
        /// submissions; an Initial submission always writes False.
        /// </summary>
        bool _isHct;
        /// <summary>
        /// Set by ValidateEntries for Initial Device submissions when Vista x86 results exist
        /// without Vista x64. SaveFile ORs it with the Win7 flag into isIntegrated, so it must be
        /// computed before the manifest is written.
        /// </summary>
        bool _clientIntegratedVista;
        /// <summary>
        /// Same rule as the Vista flag, for Windows 7 x86 without Windows 7 x64.
        /// </summary>
        bool _clientIntegratedWin7;
        /// <summary>
        /// Version written into the manifest's version element. LoadFile raises OldXml when a
        /// loaded file states a lower one.
        /// </summary>
        Version _version;
        /// <summary>
        /// On Initial submissions this is taken from entry 0's Version, which VerifyTestLogs has
        /// refreshed from the log file. Otherwise it comes from the TestVersion element of a loaded
        /// manifest.
        /// </summary>
        String _testVersion;
        /// <summary>
        /// Set by CreateSubmissionPackage to the manifest path with a .cab extension, before
        /// SaveFile writes it as packageLocation. RemoveAll resets it to empty, and a direct
        /// SaveFile call writes whatever value it currently holds.
        /// </summary>
        String _cabFilePath;
        /// <summary>
        /// Order matters: entry 0 fixes the category for every later entry, and each position
        /// becomes the three-digit id of its log and driver elements and the number in its cab file
        /// names.
        /// </summary>
        Collection<TestResultsInfo> _items;
        /// <summary>
        /// Only Initial enables log-file verification, per-log cab generation, the integrated
        /// checks and the device duplicate checks. Any other type reuses what was loaded.
        /// </summary>
        SubmissionType _type;
        /// <summary>
        /// Empty means no readme. The setter rejects null, so the Length checks in
        /// CreateSubmissionPackage never meet null.
        /// </summary>
        String _readmeFile;
        /// <summary>
        /// Passed unchanged to every DriverPackageInfo that VerifyDrivers creates.
        /// </summary>
        bool _microsoftSubmission;

        /// <summary>
        /// Same as the two-argument constructor with the flag set to false.
        /// </summary>
        public SubmissionInfo(Version version)
            : this(version, false)
        {
        }

        /// <summary>
        /// Starts with an empty entry list, type Initial, and empty cab and readme paths, so every
        /// string field read later has a non-null value.
        /// </summary>
        public SubmissionInfo(Version version, bool microsoftSubmission)
        {
            this._version = version;
            this._items = new Collection<TestResultsInfo>();
            this._cabFilePath = String.Empty;
            this._type = SubmissionType.Initial;
            this._readmeFile = String.Empty;
            this._microsoftSubmission = microsoftSubmission;
        }

        /// <summary>
        /// Carries both cab-compression progress and driver signability progress. Both are
        /// re-raised with this object as the sender.
        /// </summary>
        public event EventHandler<SubmissionEventArgs> CabbingStatus;

        /// <summary>
        /// Raised for OldXml on load and for warnings in ValidateEntries and
        /// ValidateSystemsEntries. For the warnings, a handler that sets Cancel turns the warning
        /// into a thrown SubmissionBuilderException. With no handler attached, the warning is
        /// passed over.
        /// </summary>
        public event EventHandler<SubmissionErrorEventArgs> SubmissionError;

        public int Count
        {
            get
            {
                return this._items.Count;
            }
        }

        public SubmissionType Type
        {
            get
            {
                return this._type;
            }
            set
            {
                this._type = value;
            }
        }

        /// <summary>
        /// A non-empty path is checked for existence only when the package is created, not when it
        /// is set.
        /// </summary>
        public String ReadmeFile
        {
            get
            {
                return this._readmeFile;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Don't set readme to null");
                }
                this._readmeFile = value;
            }
        }

        /// <summary>
        /// Case-insensitive comparison of an entry's driver path with a given path. It throws
        /// instead of returning false when the entry is not in the Device category or either path
        /// is null or empty.
        /// </summary>
        private static bool IsTestResultsUsingSameDriverPackage(TestResultsInfo tr, String driverPackagePath)
        {
            if (tr.IsCategoryEqualTo("Device") == false)
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            if (String.IsNullOrEmpty(tr.DriverPath))
            {
                throw new ArgumentException("TestResultsInfo 'DriverPath' property cannot be null or empty string", "tr");
            }

            if (String.IsNullOrEmpty(driverPackagePath))
            {
                throw new ArgumentException("value cannot be null or empty string", "driverPackagePath");
            }

            return String.Equals(tr.DriverPath, driverPackagePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when all three hold: the DTM version is Version16, the OS set contains any XP
        /// member, and the subcategory is "Unclassified" in any letter case.
        /// </summary>
        private static bool Is_DTM16_XP_Unclassified_Device(TestResultsInfo.KnownDTMVersion dtmVersion, ISet<OperatingSystemsV2> oses, String subcategory)
        {
            return
                dtmVersion == TestResultsInfo.KnownDTMVersion.Version16
                && OSUtility.ContainsAnyV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsXP })
                && String.Equals(subcategory, "Unclassified", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the Version16 XP "Unclassified" test to the entry's own DTM version, OS set and
        /// subcategory, after requiring a Device entry.
        /// </summary>
        private static bool IsTestResultsFor_DTM16_XP_Unclassified_Device(TestResultsInfo tr)
        {
            if (tr.IsCategoryEqualTo("Device") == false)
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            return Is_DTM16_XP_Unclassified_Device(tr.DTMVersion, tr.OperatingSystemEnum, tr.Subcategory);
        }

        /// <summary>
        /// Treats an entry as the same device function when its subcategory matches, or when either
        /// the reference values or the entry is a Version16 XP "Unclassified" device. So such an
        /// entry on either side matches every Device entry. Example: a reference of Version16, XP,
        /// "Unclassified" makes all Device entries count toward osesInSameFunction in SaveFile.
        /// </summary>
        private static bool IsTestResultsForSameDeviceFunction(TestResultsInfo tr, TestResultsInfo.KnownDTMVersion dtmVersion, ISet<OperatingSystemsV2> oses, String subcategory)
        {
            if (tr.IsCategoryEqualTo("Device") == false)
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            return tr.IsSubcategoryEqualTo(subcategory)
                || Is_DTM16_XP_Unclassified_Device(dtmVersion, oses, subcategory)
                || IsTestResultsFor_DTM16_XP_Unclassified_Device(tr);
        }

        /// <summary>
        /// Maps each string in Constants.QualificationLevels to its array index; a repeated string
        /// keeps its last index. GetOSQualificationLevels compares levels by these indices, so a
        /// level string missing from the array makes its lookup throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, int> GetQualLevelLookupTable()
        {
            Dictionary<string, int> qualLevelLookupTable = new Dictionary<string, int>(Constants.QualificationLevels.Length);
            for (int i = 0; i < Constants.QualificationLevels.Length; i++)
            {
                qualLevelLookupTable[Constants.QualificationLevels[i]] = i;
            }

            return qualLevelLookupTable;
        }

        /// <summary>
        /// All add-time rules run before the list changes, so an exception leaves the list as it
        /// was.
        /// </summary>
        public void AddTestResults(TestResultsInfo testResults)
        {
            CheckIfAddIsPossible(testResults);
            this._items.Add(testResults);
        }

        /// <summary>
        /// The cab path is cleared as well, so a later SaveFile without packaging writes an empty
        /// packageLocation.
        /// </summary>
        public void RemoveAll()
        {
            this._items.Clear();
            this._cabFilePath = String.Empty;
        }

        /// <summary>
        /// No rules are rechecked. Later entries shift down one place, which changes the ids and
        /// cab names they get on the next save.
        /// </summary>
        public void RemoveAt(int index)
        {
            this._items.RemoveAt(index);
        }

        public TestResultsInfo GetAt(int index)
        {
            return this._items[index];
        }

        /// <summary>
        /// The old entry is taken out first so the replacement is not rejected as a duplicate of
        /// the entry it replaces. When index 0 is edited, the category checks compare against the
        /// former entry 1. On a SubmissionBuilderException the old entry goes back at the same
        /// index before the exception is rethrown.
        /// </summary>
        public void EditTestResults(int selectedIndex, TestResultsInfo testResults)
        {
            TestResultsInfo oldTestResult = this._items[selectedIndex];
            this._items.RemoveAt(selectedIndex);
            try
            {
                CheckIfAddIsPossible(testResults);
            }
            catch (SubmissionBuilderException)
            {
                this._items.Insert(selectedIndex, oldTestResult);
                throw;
            }

            this._items.Insert(selectedIndex, testResults);
        }

        /// <summary>
        /// Packages without the extra down-level signability tests.
        /// </summary>
        public void CreateSubmissionPackage(String xmlFile)
        {
            CreateSubmissionPackage(xmlFile, false);
        }

        /// <summary>
        /// Runs the whole pipeline: log checks for Initial, entry rules, driver signability,
        /// writing the manifest, then cabbing into a temporary directory. The checks on the
        /// manifest path run only after the driver tests. Packages opened by VerifyDrivers are
        /// closed inside the cab loop once their cabs are written.
        /// </summary>
        public void CreateSubmissionPackage(String xmlFile, bool testDownLevelSignability)
        {
            if (this._items.Count == 0)
            {
                throw new System.InvalidOperationException("Can't be called on empty submission lists.");
            }

            // Only an Initial submission re-reads its log files. VerifyTestLogs overwrites each
            // entry's Version from its file, so entry 0's version is read only after that.
            if (this._type == SubmissionType.Initial)
            {
                VerifyTestLogs();
                this._testVersion = this._items[0].Version;
            }

            // ValidateEntries must run before SaveFile because it sets the integrated flags and
            // may stop on a cancelled warning. VerifyDrivers must run before the cab loop because
            // it attaches the packages that loop writes.
            ValidateEntries();
            VerifyDrivers();

            if (xmlFile == null)
            {
                throw new ArgumentNullException("xmlFile", "File path can't be null.");
            }

            if (xmlFile.Length == 0)
            {
                throw new ArgumentException("File path cannot be empty.", "xmlFile");
            }
            // Surrounding whitespace is trimmed before the directory and the cab name are derived
            // from the path.
            xmlFile = xmlFile.Trim();

            if (this._readmeFile.Length > 0)
            {
                if (!File.Exists(this._readmeFile))
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingReadmeFile, "Readme file doesn't exist");
                }
            }

            String xmlFileDir = Path.GetDirectoryName(xmlFile);
            DirectoryInfo dir = new DirectoryInfo(xmlFileDir);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(xmlFileDir + " doesn't exist. Can't create the package.");
            }

            // The cab sits beside the manifest with the same base name: "D:\out\sub.xml" gives
            // "D:\out\sub.cab". It is set before SaveFile so packageLocation holds it.
            this._cabFilePath = Path.ChangeExtension(xmlFile, ".cab");
            // File names are appended directly to this path string in the steps below.
            String tempPath = Utility.CreateTempPath();
            try
            {
                // The manifest is written inside the temporary directory so it is packed into the
                // cab, then copied over any existing file at the caller's path.
                SaveFile(tempPath + "WQReady.xml", testDownLevelSignability);
                File.Copy(tempPath + "WQReady.xml", xmlFile, true);

                if (this._readmeFile.Length > 0)
                {
                    // The readme is copied under its own file name so the final compression picks
                    // it up.
                    File.Copy(this._readmeFile, tempPath + Path.GetFileName(this._readmeFile), true);
                }

                TestResultsInfo testResults, ti;
                CabinetInfo cabInfo;
                bool fileCreated = false;

                for (int index = 0; index < this._items.Count; index++)
                {
                    testResults = this._items[index];
                    // Log cabs are made only for Initial submissions, and only once for entries
                    // that SameTestResults (strict form) treats as the same log. Example: if entry
                    // 2 matches entry 0, only index 0 calls GenerateCab.
                    if (this._type == SubmissionType.Initial)
                    {
                        fileCreated = false;
                        for (int i = 0; i < index; i++)
                        {
                            ti = this._items[i];
                            if (ti != null)
                            {
                                if (testResults.SameTestResults(ti, true) == true)
                                {
                                    fileCreated = true;
                                    break;
                                }
                            }
                        }

                        if (!fileCreated)
                        {
                            testResults.GenerateCab(index, tempPath);
                        }
                    }

                    // VerifyDrivers leaves a package only on the first non-inbox entry for each
                    // driver path, so each package is cabbed once, named after that entry's index:
                    // index 4 gives "driver004.cab".
                    if (testResults.Package != null)
                    {
                        String fileName = String.Format(CultureInfo.InvariantCulture, "driver{0:d3}.cab", index);
                        // Forwards this package's cabbing progress through
                        // CreateSubmissionPackageProgress to CabbingStatus.
                        testResults.Package.CabbingStatus += new DriverPackageInfo.CabbingStatusEventHandler(CreateSubmissionPackageProgress);
                        testResults.Package.GenerateDriverPackageCab(tempPath + fileName);
                        // Symbols are cabbed only with a driver package and only when a symbols
                        // directory is given. The cab uses the same index: index 4 gives
                        // "symbols004.cab".
                        if (testResults.SymbolsPath.Length > 0)
                        {
                            fileName = String.Format(CultureInfo.InvariantCulture, "symbols{0:d3}.cab", index);
                            cabInfo = new CabinetInfo(tempPath + fileName);
                            cabInfo.CompressDirectory(testResults.SymbolsPath, true, CabinetCompressionLevel.Max, new CabinetStatusCallback(CreateSubmissionPackageProgress), null);
                        }

                        // The package is closed and detached once its cabs exist. A later
                        // packaging run calls VerifyDrivers again, which opens fresh packages.
                        testResults.Package.Close();
                        testResults.Package = null;
                    }
                }

                // The final cab packs everything collected in the temporary directory: manifest,
                // readme, log cabs, driver cabs and symbol cabs.
                cabInfo = new CabinetInfo(this._cabFilePath);
                cabInfo.CompressDirectory(tempPath, true, CabinetCompressionLevel.Max, new CabinetStatusCallback(CreateSubmissionPackageProgress), null);
            }
            finally
            {
                // The temporary directory is removed whether packaging succeeded or threw.
                Utility.DeleteTempDirectory(tempPath);
            }
        }

        /// <summary>
        /// Rebuilds entries from a manifest in SaveFile's layout and adds them to any entries
        /// already present. Every log gets one entry per driver element that references it, or one
        /// in-box entry when none does. Any exception, including a rule failure in AddTestResults,
        /// returns false, and entries added before the failure stay in the list.
        /// </summary>
        public bool LoadFile(String fileName)
        {
            String logXPath, logId;
            TestResultsInfo ti;

            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(fileName);
                // TestVersion is read first because every rebuilt entry is constructed with it.
                XmlNode node = doc.SelectSingleNode("wqReady/TestVersion");
                if (node != null)
                {
                    this._testVersion = node.InnerText;
                }

                node = doc.SelectSingleNode("wqReady/isHct");
                if (node != null)
                {
                    // An unparsable value sets the flag to false, since bool.TryParse writes false
                    // on failure.
                    bool.TryParse(node.InnerText, out this._isHct);
                }

                XmlNode driverPathNode;
                XmlNodeList logs = doc.SelectNodes("wqReady/submissionDetails/logs/log");
                XmlNodeList drivers;
                String logPath, driverPackagePath, symbolsPackagePath;
                Boolean driverFound;

                // For each log element, every driver is scanned for a logs/logId child equal to
                // the log's id attribute. Example: log id "007" builds the XPath
                // logs[logId='007'], which matches each driver listing that log.
                for (int j = 0; j < logs.Count; j++)
                {
                    driverFound = false;
                    node = logs[j].SelectSingleNode("path");
                    logPath = node != null ? node.InnerText : String.Empty;
                    logId = logs[j].Attributes["id"].Value;
                    drivers = doc.SelectNodes("wqReady/submissionDetails/drivers/driver");

                    for (int i = 0; i < drivers.Count; i++)
                    {
                        logXPath = "logs[logId='" + logId + "']";
                        node = drivers[i].SelectSingleNode(logXPath);
                        if (node != null)
                        {
                            driverPathNode = drivers[i].SelectSingleNode("path");
                            driverPackagePath = driverPathNode != null ? driverPathNode.InnerText : String.Empty;
                            driverPathNode = drivers[i].SelectSingleNode("symbols");
                            // The symbols directory comes from the path attribute of the symbols
                            // element, not its text, and is empty when either is missing.
                            symbolsPackagePath = (driverPathNode != null && driverPathNode.Attributes["path"] != null) ? driverPathNode.Attributes["path"].Value : String.Empty;

                            // A driver references this log, so the entry is built as not in-box.
                            ti = new TestResultsInfo(this._testVersion, logs[j].SelectSingleNode("operatingSystem").InnerText, logs[j].SelectSingleNode("category").InnerText, logs[j].SelectSingleNode("subcategory").InnerText, logs[j].SelectSingleNode("qualificationLevel").InnerText, false, logPath);           
                            ti.DriverPath = driverPackagePath;
                            // Locales are cleared first so the entry carries only the locales
                            // listed under this driver element.
                            ti.DriverLocales.Clear();
                            foreach (XmlNode localeNode in drivers[i].SelectNodes("locales/locale"))
                            {
                                ti.DriverLocales.Add(localeNode.InnerText);
                            }
                            ti.SymbolsPath = symbolsPackagePath;
                            driverFound = true;
                            AddTestResults(ti);
                        }
                    }

                    // A log that no driver references becomes a single in-box entry.
                    if (driverFound == false)
                    {
                        ti = new TestResultsInfo(this._testVersion, logs[j].SelectSingleNode("operatingSystem").InnerText, logs[j].SelectSingleNode("category").InnerText, logs[j].SelectSingleNode("subcategory").InnerText, logs[j].SelectSingleNode("qualificationLevel").InnerText, true, logPath);
                        AddTestResults(ti);
                    }
                }

                // The version check applies only to Device submissions not marked isInbox. A file
                // version below this builder's version raises OldXml, and Cancel is not consulted.
                // A missing version element throws, which the catch turns into false.
                if (this._items.Count > 0)
                {
                    if (this._items[0].IsCategoryEqualTo("Device"))
                    {
                        bool isInbox = false;
                        node = doc.SelectSingleNode("wqReady/isInbox");
                        if (node != null)
                        {
                            bool.TryParse(node.InnerText, out isInbox);
                        }

                        if (!isInbox)
                        {
                            node = doc.SelectSingleNode("wqReady/version");
                            Version v = new Version(node.InnerText);
                            if (v < this._version)
                            {
                                SubmissionErrorEventArgs args = new SubmissionErrorEventArgs(ErrorCode.OldXml);
                                if (this.SubmissionError != null)
                                {
                                    this.SubmissionError(this, args);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public void SaveFile(String fileName)
        {
            SaveFile(fileName, false);
        }

        /// <summary>
        /// Converts a cabinet status into a 0–100 progress event. Example: 2,500 of 10,000 bytes
        /// gives 25; the int cast truncates, so 33.9 reports 33.
        /// </summary>
        internal void CreateSubmissionPackageProgress(CabinetStatus status, Object context)
        {
            // When there are no bytes to cab at all, everything is done.
            float percent = status.TotalFileBytes > 0 ? ((float)(status.FileBytesProcessed) / status.TotalFileBytes) * 100 : 100;
            String progress = "Creating the package: " + status.CurrentFileName + "...";
            SubmissionEventArgs args = new SubmissionEventArgs(0, 100, (int)percent, progress);
            if (this.CabbingStatus != null)
            {
                this.CabbingStatus(this, args);
            }
        }

        /// <summary>
        /// Copies the package's progress values into new args so that CabbingStatus subscribers see
        /// this object as the sender.
        /// </summary>
        internal void SignabilityProgress(object sender, SubmissionEventArgs args)
        {
            SubmissionEventArgs ssea = new SubmissionEventArgs(args.Minimum, args.Maximum, args.Current, args.Message);
            if (CabbingStatus != null)
            {
                CabbingStatus(this, ssea);
            }
        }

        /// <summary>
        /// Checks a candidate against the current entries. Null is rejected, and the first entry is
        /// always accepted, which fixes the category for all later ones. Cluster entries must also
        /// match entry 0's subcategory, and Systems entries go through the Systems rules. A
        /// duplicate check chosen by category follows, and the DTM version rule runs last.
        /// </summary>
        private void CheckIfAddIsPossible(TestResultsInfo testResults)
        {
            if (testResults == null)
            {
                throw new ArgumentNullException("testResults", "TestResultsInfo testResults can't be null.");
            }

            if (this._items.Count == 0)
            {
                return;
            }

            TestResultsInfo ti = this._items[0];
            if (testResults.IsCategoryEqualTo(ti.Category) == false)
            {
                throw new SubmissionBuilderException(ErrorCode.InconsistentCategory, "All entries must be same category.");
            }

            if (testResults.IsCategoryEqualTo("Failover Cluster Solution"))
            {
                if (testResults.IsSubcategoryEqualTo(ti.Subcategory) == false)
                {
                    throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for Cluster.");
                }
            }

            if (testResults.IsCategoryEqualTo("Systems"))
            {
                CheckIfSystemsAddIsPossible(testResults);
            }

            if (testResults.IsCategoryEqualTo("Device"))
            {
                CheckIfDeviceAddIsPossible(testResults);
            }
            else if (testResults.IsCategoryEqualTo("Failover Cluster Solution"))
            {
                // Cluster duplicates are judged by SameTestResults in its non-strict form against
                // every entry.
                foreach (TestResultsInfo t in this._items)
                {
                    if (testResults.SameTestResults(t, false) == true)
                    {
                        throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                    }
                }
            }
            else
            {
                // Other categories, Server Virtualization Validation excepted, are compared after
                // splitting combined subcategories. The candidate is appended only for the split
                // and removed before the comparisons, so the list is restored even when a
                // duplicate throws. Example: an existing "Desktop (Business)" and a new "Desktop
                // (Business and Consumer)" split into two "Desktop (Business)" items, which throw
                // if SameTestResults matches the rest.
                if (testResults.Subcategory != "Server Virtualization Validation")
                {
                    this._items.Add(testResults);
                    Collection<TestResultsInfo> allItems = SplitSystemTestResults();
                    this._items.Remove(testResults);
                    for (int i = 0; i < allItems.Count; i++)
                    {
                        for (int j = i + 1; j < allItems.Count; j++)
                        {
                            if (allItems[i].SameTestResults(allItems[j], false) == true)
                            {
                                throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                            }
                        }
                    }
                }
            }

            ValidateServerSystemSubmissionHasAllSameDTMVersion(testResults);
        }

        /// <summary>
        /// Walks the current entries plus the candidate, expecting every DTM version to equal the
        /// first one's. The flags only accumulate, so the result does not depend on order: it
        /// throws once at least one Systems entry has a Server 2003/2008/2008 R2 OS and any version
        /// differs. Example: a client entry on Version16 and a server entry on another version
        /// throws at the second entry.
        /// </summary>
        private void ValidateServerSystemSubmissionHasAllSameDTMVersion(TestResultsInfo newTestResults)
        {
            var items = new List<TestResultsInfo>(this._items);
            items.Add(newTestResults);
            bool hasServerSystem = false;
            bool foundDifferentDtmVersion = false;
            TestResultsInfo.KnownDTMVersion? expectedDtmVersion = null;
            foreach (TestResultsInfo tri in items)
            {
                hasServerSystem |= tri.IsCategoryEqualTo("Systems") && OSUtility.ContainsAnyV2(tri.OperatingSystemEnum, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindowsServer2003, OperatingSystemsV2.AllWindowsServer2008, OperatingSystemsV2.AllWindowsServer2008R2 });
                if (expectedDtmVersion.HasValue)
                {
                    foundDifferentDtmVersion |= (tri.DTMVersion != expectedDtmVersion.Value);
                }
                else
                {
                    expectedDtmVersion = tri.DTMVersion;
                }
                if (hasServerSystem && foundDifferentDtmVersion)
                {
                    throw new SubmissionBuilderException(ErrorCode.ServerSystemSubmissionNotAllSameDTMVersion, "For System submissions that include test results for a Server-based operating system (Windows Server 2003, Windows Server 2008, or Windows Server 2008 R2), all CPKs must be from the same WLK version");
                }
            }
        }

        /// <summary>
        /// Returns a new collection in which each entry whose subcategory contains "(Business and
        /// Consumer)" becomes two new in-box entries, suffixed " (Business)" and " (Consumer)",
        /// keeping version, OS, category, level and path. Other entries are included as the same
        /// objects. Example: "Laptop (Business and Consumer)" gives "Laptop (Business)" and "Laptop
        /// (Consumer)".
        /// </summary>
        private Collection<TestResultsInfo> SplitSystemTestResults()
        {
            Collection<TestResultsInfo> items = new Collection<TestResultsInfo>();
            foreach (TestResultsInfo t in this._items)
            {
                if (t.Subcategory.IndexOf("(Business and Consumer)", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    String sub = t.Subcategory.Replace("(Business and Consumer)", String.Empty).Trim();
                    items.Add(new TestResultsInfo(t.Version, t.OperatingSystem, t.Category, sub + " (Business)", t.QualificationLevel, true, t.Path));
                    items.Add(new TestResultsInfo(t.Version, t.OperatingSystem, t.Category, sub + " (Consumer)", t.QualificationLevel, true, t.Path));
                }
                else
                {
                    items.Add(t);
                }
            }

            return items;
        }

        private void CheckIfSystemsAddIsPossible(TestResultsInfo testResults)
        {
            // Server Virtualization Validation entries are compared with the last entry only: same
            // subcategory, fewer than 5 already present (a sixth is refused), same Version, same
            // OS string, and a cpk path not already used by any entry in any case.
            if (testResults.IsSubcategoryEqualTo("Server Virtualization Validation"))
            {
                if (this._items.Count > 0)
                {
                    if (testResults.IsSubcategoryEqualTo(this._items[this._items.Count - 1].Subcategory) == false)
                    {
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                    }

                    if (this._items.Count == 5)
                    {
                        throw new SubmissionBuilderException(ErrorCode.Not5SvvpCpks, "More than 5 submission inventory items are not allowed");
                    }

                    if (testResults.Version != this._items[this._items.Count - 1].Version)
                    {
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSvvpCpks, "Each CPK must be from the same DTM controller");
                    }

                    if (testResults.OperatingSystem != this._items[this._items.Count - 1].OperatingSystem)
                    {
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSvvpOS, "All cpks must have the same OS");
                    }

                    foreach (TestResultsInfo t in this._items)
                    {
                        if (String.Equals(t.Path, testResults.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SubmissionBuilderException(ErrorCode.DuplicateSvvpCpk, "Duplicate cpks");
                        }
                    }
                }
            }
            else
            {
                // For other Systems entries, each existing entry must share the candidate's
                // systems subcategory. A mismatch is allowed only between a Vista and a non-Vista
                // entry in one specific Mobile pairing.
                String s = testResults.GetSystemsSubcategory();
                foreach (TestResultsInfo t in this._items)
                {
                    String ss = t.GetSystemsSubcategory();

                    if (s != ss)
                    {
                        if (testResults.IsOperatingSystemVista == t.IsOperatingSystemVista)
                        {
                            throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                        }

                        // When the candidate is Vista, its subcategory goes into xp and the other
                        // entry's into vista; otherwise the reverse. The pair passes only if vista
                        // is "Mobile" and xp is "Mobile", "Ultra Mobile" or "Ultra Portable".
                        // Example: an existing non-Vista "Mobile" entry plus a Vista "Ultra
                        // Portable" candidate passes.
                        String xp, vista;
                        if (testResults.IsOperatingSystemVista)
                        {
                            xp = s;
                            vista = ss;
                        }
                        else
                        {
                            vista = s;
                            xp = ss;
                        }

                        if (vista != "Mobile" || (xp != "Mobile" && xp != "Ultra Mobile" && xp != "Ultra Portable"))
                        {
                            throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Device duplicates are checked only on Initial submissions, and only against entries with
        /// the same category, subcategory, OS and a non-empty cpk path equal to the candidate's.
        /// Mixing in-box with non-inbox for one log throws, and so do two in-box entries, the same
        /// driver path or any shared locale. So one log may carry several drivers only if their
        /// packages and locales differ.
        /// </summary>
        private void CheckIfDeviceAddIsPossible(TestResultsInfo testResults)
        {
            foreach (TestResultsInfo t in this._items)
            {
                if (t.IsCategoryEqualTo(testResults.Category))
                {
                    if (t.IsSubcategoryEqualTo(testResults.Subcategory))
                    {
                        if (String.Equals(t.OperatingSystem, testResults.OperatingSystem, StringComparison.OrdinalIgnoreCase))
                        {
                            if (this._type == SubmissionType.Initial)
                            {
                                if (t.Path.Length > 0 && testResults.Path.Length > 0)
                                {
                                    if (String.Equals(t.Path, testResults.Path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (testResults.IsInbox ^ t.IsInbox)
                                        {
                                            throw new SubmissionBuilderException(ErrorCode.InconsistentDriverType, "This submission already exists.");
                                        }

                                        if (testResults.IsInbox && t.IsInbox)
                                        {
                                            throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                                        }

                                        if (testResults.DriverPath.Length > 0 && t.DriverPath.Length > 0)
                                        {
                                            if (String.Equals(testResults.DriverPath, t.DriverPath, StringComparison.OrdinalIgnoreCase))
                                            {
                                                throw new SubmissionBuilderException(ErrorCode.DuplicateDriver, "This submission already exists.");
                                            }
                                        }

                                        foreach (String locale in testResults.DriverLocales)
                                        {
                                            if (t.DriverLocales.Contains(locale))
                                            {
                                                throw new SubmissionBuilderException(ErrorCode.DuplicateLocales, "This submission already exists.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each entry in order, the cpk path must be non-empty and exist. The file is reopened
        /// as a TestResultsInfo, and a constructor failure becomes CorruptCpkFile with the original
        /// exception inside. It must then match the entry under non-strict SameTestResults. Every
        /// error carries the failing entry's index.
        /// </summary>
        private void VerifyTestLogs()
        {
            TestResultsInfo testResults;
            for (int index = 0; index < this._items.Count; index++)
            {
                testResults = this._items[index];
                if (testResults.Path.Length == 0)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingCpkFilePath, "Cpk file path not provided", index);
                }

                if (!File.Exists(testResults.Path))
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingCpkFile, "Cpk file doesn't exist", index);
                }

                String path = testResults.Path;
                TestResultsInfo ti;
                try
                {
                    ti = new TestResultsInfo(path);
                }
                catch (Exception e)
                {
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, "Corrupt Cpk file", index, e);
                }

                if (testResults.SameTestResults(ti, false) == false)
                {
                    throw new SubmissionBuilderException(ErrorCode.WrongCpkFile, "Wrong Cpk file", index);
                }
                // The entry's Version is replaced by the one read from the file.
                // CreateSubmissionPackage and SaveFile then take the test version from entry 0.
                this._items[index].Version = ti.Version;
            }
        }

        /// <summary>
        /// Two passes. The first requires a driver path on non-inbox Device entries and equal
        /// symbols paths for any two non-inbox entries sharing a driver path. The second opens and
        /// tests packages. On a symbols mismatch the message is "driverPath|symbolsPath" of the
        /// later entry, with that entry's index.
        /// </summary>
        private void VerifyDrivers()
        {
            for (int i = 0; i < this._items.Count; i++)
            {
                if (this._items[i].IsCategoryEqualTo("Device"))
                {
                    if (!this._items[i].IsInbox && this._items[i].DriverPath.Length == 0)
                    {
                        throw new SubmissionBuilderException(ErrorCode.MissingDriverPackagePath, "Missing Driver Package Path", i);
                    }
                }

                for (int j = i + 1; j < this._items.Count; j++)
                {
                    // Both are not in-box and the same driver path, then the symbols should be same.
                    if (!this._items[i].IsInbox && !this._items[j].IsInbox)
                    {
                        if (String.Equals(this._items[i].DriverPath, this._items[j].DriverPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!String.Equals(this._items[i].SymbolsPath, this._items[j].SymbolsPath, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new SubmissionBuilderException(ErrorCode.InconsistentSymbols, this._items[j].DriverPath + "|" + this._items[j].SymbolsPath, j);
                            }
                        }
                    }
                }
            }

            // errors and warnings are filled by TestSignability. The first check after that reads
            // errors, which is only set if a test has run in this pass.
            List<String> errors = null, warnings = null;
            DriverPackageInfo dpi;
            for (int i = 0; i < this._items.Count; i++)
            {
                bool found = false;
                bool differentOS = true;
                dpi = null;

                // An in-box driver needs no driver check.
                if (!this._items[i].IsInbox)
                {
                    // Only the first earlier non-inbox entry with the same driver path counts.
                    // Example: entries A (P, Vista), B (P, Vista), C (P, Win7): A is opened,
                    // tested and kept; B is skipped; C is tested for its own OS and then closed.
                    for (int j = 0; j < i; j++)
                    {
                        if (this._items[j].IsInbox)
                        {
                            continue;
                        }

                        String driverPath = this._items[j].DriverPath;
                        if (String.Equals(driverPath, this._items[i].DriverPath, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            if (String.Equals(this._items[j].OperatingSystem, this._items[i].OperatingSystem, StringComparison.OrdinalIgnoreCase))
                            {
                                differentOS = false;
                            }
                            break;
                        }
                    }

                    if (!found || differentOS)
                    {
                        // The package is created with this entry's OS set, so a package shared
                        // across OSes is tested once for each distinct OS met in this way.
                        dpi = new DriverPackageInfo(this._items[i].DriverPath, this._items[i].OperatingSystemEnum, this._microsoftSubmission);
                        if (dpi != null)
                        {
                            // Removing before adding keeps at most one subscription of this
                            // handler on the package.
                            dpi.SignabilityStatus -= new EventHandler<SubmissionEventArgs>(SignabilityProgress);
                            dpi.SignabilityStatus += new EventHandler<SubmissionEventArgs>(SignabilityProgress);
                            dpi.TestSignability(out errors, out warnings);
                        }

                        // A package that duplicates an earlier path was opened only for the test,
                        // so it is closed. Only the first entry per path keeps its package for
                        // cabbing.
                        if (found)
                        {
                            dpi.Close();
                        }
                        else
                        {
                            // A package left open by an earlier failed run is closed before it is
                            // replaced.
                            if (this._items[i].Package != null)
                            {
                                this._items[i].Package.Close();
                            }
                            this._items[i].Package = dpi;
                        }

                        // Any error closes and detaches the packages on entries 0 through i, then
                        // throws with both lists and the index of the failing entry.
                        if (errors.Count > 0)
                        {
                            // The packages opened so far are closed, so a failed test leaves no
                            // cache behind.
                            for (int j = 0; j <= i; j++)
                            {
                                if (this._items[j].Package != null)
                                {
                                    this._items[j].Package.Close();
                                    this._items[j].Package = null;
                                }
                            }
                            throw new SubmissionBuilderException(ErrorCode.SignabilityFailed, "Signability failed", i, errors, warnings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chooses its rules from entry 0's category: Device rules here, Systems rules in
        /// ValidateSystemsEntries, none for other categories. The integrated flags are reset first,
        /// so a non-Initial Device submission always saves isIntegrated as False.
        /// </summary>
        private void ValidateEntries()
        {
            if (this._items[0].IsCategoryEqualTo("Device"))
            {
                this._clientIntegratedVista = false;
                this._clientIntegratedWin7 = false;
                if (this._type == SubmissionType.Initial)
                {
                    /*
                     * Clean Integrated Checks
                     *
                     * Rule - If a Client x86 Wlk DTM CPK exists in a client signature then there MUST be a corresponding Client AMD64 
                     * WLK DTM CPK present in the same signature. This only applies if the clean inegrated flag is checked / true
                     */

                    ISet<OperatingSystemsV2> oses = new HashSet<OperatingSystemsV2>();

                    // All entries' OS sets are merged so the x86/x64 pairing is judged across the
                    // whole submission, not per entry.
                    foreach (TestResultsInfo tri in this._items)
                    {
                        oses = OSUtility.Union(oses, tri.OperatingSystemEnum);
                    }
                    this._clientIntegratedVista = (OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.WindowsVistaX86 }) && !OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.WindowsVistaX64 }));
                    this._clientIntegratedWin7 = (OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.Windows7X86 }) && !OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.Windows7X64 }));

                    // Server 2008 x86 device results need at least one of the Server 2008 x64,
                    // IA64, R2 x64 or R2 IA64 results somewhere in the submission.
                    if (OSUtility.ContainsV2(oses, new List<OperatingSystemsV2>{
                        OperatingSystemsV2.WindowsServer2008X86}) &&
                        !OSUtility.ContainsAnyV2(oses, new List<OperatingSystemsV2>{
                        OperatingSystemsV2.WindowsServer2008X64, OperatingSystemsV2.WindowsServer2008IA64,
                        OperatingSystemsV2.WindowsServer2008R2X64, OperatingSystemsV2.WindowsServer2008R2IA64}))
                    {
                        throw new SubmissionBuilderException(ErrorCode.ServerR2Device_x64NotPresentError, "Server R2 x64 Not Present Error");
                    }

                    // Clean Inegrated Clients - User should confirm to proceed
                    if (this._clientIntegratedVista)
                    {
                        // Only one integrated warning is raised: Vista takes precedence, and the
                        // Win7 warning appears only when the Vista flag is false. The flags stay
                        // set for SaveFile whether or not a handler is attached.
                        if (this.SubmissionError != null)
                        {
                            SubmissionErrorEventArgs args = new SubmissionErrorEventArgs(ErrorCode.IntegratedErrorVista);
                            this.SubmissionError(this, args);
                            if (args.Cancel)
                            {
                                throw new SubmissionBuilderException(ErrorCode.IntegratedErrorVista, "Integrated Error");
                            }
                        }
                    }
                    else if (this._clientIntegratedWin7)
                    {
                        if (this.SubmissionError != null)
                        {
                            SubmissionErrorEventArgs args = new SubmissionErrorEventArgs(ErrorCode.IntegratedErrorWin7);
                            this.SubmissionError(this, args);
                            if (args.Cancel)
                            {
                                throw new SubmissionBuilderException(ErrorCode.IntegratedErrorWin7, "Integrated Error");
                            }
                        }
                    }
                }
            }
            else if (this._items[0].IsCategoryEqualTo("Systems"))
            {
                ValidateSystemsEntries();
            }
        }

        /// <summary>
        /// A Server Virtualization Validation submission needs exactly 5 entries. Vista entries on
        /// the same OS string should share one qualification level. A Server submission with Server
        /// 2008 x86 results must also include Server 2008 R2 x64.
        /// </summary>
        private void ValidateSystemsEntries()
        {
            if (this._items[0].IsSubcategoryEqualTo("Server Virtualization Validation"))
            {
                if (this._items.Count != 5)
                {
                    throw new SubmissionBuilderException(ErrorCode.Not5SvvpCpks, "Not 5 Svvp Cpks");
                }
            }

            // Keeps the first qualification level seen for each Vista OS string. Each later entry
            // on that OS with a different level raises QualificationLevelsMix again, and any
            // handler may cancel it.
            Hashtable shq = new Hashtable();
            foreach (TestResultsInfo tri in this._items)
            {
                if (tri.IsOperatingSystemVista)
                {
                    if (shq[tri.OperatingSystem] != null)
                    {
                        if ((String)shq[tri.OperatingSystem] != tri.QualificationLevel)
                        {
                            if (this.SubmissionError != null)
                            {
                                SubmissionErrorEventArgs args = new SubmissionErrorEventArgs(ErrorCode.QualificationLevelsMix);
                                this.SubmissionError(this, args);
                                if (args.Cancel)
                                {
                                    throw new SubmissionBuilderException(ErrorCode.QualificationLevelsMix, "Qualification Levels Mix");
                                }
                            }
                        }
                    }
                    else
                    {
                        shq[tri.OperatingSystem] = tri.QualificationLevel;
                    }
                }
            }

            // Server Validation
            if (this._items[0].Subcategory == "Server")
            {
                ISet<OperatingSystemsV2> oses = new HashSet<OperatingSystemsV2>();

                foreach (TestResultsInfo tri in this._items)
                {
                    oses = OSUtility.Union(oses, tri.OperatingSystemEnum);
                }

                if (OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008X86 }))
                {
                    if (!OSUtility.ContainsV2(oses, new List<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008R2X64 }))
                    {
                        throw new SubmissionBuilderException(ErrorCode.ServerR2System_x64NotPresentError, "Server R2 x64 Not Present Error");
                    }
                }
            }
        }

        /// <summary>
        /// Writes the submission XML file.
        /// </summary>
        /// <param name="fileName">input; xml file name.</param>
        /// <param name="testDownLevelSignability">input; Value indicating whether downlevel signability needs to be tested.</param>
        private void SaveFile(String fileName, bool testDownLevelSignability)
        {
            XmlNode pRoot, pNode, node;
            XmlDocument doc = new XmlDocument();
            // The XML declaration is inserted before the root so the saved file starts with it.
            // The version element is written even when there are no entries, in which case it is
            // the only child.
            doc.LoadXml("<wqReady></wqReady>");
            XmlDeclaration xmldcl = doc.CreateXmlDeclaration("1.0", null, null);
            XmlElement docElem = doc.DocumentElement;
            doc.InsertBefore(xmldcl, docElem);

            pRoot = doc.CreateElement("version");
            pRoot.InnerText = this._version.ToString();
            docElem.AppendChild(pRoot);

            if (this._items.Count > 0)
            {
                // If Non of the logs are for InBox Drivers, then set 'isInbox' to false, 
                // because it is valid to have an InBox logs along with other non-inbox logs.
                bool inboxLogsFound = true;

                // Keyed by driver path without regard to case. It is filled only when down-level
                // tests run and is read again by GetOSQualificationLevels to add down-level OS
                // entries.
                Dictionary<String, DriverPackageSignabilityTestResults> downLevelSignabilityResultsDict =
                    new Dictionary<string, DriverPackageSignabilityTestResults>(new CaseInsensitiveEqualityComparer());

                pNode = doc.CreateElement("packageLocation");
                pNode.InnerText = this._cabFilePath;
                docElem.AppendChild(pNode);

                pNode = doc.CreateElement("isHct");
                // Initial submissions always write False; other types write back the value loaded
                // from the file.
                if (SubmissionType.Initial == this._type)
                {
                    pNode.InnerText = bool.FalseString;
                }
                else
                {
                    pNode.InnerText = _isHct.ToString();
                }
                docElem.AppendChild(pNode);

                if (this._type == SubmissionType.Initial)
                {
                    if (this._items[0].Version != null)
                    {
                        this._testVersion = this._items[0].Version;
                    }
                }
                pNode = doc.CreateElement("TestVersion");
                pNode.InnerText = this._testVersion;
                docElem.AppendChild(pNode);

                pNode = doc.CreateElement("isIntegrated");
                // If ANY is Integrated then set the IsIntegrated to true
                pNode.InnerText = (this._clientIntegratedVista || this._clientIntegratedWin7).ToString();
                docElem.AppendChild(pNode);

                pNode = doc.CreateElement("submissionDetails");
                docElem.AppendChild(pNode);
                // Create drivers tag.
                XmlNode drivers = doc.CreateElement("drivers");
                pNode.AppendChild(drivers);
                // Create Logs tag.
                XmlNode logs = doc.CreateElement("logs");
                pNode.AppendChild(logs);

                // Each entry's LogId is the index of the first earlier entry that SameTestResults
                // (strict form) matches, otherwise its own index; ids print as three digits, so 7
                // gives "007". A matched entry reuses that log element and adds no new one.
                for (int i = 0; i < this._items.Count; i++)
                {
                    // For each log, construct the XML tree logicaly unless there is a duplicate.
                    XmlNode logNode = null;

                    //Check for LogId
                    int LogId = i;
                    for (int j = 0; j < i; j++)
                    {
                        if (this._items[j] != null)
                        {
                            if (this._items[i].SameTestResults(this._items[j], true) == true)
                            {
                                logNode = doc.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/wqReady/submissionDetails/logs/log[@id='{0:d3}']", j));
                                LogId = j;
                                break;
                            }
                        }
                    }

                    if (this._items[i].IsInbox == false)
                    {
                        XmlNode driver = null, symbolsDriverLogs = null;
                        int symbolsLogId = i;
                        inboxLogsFound = false;
                        // The first earlier entry with the same driver path decides the layout.
                        // With the same locales, its driver element (looked up by id j) and logs
                        // child are reused. With different locales, a new driver element gets id
                        // j. If no element carries id j, the lookup returns null and a new driver
                        // element is built below.
                        for (int j = 0; j < i; j++)
                        {
                            if (this._items[j].DriverPath != null)
                            {
                                if (String.Equals(this._items[j].DriverPath, this._items[i].DriverPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (this._items[i].SameDriverLocales(this._items[j]))
                                    {
                                        String xpath = String.Format(
                                            CultureInfo.InvariantCulture,
                                            "/wqReady/submissionDetails/drivers/driver[@id='{0:d3}']",
                                            j);
                                        driver = doc.SelectSingleNode(xpath);
                                        symbolsDriverLogs = doc.SelectSingleNode(xpath + "/logs");
                                    }
                                    else
                                    {
                                        symbolsLogId = j;
                                    }
                                    break;
                                }
                            }
                        }

                        if (driver == null)
                        {
                            driver = doc.CreateElement("driver");
                            var idAttr = doc.CreateAttribute("id");
                            idAttr.Value = string.Format(CultureInfo.InvariantCulture, "{0:d3}", symbolsLogId);
                            driver.Attributes.SetNamedItem(idAttr);

                            pNode = doc.CreateElement("path");
                            pNode.InnerText = this._items[i].DriverPath;
                            driver.AppendChild(pNode);

                            DriverPackageSignabilityTestResults results;
                            // Down-level tests run only when requested and only for the entry
                            // holding an open package, which is the first non-inbox entry per
                            // driver path. Windows 2000 is always tested for that package.
                            if (testDownLevelSignability &&
                                this._items[i].Package != null)
                            {
                                if (downLevelSignabilityResultsDict.ContainsKey(this._items[i].DriverPath))
                                {
                                    results = downLevelSignabilityResultsDict[this._items[i].DriverPath];
                                }
                                else
                                {
                                    results = downLevelSignabilityResultsDict[this._items[i].DriverPath] = new DriverPackageSignabilityTestResults();
                                }

                                
                                TestSignabilityIfNecessary(results, this._items[i].Package, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows2000 });

                                ISet<OperatingSystemsV2> osesUsingPackage = new HashSet<OperatingSystemsV2>();
                                ISet<OperatingSystemsV2> osesInSameFunction = new HashSet<OperatingSystemsV2>();

                                // Gathers the OS sets of all entries using this package and of all
                                // entries for the same device function. These decide whether XP
                                // needs an extra test.
                                foreach (TestResultsInfo tri in this._items)
                                {
                                    if (!String.IsNullOrEmpty(tri.DriverPath))
                                    {
                                        if (IsTestResultsUsingSameDriverPackage(tri, this._items[i].DriverPath))
                                        {
                                            osesUsingPackage = OSUtility.Union(osesUsingPackage, tri.OperatingSystemEnum);
                                        }

                                        if (IsTestResultsForSameDeviceFunction(
                                            tri,
                                            this._items[i].DTMVersion,
                                            this._items[i].OperatingSystemEnum,
                                            this._items[i].Subcategory))
                                        {
                                            osesInSameFunction = OSUtility.Union(osesInSameFunction, tri.OperatingSystemEnum);
                                        }
                                    }
                                }

                                // XP x86 is tested only when the package is used for Vista x86 or
                                // Windows 7 x86 and no same-function entry already covers XP x86.
                                // The x64 block below applies the same rule to XP x64.
                                if (OSUtility.ContainsAnyV2(
                                    osesUsingPackage,
                                    new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsVistaX86, OperatingSystemsV2.Windows7X86 })
                                    &&
                                    !OSUtility.ContainsAnyV2(
                                    osesInSameFunction,
                                    new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX86 }))
                                {
                                    TestSignabilityIfNecessary(results, this._items[i].Package, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX86 });
                                }

                                if (OSUtility.ContainsAnyV2(
                                    osesUsingPackage,
                                    new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsVistaX64, OperatingSystemsV2.Windows7X64 })
                                    &&
                                    !OSUtility.ContainsAnyV2(
                                    osesInSameFunction,
                                    new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX64 }))
                                {
                                    TestSignabilityIfNecessary(results, this._items[i].Package, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX64 });
                                }
                            }
                            else
                            {
                                results = new DriverPackageSignabilityTestResults();
                            }


                            // These flags come from OSesPassed. When no down-level test ran,
                            // results is empty and all three are False.
                            pNode = doc.CreateElement("windows2000Signable");
                            pNode.InnerText = OSUtility.ContainsV2(results.OSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows2000 }).ToString();
                            driver.AppendChild(pNode);

                            pNode = doc.CreateElement("windowsXPx86Signable");
                            pNode.InnerText = OSUtility.ContainsV2(results.OSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX86 }).ToString();
                            driver.AppendChild(pNode);

                            pNode = doc.CreateElement("windowsXPx64Signable");
                            pNode.InnerText = OSUtility.ContainsV2(results.OSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX64 }).ToString();
                            driver.AppendChild(pNode);

                            if (this._items[i].SymbolsPath.Length > 0)
                            {
                                pNode = doc.CreateElement("symbols");
                                // The text holds the symbols id and the path attribute holds the
                                // directory; LoadFile reads back only the attribute.
                                pNode.InnerText = string.Format(CultureInfo.InvariantCulture, "{0:d3}", symbolsLogId);
                                XmlAttribute attr = doc.CreateAttribute("path");
                                attr.Value = this._items[i].SymbolsPath;
                                pNode.Attributes.SetNamedItem(attr);
                                driver.AppendChild(pNode);
                            }

                            if (this._items[i].DriverLocales.Count > 0)
                            {
                                pNode = doc.CreateElement("locales");
                                //write locales
                                for (int iLocale = 0; iLocale < this._items[i].DriverLocales.Count; iLocale++)
                                {
                                    node = doc.CreateElement("locale");
                                    node.InnerText = this._items[i].DriverLocales[iLocale];
                                    pNode.AppendChild(node);
                                }
                                driver.AppendChild(pNode);
                            }

                            // write logs to driver tag
                            symbolsDriverLogs = doc.CreateElement("logs");
                            // A new driver starts with an empty logs child; each entry using it
                            // appends its logId below.
                            driver.AppendChild(symbolsDriverLogs);

                            // Append driver tag
                            drivers.AppendChild(driver);
                        }

                        // Add log to driver tag
                        node = doc.CreateElement("logId");
                        // The deduplicated LogId is used, so a driver points at the shared log
                        // element. LoadFile finds drivers for a log by these logId children.
                        node.InnerText = string.Format(CultureInfo.InvariantCulture, "{0:d3}", LogId);
                        symbolsDriverLogs.AppendChild(node);
                    }

                    // A log element is created only for the first of matching entries, and its
                    // path child only when the entry's path is not null.
                    if (logNode == null)
                    {
                        logNode = doc.CreateElement("log");
                        var idAttr = doc.CreateAttribute("id");
                        idAttr.Value = string.Format(CultureInfo.InvariantCulture, "{0:d3}", LogId);
                        logNode.Attributes.SetNamedItem(idAttr);
                        if (this._items[i].Path != null)
                        {
                            node = doc.CreateElement("path");
                            node.InnerText = this._items[i].Path;
                            logNode.AppendChild(node);
                        }

                        node = doc.CreateElement("operatingSystem");
                        node.InnerText = this._items[i].OperatingSystem;
                        logNode.AppendChild(node);

                        node = doc.CreateElement("category");
                        node.InnerText = this._items[i].Category;
                        logNode.AppendChild(node);

                        node = doc.CreateElement("subcategory");
                        node.InnerText = this._items[i].Subcategory;
                        logNode.AppendChild(node);

                        node = doc.CreateElement("qualificationLevel");
                        node.InnerText = this._items[i].QualificationLevel;
                        logNode.AppendChild(node);

                        logs.AppendChild(logNode);
                    }
                }

                // The isInbox and osQualificationLevels elements are computed after the loop but
                // inserted right after isIntegrated, so they come before submissionDetails.
                pRoot = doc.SelectSingleNode("/wqReady/isIntegrated");
                node = doc.CreateElement("isInbox");
                node.InnerText = inboxLogsFound.ToString();
                doc.DocumentElement.InsertAfter(node, pRoot);

                pRoot = doc.CreateElement("osQualificationLevels");
                doc.DocumentElement.InsertAfter(pRoot, node);

                foreach (var keyValue in GetOSQualificationLevels(downLevelSignabilityResultsDict))
                {
                    node = doc.CreateElement("osQualificationLevel");
                    // When entry 0's subcategory is "Supported" or "Server Virtualization
                    // Validation", every OS is written as "Supported" whatever level was computed.
                    if (this._items[0].IsSubcategoryEqualTo("Supported") || this._items[0].IsSubcategoryEqualTo("Server Virtualization Validation"))//this is for MGP S&S
                    {
                        node.InnerText = "Supported";
                    }
                    else
                    {
                        node.InnerText = keyValue.Value.QualLevel;
                    }

                    var nameAttr = doc.CreateAttribute("name");
                    nameAttr.Value = keyValue.Key;
                    node.Attributes.SetNamedItem(nameAttr);

                    var iDownLevelAttr = doc.CreateAttribute("isDownLevel");
                    iDownLevelAttr.Value = keyValue.Value.IsDownLevel.ToString();
                    node.Attributes.SetNamedItem(iDownLevelAttr);

                    pRoot.AppendChild(node);
                }

                // Additional qualifications go under the element named by the entry's OS string,
                // which GetOSQualificationLevels created for every entry's OS. Each entry appends
                // its own additionalQualifications element, so one OS may get several.
                foreach (TestResultsInfo testResults in this._items)
                {
                    if (testResults.AddlQualifications.Count > 0)
                    {
                        pNode = doc.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']", testResults.OperatingSystem));

                        pNode.AppendChild(CreateAdditionalQualificationsNode(doc, testResults, false));

                        // For Systems Server submissions, R2 x64 and R2 IA64 entries also add
                        // their qualifications, without "Power Enabled", under the matching Server
                        // 2008 elements that GetOSQualificationLevels copied from the R2 levels.
                        if (this._items[0].IsCategoryEqualTo("Systems") && this._items[0].IsSubcategoryEqualTo("Server"))
                        {
                            if (OSUtility.ContainsV2(testResults.OperatingSystemEnum, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008R2X64 }))
                            {
                                pNode = doc.SelectSingleNode(String.Format(
                                    CultureInfo.InvariantCulture,
                                    "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']",
                                    WQReadyOperatingSystems.WindowsServer2008x64));
                                pNode.AppendChild(CreateAdditionalQualificationsNode(doc, testResults, true));
                            }

                            if (OSUtility.ContainsV2(testResults.OperatingSystemEnum, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008R2IA64 }))
                            {
                                pNode = doc.SelectSingleNode(String.Format(
                                    CultureInfo.InvariantCulture,
                                    "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']",
                                    WQReadyOperatingSystems.WindowsServer2008ia64));
                                pNode.AppendChild(CreateAdditionalQualificationsNode(doc, testResults, true));
                            }
                        }
                    }
                }
            }

            // The document is saved even when there are no entries.
            doc.Save(fileName);
        }

        /// <summary>
        /// Builds one additionalQualification child per string in order. When ignorePower is set,
        /// "Power Enabled" in any letter case is skipped, so the element can come back empty.
        /// </summary>
        private XmlNode CreateAdditionalQualificationsNode(XmlDocument xmlDoc, TestResultsInfo tr, bool ignorePower)
        {
            XmlNode pNode = xmlDoc.CreateElement("additionalQualifications");
            foreach (String add in tr.AddlQualifications)
            {
                if (ignorePower && string.Equals(add, "Power Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                XmlNode node = xmlDoc.CreateElement("additionalQualification");
                node.InnerText = add;
                pNode.AppendChild(node);
            }
            return pNode;
        }

        /// <summary>
        /// The first entry per OS string sets its level. When a later entry's level differs,
        /// Systems Vista entries keep the lower array index and all others keep the higher one.
        /// Example: stored index 2, new index 1: a Systems Vista entry changes it to 1, a device
        /// entry leaves 2. Down-level results are applied last.
        /// </summary>
        private Dictionary<string, OSQualificationLevel> GetOSQualificationLevels(
            Dictionary<string, DriverPackageSignabilityTestResults> downLevelSignabilityResultsDict)
        {
            var osQuals = new Dictionary<string, OSQualificationLevel>();
            Dictionary<string, int> qualLevelLookupTable = null;

            foreach (TestResultsInfo tr in this._items)
            {
                if (osQuals.ContainsKey(tr.OperatingSystem))
                {
                    var osQual = osQuals[tr.OperatingSystem];
                    if (!String.Equals(tr.QualificationLevel, osQual.QualLevel, StringComparison.Ordinal))
                    {
                        // The index table is built only once, and only when two entries on the
                        // same OS actually disagree.
                        if (qualLevelLookupTable == null)
                        {
                            qualLevelLookupTable = GetQualLevelLookupTable();
                        }

                        int trLevelIndex = qualLevelLookupTable[tr.QualificationLevel];
                        int osLevelIndex = qualLevelLookupTable[osQual.QualLevel];

                        // Higher level of CAT cert is track as a lower quali level
                        if (tr.IsCategoryEqualTo("Systems") && tr.IsOperatingSystemVista)
                        {
                            if (trLevelIndex < osLevelIndex)
                            {
                                osQual.QualLevel = tr.QualificationLevel;
                            }
                        }
                        else
                        {
                            // For devices and for XP-CAT systems, the higher qual level index
                            // is the lower level qualification. If the test result has a lower
                            // qual level than the value in the osQuals dictionary then track
                            // the test result's qual level. In the 'else' portion below:
                            // there is an assumption that osQuals dictionary doesn't have a key
                            // for qualification that doesn't match with the category
                            if (trLevelIndex > osLevelIndex)
                            {
                                osQual.QualLevel = tr.QualificationLevel;
                            }
                        }
                    }
                }
                else
                {
                    osQuals[tr.OperatingSystem] = new OSQualificationLevel(tr.QualificationLevel, false);
                }
            }

            //fix for AM64 OSes. We have 'Windows Server 2008 x64' in designer (not 'Windows Server 2008 R2 x64').
            if (this._items[0].IsCategoryEqualTo("Systems") && this._items[0].IsSubcategoryEqualTo("Server"))
            {
                // The Server 2008 x64 and IA64 keys get copies of the R2 levels, replacing any
                // level computed for them from their own entries.
                if (osQuals.ContainsKey(WQReadyOperatingSystems.WindowsServer2008R2x64))
                {
                    OSQualificationLevel qual = osQuals[WQReadyOperatingSystems.WindowsServer2008R2x64];
                    osQuals[WQReadyOperatingSystems.WindowsServer2008x64] = new OSQualificationLevel(qual.QualLevel, qual.IsDownLevel);
                }
                
                if (osQuals.ContainsKey(WQReadyOperatingSystems.WindowsServer2008R2ia64))
                {
                    OSQualificationLevel qual = osQuals[WQReadyOperatingSystems.WindowsServer2008R2ia64];
                    osQuals[WQReadyOperatingSystems.WindowsServer2008ia64] = new OSQualificationLevel(qual.QualLevel, qual.IsDownLevel);
                }
            }

            // Passed OSes are merged across all packages, so one passing package is enough to list
            // an OS.
            ISet<OperatingSystemsV2> allOSesPassed = new HashSet<OperatingSystemsV2>();
            foreach (DriverPackageSignabilityTestResults results in downLevelSignabilityResultsDict.Values)
            {
                allOSesPassed = OSUtility.Union(allOSesPassed, results.OSesPassed);
            }

            if (OSUtility.ContainsV2(allOSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.Windows2000 }))
            {
                // A passed down-level OS is listed at Constants.QualificationLevels[0] with
                // IsDownLevel true, replacing any log-derived entry under the same name.
                osQuals[WQReadyOperatingSystems.Windows2000] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            if (OSUtility.ContainsV2(allOSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX86 }))
            {
                osQuals[WQReadyOperatingSystems.WindowsXPx86] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            if (OSUtility.ContainsV2(allOSesPassed, new HashSet<OperatingSystemsV2> { OperatingSystemsV2.WindowsXPX64 }))
            {
                osQuals[WQReadyOperatingSystems.WindowsXPx64] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            return osQuals;
        }

        /// <summary>
        /// Skips the test when OSesRun already contains the OS set. Otherwise it tests, adds the
        /// set to OSesPassed only on success, and always adds it to OSesRun. Example: two entries
        /// sharing a package both needing XP x86 run one test.
        /// </summary>
        private void TestSignabilityIfNecessary(
            DriverPackageSignabilityTestResults signabilityTestResults,
            DriverPackageInfo driverPackage,
            ISet<OperatingSystemsV2> osOverride)
        {
            if (!OSUtility.ContainsV2(signabilityTestResults.OSesRun, osOverride))
            {
                if (TestSignability(driverPackage, osOverride))
                {
                    signabilityTestResults.OSesPassed = OSUtility.Union(signabilityTestResults.OSesPassed, osOverride);
                }
                signabilityTestResults.OSesRun = OSUtility.Union(signabilityTestResults.OSesRun, osOverride);
            }
        }

        /// <summary>
        /// Tests signability of passed driver package for passed OS override
        /// </summary>
        /// <param name="driverPackage">Driver package</param>
        /// <param name="osOverride">Operating systems to manually check signability</param>
        /// <returns>true if driver package is signable with passed OS override; false if passed driver package failed to pass signability tests for passed OS override. </returns>
        private bool TestSignability(DriverPackageInfo driverPackage, ISet<OperatingSystemsV2> osOverride)
        {
            // Removing then adding keeps a single progress subscription when one package is tested
            // for several OS sets.
            driverPackage.SignabilityStatus -= new EventHandler<SubmissionEventArgs>(SignabilityProgress);
            driverPackage.SignabilityStatus += new EventHandler<SubmissionEventArgs>(SignabilityProgress);
            // The override replaces the package's OS set, and this method does not restore the
            // previous one.
            driverPackage.OperatingSystems = osOverride;
            List<String> errors, warnings;
            // Errors and warnings are discarded; only the pass or fail result reaches
            // TestSignabilityIfNecessary.
            return driverPackage.TestSignability(out errors, out warnings);
        }
    }
}
