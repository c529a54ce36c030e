/*
 * Holds the metadata of one set of hardware test results: the DTM version, the OS, the category,
 * the subcategory, the qualification level, the inbox flag and a path. It is built in one of two
 * ways: from explicit values, which are checked one by one, or from a .cpk cabinet. For a cabinet,
 * SubmissionInfo.xml is extracted to a temporary folder, read by XPath, and its values are
 * normalized into canonical strings; the folder is deleted on every exit. Both ways classify the
 * version through SetVersion. Afterwards, callers may set DriverPath, SymbolsPath and locales on
 * results that are not inbox, and compare instances with SameTestResults and SameDriverLocales.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
using Microsoft.UniversalStore.HardwareWorkflow.InfReader;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Provides the access to the hardware test results.
    /// </summary>
    public class TestResultsInfo
    {
        #region public enums

        /// <summary>
        /// Specifies the versions of the Windows Driver Kit that Test Results or DriverInfo generation is supported.
        /// </summary>
        public enum KnownDTMVersion
        {
            /// <summary>
            /// Specifies an unknown version.
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Specifies versions below minInc(1.6.8318.0).
            /// </summary>
            VersionUnsupported,

            /// <summary>
            /// Specifies versions above or equal minInc(1.6.8318.0) and below max(1.7.0.0).
            /// </summary> 
            Version16
        }
        #endregion

        #region private fields

        private static Version v16minInc = new Version(1, 6, 8318, 0);                    //inclusive
        private static Version v16max = new Version(1, 7, 0, 0);                          //exclusive

        private string _operatingSystem;
        /// <summary>
        /// Filled together with _operatingSystem by OSUtility.ConvertUserFriendlyEx from one OS
        /// string. Every IsOperatingSystem* property and the legacy-OS qualification branch test
        /// this set.
        /// </summary>
        private ISet<OperatingSystemsV2> _osEnum;
        private string _category;
        private string _subcategory;
        private string _qualificationLevel;
        private bool _isInbox;
        private string _path;
        private string _version;
        /// <summary>
        /// Only the cpk constructor fills this collection. SameTestResults replaces it with a new
        /// collection when the comparison passes.
        /// </summary>
        private Collection<string> _addlQualifications = new Collection<string>();
        /// <summary>
        /// Stays empty unless set through DriverPath, which refuses inbox results.
        /// </summary>
        private string _driverPath = string.Empty;
        private StringCollection _driverLocales = new StringCollection();
        private string _symbolsPath = string.Empty;
        /// <summary>
        /// Unknown only until SetVersion runs. Both constructors call it, so a constructed instance
        /// holds Version16 or VersionUnsupported.
        /// </summary>
        private KnownDTMVersion _dtmVersion = KnownDTMVersion.Unknown;
        /// <summary>
        /// Neither constructor sets this field; it is linked only through the internal Package
        /// property.
        /// </summary>
        private DriverPackageInfo _package;
        #endregion

        #region public constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultsInfo" /> class.
        /// </summary>
        /// <remarks>
        /// <b>Exceptions </b>
        /// <para>
        /// <list type="table">
        /// <listheader>
        /// <term>Condition</term>
        /// <description>Exception Type</description>
        /// </listheader>
        /// <item>
        /// <term>version == null or version.Length == 0</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>operatingSystemx == null</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>operatingSystem.Length == 0</term> 
        /// <description>ArguementException</description>
        /// </item>
        /// <item>
        /// <term>category == null</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>category.Length == 0</term> 
        /// <description>ArguementException</description>
        /// </item>
        /// <item>
        /// <term>subcategory == null</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>subcategory.Length == 0</term> 
        /// <description>ArguementException</description>
        /// </item>
        /// <item>
        /// <term>qualificationLevel == null</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>qualificationLevel.Length == 0</term> 
        /// <description>ArguementException</description>
        /// </item>
        /// </list>
        /// </para>
        /// </remarks>
        /// <param name="version">
        /// Specifies DTM (Driver Test Manager) version under which TestResults are generated.
        /// </param>
        /// <param name="operatingSystem">
        /// Specifies Operating System for which TestResults are generated.
        /// </param>
        /// <param name="category">
        /// Specifies Category for the TestResults.
        /// </param>
        /// <param name="subcategory">
        /// Specifies SubCategory for the TestResults.
        /// </param>
        /// <param name="qualificationLevel">
        /// Specifies QualificationLevel for the TestResults.
        /// </param>
        public TestResultsInfo(
            string version,
            string operatingSystem,
            string category,
            string subcategory,
            string qualificationLevel,
            bool isInbox,
            string path)
        {            
            // The version is checked and classified before any other argument, so a bad version
            // string fails with a SubmissionBuilderException before the OS, category or
            // qualification checks run.
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException("version", "version cannot be null or empty.");
            }

            // Set version, confirm it's supported
            SetVersion(version, path, false);
            
            if (operatingSystem == null)
            {
                throw new ArgumentNullException("operatingSystem", "operatingSystem cannot be null.");
            }

            if (operatingSystem.Length == 0)
            {
                throw new ArgumentException("operatingSystem cannot be empty.", "operatingSystem");
            }

            // Any exception from the conversion reaches the caller unchanged here. The cpk
            // constructor, by contrast, rewraps ArgumentOutOfRangeException as CorruptCpkFile.
            OSUtility.ConvertUserFriendlyEx(operatingSystem, out _osEnum, out _operatingSystem);

            if (category == null)
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            if (category.Length == 0)
            {
                throw new ArgumentException("category cannot be empty.", "category");
            }

            _category = category;

            if (subcategory == null)
            {
                throw new ArgumentNullException("subcategory", "subcategory cannot be null.");
            }

            if (subcategory.Length == 0)
            {
                throw new ArgumentException("subcategory cannot be empty.", "subcategory");
            }

            _subcategory = subcategory;

            if (qualificationLevel == null)
            {
                throw new ArgumentNullException("qualificationLevel", "qualificationLevel cannot be null.");
            }

            if (qualificationLevel.Length == 0)
            {
                throw new ArgumentException("qualificationLevel cannot be empty.", "qualificationLevel");
            }

            _qualificationLevel = qualificationLevel;
            // The inbox flag is taken as given; it decides whether DriverPath and SymbolsPath may
            // be set later.
            _isInbox = isInbox;

            // Trailing separators are stripped, so "C:\res\" becomes "C:\res". A null path becomes
            // empty, and SameTestResults skips the path comparison for an empty path.
            if (path != null)
            {
                _path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
            else
            {
                _path = string.Empty;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultsInfo" /> class 
        /// with the specified cpk file path.
        /// </summary>
        /// <remarks>
        /// <b>Exceptions </b>
        /// <para>
        /// <list type="table">
        /// <listheader>
        /// <term>Condition</term>
        /// <description>Exception Type</description>
        /// </listheader>
        /// <item>
        /// <term>filePath == null</term> 
        /// <description>ArguementNullException</description>
        /// </item>
        /// <item>
        /// <term>filePath.Length == 0</term> 
        /// <description>ArguementException</description>
        /// </item>
        /// <item>
        /// <term>if specified cpk path doesn't exist</term> 
        /// <description>FileNotFoundException</description>
        /// </item>
        /// <item>
        /// <term>if SubmissionInfo.xml doesn't exist in the cpk file.</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.CorruptCpkFile.</description>
        /// </item>
        /// <item>
        /// <term>if cpk file contains unsupported DTMVersion</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.OldDtmBuild.</description>
        /// </item>
        /// <item>
        /// <term>if cpk file contains unknown OS</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.CorruptCpkFile.</description>
        /// </item>
        /// <item>
        /// <term>if the category value in the cpk file is missing or invalid</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.MissingFields.</description>
        /// </item>
        /// <item>
        /// <term>if the Qualification value in the cpk file is missing or invalid</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.MissingFields.</description>
        /// </item>
        /// <item>
        /// <term>if the cpk file contains an invalid format</term> 
        /// <description>SubmissionBuilderException where ErrorCode = ErrorCode.CorruptCpkFile.</description>
        /// </item>
        /// </list>
        /// </para>
        /// </remarks>
        /// <param name="filePath">
        /// Specifies the cpk file path to be read.
        /// </param>
        public TestResultsInfo(string filePath)
        {
            // Defaults to inbox. Only Device results override it later from SubmissionType, so
            // Systems and Failover Cluster results stay inbox.
            _isInbox = true;

            if (filePath == null)
            {
                throw new ArgumentNullException("filePath", "filePath cannot be null.");
            }

            if (filePath.Length == 0)
            {
                throw new ArgumentException("filePath cannot be empty.", "filePath");
            }

            // The finally block deletes this folder whether parsing succeeds or throws.
            string tempSubmissionFolder = Utility.CreateTempPath();

            try
            {                
                // Discover information about Driver Package from CPK.

                CabinetInfo cab = new CabinetInfo(filePath);

                // Existence is checked before validity, so a missing file raises
                // FileNotFoundException rather than CorruptCpkFile.
                if (!cab.Exists)
                {
                    throw new FileNotFoundException(filePath + " doesn't exist.");
                }

                if (!cab.IsValid())
                {
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, filePath + " is not a valid .cpk file.");
                }

                // Success is judged by the extracted file being present, not by the call itself;
                // if the entry is absent, the cabinet is reported as CorruptCpkFile.
                cab.ExtractFile("SubmissionInfo.xml", tempSubmissionFolder + "SubmissionInfo.xml");
                if (!File.Exists(tempSubmissionFolder + "SubmissionInfo.xml"))
                {
                    // SubmissionInfo.xml doesn't exist in the cpk file.
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, filePath + " file doesn't have SubmissionInfo.xml.");
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, the loader does not fetch external DTDs or entities that the
                // document references. Load errors at the next line lie outside the inner try, so
                // they are not rewrapped.
                doc.XmlResolver = null;
                doc.Load(tempSubmissionFolder + "SubmissionInfo.xml");

                XmlNode node = null;
                // Only XPathException is caught and rewrapped. The SubmissionBuilderExceptions
                // thrown inside pass through with their own error codes.
                try
                {
                    node = doc.SelectSingleNode("Submission/DTMResults/DTMVersion");

                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "DTM Version node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    if (node.InnerText.Length == 0)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "DTM Version is empty in " + filePath + "'s SubmissionInfo.xml");
                    }

                    // Passing true makes versions below 1.6.8318.0 fail here with OldDtmBuild; the
                    // explicit-values constructor accepts them as VersionUnsupported.
                    SetVersion(node.InnerText, filePath, true);

                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/OS");
                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "OS node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    if (node.InnerText.Length == 0)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "OS is empty in " + filePath + "'s SubmissionInfo.xml");
                    }

                    // Only an ArgumentOutOfRangeException from the conversion is mapped to
                    // CorruptCpkFile; any other exception propagates as thrown.
                    try
                    {
                        OSUtility.ConvertUserFriendlyEx(node.InnerText, out _osEnum, out _operatingSystem);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        // Indicated OSEnum isn't known.
                        throw new SubmissionBuilderException(
                            ErrorCode.CorruptCpkFile, "Something wrong with the OS " + filePath + "'s SubmissionInfo.xml", ex);
                    }

                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/Category");
                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "Category node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    // "Device Logo" maps to "Device" and "Systems Logo" to "Systems", and
                    // "Failover Cluster Solution" keeps its name, each compared
                    // case-insensitively. Any other text, including empty, falls to the else
                    // branch, so no separate empty check is needed.
                    if (string.Equals(node.InnerText, "Device Logo", StringComparison.OrdinalIgnoreCase))
                    {
                        _category = "Device";
                    }
                    else if (string.Equals(node.InnerText, "Systems Logo", StringComparison.OrdinalIgnoreCase))
                    {
                        _category = "Systems";
                    }
                    else if (string.Equals(node.InnerText, "Failover Cluster Solution", StringComparison.OrdinalIgnoreCase))
                    {
                        _category = "Failover Cluster Solution";
                    }
                    else
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "Category not correct in " + filePath + "'s SubmissionInfo.xml");
                    }

                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/SubCategory");
                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "SubCategory node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    if (node.InnerText.Length == 0)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "SubCategory is empty in " + filePath + "'s SubmissionInfo.xml");
                    }

                    _subcategory = node.InnerText;

                    // A Systems result whose subcategory is "Standard" in any casing is renamed
                    // "Server". Later comparisons therefore see "Server".
                    if (_category == "Systems" && string.Equals(_subcategory, "Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        _subcategory = "Server";
                    }

                    // Fail submission package if it's a Systems submission with Server 2003 OS
                    if (IsCategoryEqualTo("Systems") && IsOperatingSystemServer2003)
                    {
                        // The OS set and the category are already parsed at this point, so this
                        // rejection fires before any qualification parsing.
                        throw new SubmissionBuilderException(
                            ErrorCode.Server2003SystemSubmissionsNoLongerAccepted, "System submissions for Windows Server 2003 are no longer accepted");
                    }

                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/Qualification");
                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "Qualification node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    if (node.InnerText.Length == 0)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "Qualification is empty in " + filePath + "'s SubmissionInfo.xml");
                    }

                    // Resolution order: the subcategories "Supported" and "Server Virtualization
                    // Validation" force "Supported"; then the exact, case-sensitive text
                    // "Unclassified Signature" maps to entry 0; then on legacy OS families,
                    // entries 2 and 3 or "Unknown" map to entry 1; otherwise "Unknown" is
                    // rejected. Anything still unresolved goes through the lookup loop below.
                    bool qualificationFound = false;
                    _qualificationLevel = node.InnerText;

                    if (IsSubcategoryEqualTo("Supported") || IsSubcategoryEqualTo("Server Virtualization Validation"))
                    {
                        _qualificationLevel = "Supported";
                        qualificationFound = true;
                    }
                    else if (_qualificationLevel == "Unclassified Signature")          //For driver submissions, IHV/OEM will still see "Supported/Designed for Windows" option on their dashboard so simulate that behavior
                    {
                        _qualificationLevel = Constants.QualificationLevels[0];
                        qualificationFound = true;
                    }
                    else if (OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsXP, OperatingSystemsV2.AllWindowsServer2003, OperatingSystemsV2.AllWindowsServer2008 }))
                    {
                        // On a legacy OS, text that matches none of these three values leaves
                        // qualificationFound false, so the loop below still gets a chance to match
                        // it.
                        if ((string.Equals(_qualificationLevel, Constants.QualificationLevels[2], StringComparison.OrdinalIgnoreCase)
                            || string.Equals(_qualificationLevel, Constants.QualificationLevels[3], StringComparison.OrdinalIgnoreCase))
                            || string.Equals(_qualificationLevel, "Unknown", StringComparison.OrdinalIgnoreCase))
                        {
                            _qualificationLevel = Constants.QualificationLevels[1];
                            qualificationFound = true;
                        }
                    }
                    else
                    {
                        if (string.Equals(_qualificationLevel, "Unknown", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SubmissionBuilderException(
                                ErrorCode.MissingFields, "Qualification not correct in " + filePath + "'s SubmissionInfo.xml");
                        }
                    }

                    if (!qualificationFound)
                    {
                        // The raw node text is matched case-insensitively, and the stored value is
                        // the canonical entry. For example, any casing of entry 1 is stored in the
                        // exact spelling of entry 1.
                        for (int i = 0; i < Constants.QualificationLevels.Length; i++)
                        {
                            if (string.Equals(node.InnerText, Constants.QualificationLevels[i], StringComparison.OrdinalIgnoreCase))
                            {
                                _qualificationLevel = Constants.QualificationLevels[i];
                                qualificationFound = true;
                                break;
                            }
                        }
                    }

                    // Text that matched no branch and no QualificationLevels entry ends here as
                    // MissingFields.
                    if (!qualificationFound)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "Qualification not correct in " + filePath + "'s SubmissionInfo.xml");
                    }

                    // The SubmissionType node is required for every category, but only Device
                    // results read its value.
                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/SubmissionType");
                    if (node == null)
                    {
                        throw new SubmissionBuilderException(
                            ErrorCode.MissingFields, "SubmissionType node missing from " + filePath + "'s SubmissionInfo.xml");
                    }

                    // _isInbox isn't set for System category submissions                  
                    if (this._category == "Device")
                    {
                        // "Driver" in any casing marks the result as not inbox; any other text
                        // keeps it inbox.
                        _isInbox = !string.Equals(node.InnerText, "Driver", StringComparison.OrdinalIgnoreCase);
                    }

                    // Holds the full cpk file path, untrimmed. GenerateCab copies from this path,
                    // so it must name a file.
                    _path = filePath;

                    // Case-insensitive keys remove duplicates. If "HPC" and "hpc" both appear, one
                    // key remains, and it holds the later spelling as its value, because the
                    // indexer overwrites the value.
                    Dictionary<string, string> tmpDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    node = doc.SelectSingleNode("Submission/DTMResults/ProductTested/SubmissionDeviceData/DeviceData[@Name='HA Addtional Qualification']");

                    // The High Availability entry is added only when this node's text is "Pass" in
                    // any casing.
                    if (node != null && string.Equals(node.InnerText, "Pass", StringComparison.OrdinalIgnoreCase))
                    {
                        tmpDictionary["High Availability"] = "High Availability";
                    } 

                    // Each DeviceData element named WhqlAdditionalQualification or
                    // AdditionalQualification contributes its own text as a qualification.
                    XmlNodeList _nodelist = doc.SelectNodes("Submission/DTMResults/ProductTested/SubmissionDeviceData/DeviceData[(@Name='WhqlAdditionalQualification') or (@Name='AdditionalQualification')]");
                    foreach (XmlNode tnode in _nodelist)
                    {
                        tmpDictionary[tnode.InnerText] = tnode.InnerText;
                    }

                    // Systems results on Server 2008 x64 or IA64 always gain "Hyper-V Support",
                    // whatever the XML lists.
                    if (string.Equals(_category, "Systems", StringComparison.OrdinalIgnoreCase)
                        && OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.WindowsServer2008X64, OperatingSystemsV2.WindowsServer2008IA64 }))
                    {
                        tmpDictionary["Hyper-V Support"] = "Hyper-V Support";
                    }


                    // The values are appended to the collection that the field initializer
                    // created, which is still empty because this constructor runs once.
                    foreach (KeyValuePair<string, string> kvp in tmpDictionary)
                    {
                        _addlQualifications.Add(kvp.Value);
                    }

                }
                catch (System.Xml.XPath.XPathException ex)
                {
                    // Wraps only XPath evaluation errors, keeping the original as the inner
                    // exception.
                    throw new SubmissionBuilderException(
                        ErrorCode.CorruptCpkFile, "Something wrong with reading " + filePath + "'s SubmissionInfo.xml", ex);
                }
            }
            finally
            {
                // DeleteTempDirectory swallows its own errors, so a failed cleanup never hides the
                // exception that triggered this finally.
                Utility.DeleteTempDirectory(tempSubmissionFolder);
            }
        }

        #endregion

        #region public properties

        /// <summary>
        /// Gets or sets the version string under which the TestResults are generated.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }

            // Assigning this property changes only the string. DTMVersion keeps the classification
            // that SetVersion made at construction.
            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// Gets the DTM version type of this TestResultsInfo.
        /// </summary>
        public KnownDTMVersion DTMVersion
        { 
            get
            {
                return _dtmVersion;
            }            
        }

        /// <summary>
        /// Gets the Operating System for which the TestResults is generated.
        /// </summary>
        public string OperatingSystem
        {
            get
            {
                return _operatingSystem;
            }
        }

        /// <summary>
        /// Gets the Operating System(s) for which the testresults is generated.
        /// </summary>
        public ISet<OperatingSystemsV2> OperatingSystemEnum
        {
            // Returns the stored set itself, so changes made through this reference alter what the
            // IsOperatingSystem* properties report.
            get
            {
                return _osEnum;
            }
        }

        /// <summary>
        /// Gets the Category for which the TestsRequest Results are generated.
        /// </summary>
        public string Category
        {
            get
            {
                return _category;
            }
        }

        /// <summary>
        /// Gets the SubCategory for which the TestsRequest Results are generated.
        /// </summary>
        public string Subcategory
        {
            get
            {
                return _subcategory;
            }
        }

        /// <summary>
        /// Gets the QualificationLevel for which the TestsRequest Results are generated.
        /// </summary>
        public string QualificationLevel
        {
            get
            {
                return _qualificationLevel;
            }
        }

        /// <summary>
        /// Gets the AddlQualifications for which the TestsRequest Results are generated.
        /// </summary>
        public Collection<string> AddlQualifications
        {
            // Returns the current collection instance. After SameTestResults passes, the field
            // points to a new collection, and references taken earlier no longer follow it.
            get
            {
                return _addlQualifications;
            }
        }

        /// <summary>
        /// Gets the directory path to the quaificication.
        /// </summary>
        public string Path
        {
            // For a cpk-built instance this is the cpk file path; for the explicit-values
            // constructor it is the given path, trimmed of trailing separators, or empty.
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Gets the status for if the driver is inbox,
        /// that is not uploaded.
        /// </summary>
        public bool IsInbox
        {
            get
            {
                return _isInbox;
            }
        }
        
        /// <summary>
        /// Gets or sets the DriverPath that appears on the catalog.
        /// </summary>
        public string DriverPath
        {
            get
            {
                return _driverPath;
            }

            set
            {
                // Null is checked before the inbox rule, so a null value on an inbox result
                // reports null; SymbolsPath checks in the opposite order.
                if (value == null)
                {
                    throw new ArgumentNullException("value", "driverPath cannot be null.");
                }

                if (_isInbox)
                {
                    // Driver Path is not needed for packages where all qualifications are inbox
                    throw new ArgumentNullException("value", "driverPath cannot be set for inbox drivers.");
                }

                // Whitespace is trimmed first, then trailing separators: " C:\drv\ " becomes
                // "C:\drv".
                _driverPath = value.Trim();
                _driverPath = _driverPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Gets the locale collection.
        /// </summary>        
        public StringCollection DriverLocales
        {
            get
            {
                // Returns the live collection; callers fill it, and SameDriverLocales compares it
                // against another instance's.
                return _driverLocales;
            }
        }

        /// <summary>
        /// Gets or sets the SymbolsPath for symbols submissions.
        /// </summary>
        public string SymbolsPath
        {
            get
            {
                return _symbolsPath;
            }

            set
            {
                // The inbox rule is checked before null, so an inbox result rejects even a valid
                // path.
                if (_isInbox)
                {
                    // Symbols Path is not needed for packages where all qualifications are inbox
                    throw new ArgumentNullException("value", "symbolsPath cannot be set for inbox drivers.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value", "symbolsPath cannot be null.");
                }

                // Normalized like DriverPath: " D:\sym\ " becomes "D:\sym".
                _symbolsPath = value.Trim();
                _symbolsPath = _symbolsPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
        }

        #endregion

        #region internal properties

        internal DriverPackageInfo Package
        {
            get { return _package; }
            set { _package = value; }
        }

        /// <summary>
        /// Each of these properties tests _osEnum against one OS value through OSUtility. This one
        /// calls ContainsV2, while the rest call ContainsAnyV2 with a family value.
        /// </summary>
        internal bool IsOperatingSystemWindows2000
        {
            get
            {
                return OSUtility.ContainsV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.Windows2000 });
            }
        }

        internal bool IsOperatingSystemXP
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsXP });
            }
        }

        internal bool IsOperatingSystemServer2003
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsServer2003 });
            }
        }

        internal bool IsOperatingSystemVista
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsVista });
            }
        }

        internal bool IsOperatingSystemServer2008
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsServer2008 });
            }
        }

        internal bool IsOperatingSystemWindows7Client
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindows7 });
            }
        }

        internal bool IsOperatingSystemServer2008R2
        {
            get
            {
                return OSUtility.ContainsAnyV2(_osEnum, new List<OperatingSystemsV2> { OperatingSystemsV2.AllWindowsServer2008R2 });
            }
        }

        #endregion

        #region internal methods

        internal string GetSystemsSubcategory()
        {
            // Each marker is removed independently; "(Business)" is not a substring of "(Business
            // and Consumer)". For example, "Desktop (Business and Consumer)" becomes "Desktop"
            // after Trim, which removes only outer whitespace.
            string systemsSubcategory = _subcategory.Replace("(Business)", string.Empty);
            systemsSubcategory = systemsSubcategory.Replace("(Consumer)", string.Empty);
            systemsSubcategory = systemsSubcategory.Replace("(Business and Consumer)", string.Empty);
            return systemsSubcategory.Trim();
        }

        /// <summary>
        /// The index is padded to three digits: 7 gives log007.cab, and 1234 gives log1234.cab. The
        /// target path is concatenated directly, so it must end with a separator, and an existing
        /// file is overwritten.
        /// </summary>
        internal void GenerateCab(int index, string path) 
        {
            // Create the logXXX.cab
            string logCab = string.Format(CultureInfo.InvariantCulture, "log{0:d3}.cab", index);
            File.Copy(_path, path + logCab, true);
        }

        internal bool SameTestResults(TestResultsInfo testResults, bool checkPath)
        {
            // Category, subcategory and the OS string are compared case-insensitively, and the
            // inbox flag exactly. Version, qualification level and locales are not compared.
            bool pass = IsCategoryEqualTo(testResults.Category) && 
                        IsSubcategoryEqualTo(testResults.Subcategory) &&
                        string.Equals(OperatingSystem, testResults.OperatingSystem, StringComparison.OrdinalIgnoreCase) && 
                        IsInbox == testResults.IsInbox;
                                                
            if (checkPath)
            {
                // Paths take part only when both are non-empty, so an instance with an empty path
                // matches any path.
                if (Path.Length > 0 && testResults.Path.Length > 0)
                {
                    pass = pass && string.Equals(Path, testResults.Path, StringComparison.OrdinalIgnoreCase);
                }                
            }

            //Copy additionalQualification info over just in case of SVVP test results where Hardware Availability option may or may not be selected
            if (pass)
            {
                // When the results match, this instance takes a copy of the other's additional
                // qualifications and discards its own. For example, if this one lists "High
                // Availability" and the other lists nothing, this one ends up with an empty list.
                _addlQualifications = new Collection<string>(testResults.AddlQualifications);
            }

            return pass;
        }

        internal bool IsCategoryEqualTo(string category)
        {
            return string.Equals(Category, category, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsSubcategoryEqualTo(string subcategory)
        {
            return string.Equals(Subcategory, subcategory, StringComparison.OrdinalIgnoreCase);
        }

        internal bool SameDriverLocales(TestResultsInfo testResults)
        {
            // Equal counts are required first; then every locale of the other instance must appear
            // here, compared case-sensitively. With duplicates the check is one-sided: this
            // {"en","fr"} against other {"en","en"} returns true, but the reverse returns false.
            if (DriverLocales.Count != testResults.DriverLocales.Count)
            {
                return false;
            }

            for (int i = 0; i < testResults.DriverLocales.Count; i++)
            {
                if (!DriverLocales.Contains(testResults.DriverLocales[i]))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region private methods
        private void SetVersion(string version, string path, bool throwErrorOnOldKitVersion)
        {
            Version genericversion;
            try
            {
                // Any parse failure, whether a bad format, a negative component or an overflowing
                // part, is reported as CorruptCpkFile, with a message naming SubmissionInfo.xml,
                // from either constructor.
                genericversion = new Version(version);
            }
            catch (Exception ex)
            {
                throw new SubmissionBuilderException(
                    ErrorCode.CorruptCpkFile, "DTM Version is corrupt in " + path + "'s SubmissionInfo.xml", ex);
            }

            // A version without a revision, such as "1.6.8318", compares below the bound, because
            // an undefined revision counts as -1. It is therefore classified as below 1.6.8318.0.
            if(genericversion >= TestResultsInfo.v16minInc && genericversion < TestResultsInfo.v16max)
            {
                _dtmVersion = KnownDTMVersion.Version16;
            }
            else
            {
                if (genericversion >= TestResultsInfo.v16max || (genericversion < TestResultsInfo.v16minInc && throwErrorOnOldKitVersion))
                {
                    throw new SubmissionBuilderException(ErrorCode.OldDtmBuild, "DTM Version is invalid");
                }
                _dtmVersion = KnownDTMVersion.VersionUnsupported;
            }                       

            // Stored only after every check passes, so a throw leaves the previous version string
            // in place.
            _version = version;
        }
        #endregion
    }
}
