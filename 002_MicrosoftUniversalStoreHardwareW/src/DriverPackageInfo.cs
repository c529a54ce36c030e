/*
 * Builds an XML description of a driver package folder and uses it to run signability tests,
 * produce catalog files and pack the folder into a cabinet. Preparation is lazy and staged. The
 * first call that needs it copies every file into a cache directory under a numbered id,
 * extracting valid .cab files into nested folders. It then parses the top-level INF files into the
 * XML and processes them against the target operating-system set. A private status field records
 * how far preparation has got, so a stage runs only when the status shows it has not yet run.
 * Setting OperatingSystems after processing reloads the XML saved after parsing, so processing
 * runs again; Dispose deletes the cache directory, if any.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Util;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Implements IDisposable with a finalizer because it owns a cache directory on disk;
    /// _driverPackageXml is the shared state that every stage reads and extends.
    /// </summary>
    public class DriverPackageInfo : IDisposable
    {
        /// <summary>
        /// Name of the file under the cache path where the XML is saved after INF parsing; the
        /// OperatingSystems setter reloads it to roll processing back.
        /// </summary>
        private const string DriverInfsParsedFileName = "DriverInfsParsed.xml";
        private const string NoOperatingSystemErrorMessage = "The driver package must support at least one operating system.";

        /// <summary>
        /// Passed to the per-INF signature-attribute test; the shorter constructors set this and
        /// _isGraphicsDriver to true.
        /// </summary>
        private readonly bool _isAudioDriver;

        private readonly bool _isGraphicsDriver;

        /// <summary>
        /// Preparation stage; it moves forward through the enum order, except when the
        /// OperatingSystems setter steps it back from DriverInfsProcessed to DriverInfsParsed, and
        /// when Dispose sets Disposed.
        /// </summary>
        private DriverPackageStatus _status;

        /// <summary>
        /// Full path of the package folder, always ending with a directory separator; CreateCache
        /// and ParseDriverInfs cut and append to it on that assumption.
        /// </summary>
        private string _driverPackagePath;

        /// <summary>
        /// Expanded set: each group value is replaced by the list OSUtility.GetOperatingSystemList
        /// returns for it, so tests and catalogs see individual systems.
        /// </summary>
        private ISet<OperatingSystemsV2> _operatingSystems;

        /// <summary>
        /// Starts as the workingDirectory argument, which may be null; CreateCache replaces it with
        /// the created directory. Cache file paths are formed by appending ids directly to it.
        /// </summary>
        private string _cachePath;

        /// <summary>
        /// Running counter for cache file ids, shared across the nested cabinet recursion so ids
        /// stay unique within one cache.
        /// </summary>
        private int _fileId;

        /// <summary>
        /// Counter used to name extraction folders f000, f001 and so on for expanded cabinets.
        /// </summary>
        private int _folderId;

        /// <summary>
        /// The root element driverPackage holds one file element per cached file; later stages add
        /// INF contents and catalog data under them.
        /// </summary>
        private XmlDocument _driverPackageXml;

        private bool _microsoftDriverPackage;

        private bool _useLocalTimeToVerify;

        /// <summary>
        /// Copies files into the cache with expansion; it is created before any argument is
        /// checked.
        /// </summary>
        private IProcessUtil processUtil;

        /// <summary>
        /// Sets microsoftDriverPackage and useLocalDate to false.
        /// </summary>
        public DriverPackageInfo(string driverPackagePath, ISet<OperatingSystemsV2> operatingSystems) : this(driverPackagePath, operatingSystems, false, false)
        {
        }

        public DriverPackageInfo(string driverPackagePath, ISet<OperatingSystemsV2> operatingSystems, bool microsoftDriverPackage) : this(driverPackagePath, operatingSystems, microsoftDriverPackage, false)
        {
        }

        /// <summary>
        /// Marks the package as both audio and graphics, and passes no working directory, so
        /// CreateCache uses a temporary path.
        /// </summary>
        public DriverPackageInfo(string driverPackagePath, ISet<OperatingSystemsV2> operatingSystems, bool microsoftDriverPackage, bool useLocalDate)
            : this(driverPackagePath, operatingSystems, microsoftDriverPackage, useLocalDate, true, true, null)
        {
        }

        /// <summary>
        /// Checks run in this order: path null, path empty, operating-system set empty or
        /// containing None, then directory existence. Nothing is written to disk here; the cache is
        /// made on first use. A null operatingSystems set fails inside Any with
        /// ArgumentNullException.
        /// </summary>
        public DriverPackageInfo(string driverPackagePath, ISet<OperatingSystemsV2> operatingSystems, bool microsoftDriverPackage, bool useLocalDate, bool isAudioDriver, bool isGraphicsDriver, string workingDirectory = null)
        {
            _isAudioDriver = isAudioDriver;
            _isGraphicsDriver = isGraphicsDriver;

            processUtil = new ProcessUtil();
            if (driverPackagePath == null)
            {
                throw new ArgumentNullException("driverPackagePath");
            }
            else if (string.Empty.Equals(driverPackagePath))
            {
                throw new ArgumentException("The driver package path cannot be empty.", "driverPackagePath");
            }

            // None is rejected alongside an empty set; the same test guards the OperatingSystems
            // setter.
            if (!operatingSystems.Any() || operatingSystems.Any(os => os == OperatingSystemsV2.None))
            {
                throw new ArgumentException(NoOperatingSystemErrorMessage, "operatingSystems");
            }

            this._useLocalTimeToVerify = useLocalDate;

            // DirectoryInfo resolves a relative path against the current directory, so FullName is
            // absolute.
            var driverPackageDir = new DirectoryInfo(driverPackagePath);
            if (!driverPackageDir.Exists)
            {
                throw new DirectoryNotFoundException("The driver package path was not found.");
            }

            _cachePath = workingDirectory;
            _driverPackagePath = driverPackageDir.FullName;
            _microsoftDriverPackage = microsoftDriverPackage;

            // Example: one group value that OSUtility expands to three systems yields a set of
            // those three; systems shared by overlapping groups collapse into one entry in the
            // HashSet.
            this._operatingSystems = new HashSet<OperatingSystemsV2>(operatingSystems.SelectMany(os => OSUtility.GetOperatingSystemList(os)));

            // Example: C:\pkg becomes C:\pkg\; CreateCache relies on this trailing separator when
            // it cuts relative folder paths.
            if (_driverPackagePath[_driverPackagePath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
            {
                _driverPackagePath += System.IO.Path.DirectorySeparatorChar;
            }

            // The settings are stored as root attributes, so the copy saved after parsing carries
            // them too.
            _driverPackageXml = new XmlDocument();

            var root = _driverPackageXml.CreateElement("driverPackage");
            _driverPackageXml.AppendChild(root);

            var attribute = _driverPackageXml.CreateAttribute("path");
            attribute.Value = _driverPackagePath;
            root.Attributes.Append(attribute);

            attribute = _driverPackageXml.CreateAttribute("operatingSystems");
            attribute.Value = OSUtility.ConvertToString(_operatingSystems);
            root.Attributes.Append(attribute);

            attribute = _driverPackageXml.CreateAttribute("useLocalTime");
            attribute.Value = _useLocalTimeToVerify.ToString();
            // FirstChild is the root element appended above, the same node as root.
            _driverPackageXml.FirstChild.Attributes.Append(attribute);

            _status = DriverPackageStatus.Initialized;
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the status and leaves the cache directory
        /// on disk.
        /// </summary>
        ~DriverPackageInfo()
        {
            Dispose(false);
        }

        /// <summary>
        /// Raised through SignabilityEvent with minimum, current and maximum progress during
        /// caching, parsing, processing and testing.
        /// </summary>
        public event EventHandler<SubmissionEventArgs> SignabilityStatus;
        /// <summary>
        /// Forwarded from cabinet compression by CompressionCallback.
        /// </summary>
        internal event CabbingStatusEventHandler CabbingStatus;

        internal delegate void CabbingStatusEventHandler(CabinetStatus status, object context);

        public string DriverPackagePath
        {
            get
            {
                return this._driverPackagePath;
            }
        }

        public ISet<OperatingSystemsV2> OperatingSystems
        {
            get
            {
                return this._operatingSystems;
            }

            set
            {
                if (!value.Any() || value.Any(os => os == OperatingSystemsV2.None))
                {
                    throw new ArgumentException(NoOperatingSystemErrorMessage, "value");
                }

                // The set is replaced only when OSUtility.Union of the current set and value has a
                // different count than the current set; otherwise the assignment changes nothing.
                if (OSUtility.Union(_operatingSystems, value).Count() != this._operatingSystems.Count)
                {
                    // Group values are expanded into a set of this instance's own, as in the
                    // constructor.
                    this._operatingSystems = new HashSet<OperatingSystemsV2>(value.SelectMany(os => OSUtility.GetOperatingSystemList(os)));

                    // Processing results depend on the OS set, so the XML is rolled back to the
                    // copy saved by ParseDriverInfs and the status steps back; the next
                    // preparation reruns only ProcessDriverInfs. Before processing has run, no
                    // rollback is needed.
                    if (_status == DriverPackageStatus.DriverInfsProcessed)
                    {
                        _driverPackageXml.Load(_cachePath + DriverInfsParsedFileName);
                        _status = DriverPackageStatus.DriverInfsParsed;
                    }
                    // Written after any reload, because the saved copy still carries the old
                    // value.
                    _driverPackageXml.FirstChild.Attributes["operatingSystems"].Value = OSUtility.ConvertToString(this._operatingSystems);
                }
            }
        }

        public bool ContainsInboxDriverInf
        {
            get
            {
                if (_status == DriverPackageStatus.Disposed)
                {
                    throw new ObjectDisposedException("DriverPackageInfo", "Cannot generate catalogs from a disposed instance of DriverPackageInfo.");
                }
                else if (_status != DriverPackageStatus.DriverInfsProcessed)
                {
                    PrepareDriverPackage();
                }

                // Runs full preparation when needed, then reports whether ParseDriverInfs flagged
                // any top-level INF as an inbox INF.
                return _driverPackageXml.SelectNodes("/driverPackage/file[@inboxDriverInf]").Count > 0;
            }
        }

        public string CachePath
        {
            get
            {
                return this._cachePath;
            }
        }

        /// <summary>
        /// Prepares like ContainsInboxDriverInf but has no disposed check.
        /// </summary>
        private XmlNodeList InfNodeList
        {
            get
            {
                if (_status != DriverPackageStatus.DriverInfsProcessed)
                {
                    PrepareDriverPackage();
                }

                return _driverPackageXml.SelectNodes("/driverPackage/file/inf");
            }
        }

        /// <summary>
        /// Same as Dispose.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Prepares the package if needed, runs the package-level tests once and then the per-INF
        /// tests for each parsed INF, adding messages to errors and warnings. Returns true only
        /// when no error was added; warnings do not affect the result.
        /// </summary>
        public bool TestSignability(out List<string> errors, out List<string> warnings)
        {
            if (_status == DriverPackageStatus.Disposed)
            {
                throw new ObjectDisposedException("DriverPackageInfo", "Cannot test signability from a disposed instance of DriverPackageInfo.");
            }
            else if (_status != DriverPackageStatus.DriverInfsProcessed)
            {
                PrepareDriverPackage();
            }

            errors = new List<string>();
            warnings = new List<string>();

            int current = 0, count = 0;

            string path;
            var infNodes = _driverPackageXml.SelectNodes("/driverPackage/file/inf");

            // Progress total. Each test below is preceded by one event whose current value is
            // incremented, and the last event reports count of count, so the progress always ends
            // full.
            count = (infNodes.Count * DriverInfSignabilityTests.Count) + DriverPackageSignabilityTests.Count;
            SignabilityEvent(0, current++, count, "Testing driver package...");

            DriverPackageSignabilityTests.InfInRoot(errors, _driverPackageXml);

            SignabilityEvent(0, current++, count, "Testing driver package...");
            DriverPackageSignabilityTests.ZeroLengthFiles(errors, _driverPackageXml);

            SignabilityEvent(0, current++, count, "Testing driver package...");
            DriverPackageSignabilityTests.InfCopiedToWindowsDirectory(errors, _driverPackageXml);

            SignabilityEvent(0, current++, count, "Testing driver package...");
            DriverPackageSignabilityTests.CatalogFileCopied(errors, _driverPackageXml);

            SignabilityEvent(0, current++, count, "Testing driver package...");
            DriverPackageSignabilityTests.ProtectedWindowsFiles(errors, warnings, _driverPackageXml, _operatingSystems);

            SignabilityEvent(0, current++, count, "Testing driver package...");
            DriverPackageSignabilityTests.ValidateSignatureAttributeCombinations(errors, _driverPackageXml);

            // Folder name only, for example pkg for C:\pkg\.
            string driverPackageFolderName = new System.IO.DirectoryInfo(this.DriverPackagePath).Name;

            for (int infNodeIndex = 0; infNodeIndex < infNodes.Count; infNodeIndex++)
            {
                // Path used in messages, relative to the package's parent. Example: path \sub\ and
                // name a.inf give pkg\sub\a.inf once separators are trimmed.
                path = System.IO.Path.Combine(
                    driverPackageFolderName,
                    infNodes[infNodeIndex].ParentNode.Attributes["path"].Value.Trim(new char[] { System.IO.Path.DirectorySeparatorChar }),
                    infNodes[infNodeIndex].ParentNode.Attributes["name"].Value.Trim(new char[] { System.IO.Path.DirectorySeparatorChar }));

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.Installation(errors, infNodes[infNodeIndex], path);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.DirectoryExcursion(errors, infNodes[infNodeIndex], path, this._driverPackagePath);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.SourceDisksFiles(errors, warnings, infNodes[infNodeIndex], path);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.SourceDisksNames(errors, infNodes[infNodeIndex], path);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.CatalogFileNames(errors, infNodes[infNodeIndex], path, _operatingSystems);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.Find64BitModelDecorations(errors, infNodes[infNodeIndex], path, this._operatingSystems);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.VerifyDriverDate(errors, infNodes[infNodeIndex], path, this._operatingSystems);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.VerifyHardwareIds(errors, warnings, infNodes[infNodeIndex], path, this._operatingSystems, _microsoftDriverPackage);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.VerifySignatureAttributes(errors, infNodes[infNodeIndex], this._operatingSystems, this._isAudioDriver, this._isGraphicsDriver);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.ValidateInfSignatureAttributeFilesExist(errors, infNodes[infNodeIndex]);

                SignabilityEvent(0, current++, count, "Testing driver package...");
                DriverInfSignabilityTests.FindARMModelDecorations(errors, infNodes[infNodeIndex], path, this._operatingSystems);
            }

            SignabilityEvent(0, count, count, "Testing driver package...");

            return errors.Count == 0;
        }

        /// <summary>
        /// These overloads forward null collections, and appendInfAttributes false unless it is
        /// given.
        /// </summary>
        public StringCollection GenerateCatalogs()
        {
            return this.GenerateCatalogs(null, null, null);
        }

        public StringCollection GenerateCatalogs(bool appendInfAttributes)
        {
            return this.GenerateCatalogs(null, null, null, appendInfAttributes);
        }

        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes)
        {
            return this.GenerateCatalogs(globalAttributes, null, null);
        }

        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, bool appendInfAttributes)
        {
            return this.GenerateCatalogs(globalAttributes, null, null, appendInfAttributes);
        }

        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes)
        {
            return this.GenerateCatalogs(globalAttributes, fileAttributes, null);
        }

        /// <summary>
        /// Builds one catalog per distinct catalog name in the processed XML, each listing the
        /// files whose catalog elements use that name, and returns the names in order of first
        /// appearance. Catalog-level attributes come from the package hardware IDs, the combined OS
        /// value and globalAttributes. File-level attributes come from fileAttributes and the
        /// per-file dictionary.
        /// </summary>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes, bool appendInfAttributes)
        {
            if (_status == DriverPackageStatus.Disposed)
            {
                throw new ObjectDisposedException("DriverPackageInfo", "Cannot generate catalogs from a disposed instance of DriverPackageInfo.");
            }
            else if (_status != DriverPackageStatus.DriverInfsProcessed)
            {
                PrepareDriverPackage();
            }

            string catalogPath;
            var sb = new StringBuilder(32);
            var catalogPaths = new StringCollection();
            var catalogInfoLookup = new ListDictionary();
            // Gathered once from all INF model sections and shared by every catalog.
            var driverPackageHardwareIds = this.GetHardwareIds();

            CatalogInfo catalogInfo;
            CatalogFileInfo catalogFileInfo;
            ISet<OperatingSystemsV2> operatingSystemList;
            var catalogNodes = _driverPackageXml.FirstChild.SelectNodes(Constants.XPathCatalogNodes);

            // Null collections are replaced so AppendDriverPackageXmlAttributes can add to them;
            // collections passed in by the caller are changed in place.
            if (appendInfAttributes)
            {
                if (globalAttributes == null)
                {
                    globalAttributes = new Collection<CatalogAttributeInfo>();
                }
                if (fileAttributes == null)
                {
                    fileAttributes = new Collection<CatalogAttributeInfo>();
                }
                if (fileNameToFileAttributes == null)
                {
                    fileNameToFileAttributes = new ListDictionary();
                }
                AppendDriverPackageXmlAttributes(_driverPackageXml, globalAttributes, fileAttributes, fileNameToFileAttributes);
            }

            foreach (XmlNode catalog in catalogNodes)
            {
                catalogPath = catalog.Attributes["name"].Value;
                // The operatingSystems value of this catalog element decides which OSAttr entries
                // the file gets below.
                operatingSystemList = OSUtility.ParseV2(catalog.Attributes["operatingSystems"].Value);

                // A catalog element with no operating systems applies to none of the package's
                // systems, so it is left out.
                if (!operatingSystemList.Any())
                {
                    continue;
                }

                // A catalog name can appear under several files; the first one creates the
                // CatalogInfo and the later ones only add their files to it.
                if (!catalogInfoLookup.Contains(catalogPath))
                {
                    ISet<OperatingSystemsV2> catalogOSList;

                    // Evaluate the catalog level operating systems only
                    string osValue = GetGlobalCatalogOSValue(catalogPath, out catalogOSList);
                    
                    // Specify the catalog version based on the presence of v2 operating systems in the osList.
                    CatalogVersion catalogVersion = OSUtility.ContainsV2(OSUtility.GetOperatingSystemList(OperatingSystemsV2.V2CatalogOSes).ToList(), catalogOSList)
                                                     ? CatalogVersion.Version2 : CatalogVersion.Version1;

                    // Version2 when ContainsV2 finds the catalog's combined systems in the
                    // expanded V2CatalogOSes list, otherwise Version1.
                    catalogInfo = CatalogInfo.Create(catalogPath, catalogVersion, false);
                    catalogInfoLookup.Add(catalogPath, catalogInfo);  // string, CatalogInfo
                    catalogPaths.Add(catalogPath);  // string

                    // Now add on the properties that are common to all catalog files...
                    for (int i = 0; i < driverPackageHardwareIds.Count; i++)
                    {
                        // The Microsoft.UniversalStore.HardwareWorkflow.Catalogs library checks how many HWIDs an individual catalog has,
                        // but that isn't possible with just this library, so these HWID## attributes are set in a vague manner.
                        catalogInfo.Attributes.Add(new CatalogAttributeInfo("HWID" + (i + 1).ToString(CultureInfo.InvariantCulture), driverPackageHardwareIds[i]));
                    }

                    // This OS value is the union over every catalog element with this name, not
                    // just the current one.
                    catalogInfo.Attributes.Add(new CatalogAttributeInfo("OS", osValue));

                    // Global attributes are added to each new catalog after the HWID and OS
                    // entries.
                    if (globalAttributes != null)
                    {
                        for (int i = 0; i < globalAttributes.Count; i++)
                        {
                            catalogInfo.Attributes.Add(globalAttributes[i]);
                        }
                    }
                }
                else
                {
                    catalogInfo = (CatalogInfo)catalogInfoLookup[catalogPath];
                }

                // The same relative display path as in TestSignability, stored with the file
                // entry.
                string driverPackageFolderName = new System.IO.DirectoryInfo(this.DriverPackagePath).Name;

                string originalPath = Path.Combine(
                    driverPackageFolderName,
                    catalog.ParentNode.Attributes["path"].Value.Trim(new char[] { System.IO.Path.DirectorySeparatorChar }),
                    catalog.ParentNode.Attributes["name"].Value.Trim(new char[] { System.IO.Path.DirectorySeparatorChar }));

                // The catalog hashes the cached copy named by the file id, for example cache path
                // + 012, rather than the original file.
                catalogFileInfo = new CatalogFileInfo(this._cachePath + catalog.ParentNode.Attributes["id"].Value, originalPath);
                // The File attribute takes the element's destinationName.
                catalogFileInfo.Attributes.Add(new CatalogAttributeInfo("File", catalog.ParentNode.Attributes["destinationName"].Value));

                // Clears the shared builder for this file.
                sb.Length = 0;

                // Each group of systems adds one version entry. Example: a list covering Windows 7
                // and Windows 10 builds ,2:6.1,2:10.0, and removing the first character gives
                // 2:6.1,2:10.0.
                if (OSUtility.ContainsAnyV2(operatingSystemList, OSUtility.GetOperatingSystemList(OperatingSystemsV2.Windows2000)))
                {
                    sb.Append(",2:5.00");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsXP)))
                {
                    sb.Append(",2:5.1");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.WindowsXPX64, OperatingSystemsV2.AllWindowsServer2003 }))
                {
                    sb.Append(",2:5.2");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindowsVista, OperatingSystemsV2.AllWindowsServer2008 }))
                {
                    sb.Append(",2:6.0");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindows7, OperatingSystemsV2.AllWindowsServer2008R2 }))
                {
                    sb.Append(",2:6.1");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindows8Client, OperatingSystemsV2.AllWindowsServer2012 }))
                {
                    sb.Append(",2:6.2");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindows_v63Client, OperatingSystemsV2.AllWindows_v63Server }))
                {
                    sb.Append(",2:6.3");
                }

                if (OSUtility.ContainsAnyV2(operatingSystemList, new List<OperatingSystemsV2>() { OperatingSystemsV2.AllWindows_v100, OperatingSystemsV2.AllWindows_v100_RS1, OperatingSystemsV2.AllWindows_v100_RS2,
                    OperatingSystemsV2.AllWindows_v100_RS3, OperatingSystemsV2.AllWindows_v100_RS4, OperatingSystemsV2.AllWindows_v100_RS5,
                    OperatingSystemsV2.AllWindows_v100_19H1, OperatingSystemsV2.AllWindows_v100_VB, OperatingSystemsV2.AllWindows_v100_FE,
                    OperatingSystemsV2.AllWindows_v100_CO  }))
                {
                    sb.Append(",2:10.0");
                }

                // This removes the leading comma.
                sb.Remove(0, 1);
                // If no group matched, the builder is empty and the Remove call above throws
                // ArgumentOutOfRangeException.
                catalogFileInfo.Attributes.Add(new CatalogAttributeInfo("OSAttr", sb.ToString()));

                if (fileAttributes != null)
                {
                    // PageHashes is not added as an attribute; it sets the file's page-hash flag
                    // instead. bool.Parse throws FormatException for any text other than true or
                    // false.
                    foreach (var attribute in fileAttributes)
                    {
                        if (string.Equals("PageHashes", attribute.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            catalogFileInfo.PageHashes = bool.Parse(attribute.Value);
                        }
                        else
                        {
                            catalogFileInfo.Attributes.Add(attribute);
                        }
                    }
                }
                if (fileNameToFileAttributes != null)
                {
                    // The lookup key is decompressedName when present, otherwise name, the same
                    // key AppendDriverPackageXmlAttributes uses. ListDictionary returns null for a
                    // missing key.
                    var fileName = catalog.ParentNode.Attributes["decompressedName"] != null ? catalog.ParentNode.Attributes["decompressedName"].Value : catalog.ParentNode.Attributes["name"].Value;
                    var additionalAttributes = (Collection<CatalogAttributeInfo>)fileNameToFileAttributes[fileName];
                    if (additionalAttributes != null)
                    {
                        for (int i = 0; i < additionalAttributes.Count; i++)
                        {
                            if (string.Equals("PageHashes", additionalAttributes[i].Id, StringComparison.OrdinalIgnoreCase))
                            {
                                catalogFileInfo.PageHashes = bool.Parse(additionalAttributes[i].Value);
                            }
                            else
                            {
                                catalogFileInfo.Attributes.Add(additionalAttributes[i]);
                            }
                        }
                    }
                }

                catalogInfo.Files.Add(catalogFileInfo);
            }

            // Each catalog is closed only after all of its files have been added.
            foreach (string catalogName in catalogInfoLookup.Keys)
            {
                ((CatalogInfo)catalogInfoLookup[catalogName]).Close();
            }

            return catalogPaths;
        }

        /// <summary>
        /// Packs the original package folder, not the cache, with fast compression and reports
        /// progress through CabbingStatus; no preparation is needed.
        /// </summary>
        public void GenerateDriverPackageCab(string path)
        {
            var cabinetInfo = new CabinetInfo(path);
            cabinetInfo.CompressDirectory(this._driverPackagePath, true, CabinetCompressionLevel.Fast, CompressionCallback, null);
        }

        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes)
        {
            return this.GenerateCatalogs(globalAttributes, fileAttributes, fileNameToFileAttributes, false);
        }

        /// <summary>
        /// Maps full file paths under driverFolderPath to their signatureAttribute value, with
        /// case-insensitive keys. It reads the XML as it stands and does not prepare it. A
        /// duplicate path throws from Dictionary.Add.
        /// </summary>
        public Dictionary<string, string> GetFileToSignatureAttributeMap(string driverFolderPath)
        {
            var fileNodes = _driverPackageXml.SelectNodes(Constants.XPathFilesNodeWithSigAttr);
            var fileToSignatureAttribute = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (XmlNode fileNode in fileNodes)
            {
                string filePath = Path.Combine(
                    driverFolderPath,
                    fileNode.Attributes["path"].Value.Trim(new char[] { Path.DirectorySeparatorChar }),
                    fileNode.Attributes["name"].Value);
                fileToSignatureAttribute.Add(filePath, fileNode.Attributes["signatureAttribute"].Value);
            }

            return fileToSignatureAttribute;
        }

        /// <summary>
        /// Forwards cabinet progress to CabbingStatus if any handler is attached.
        /// </summary>
        internal void CompressionCallback(CabinetStatus status, object context)
        {
            if (CabbingStatus != null)
            {
                CabbingStatus(status, context);
            }
        }

        /// <summary>
        /// Adds to the caller's collections. There is a global attribute for each mapped key found
        /// on the INF catalog node, and per-file attributes for files whose signatureAttribute maps
        /// through InfFileToCatalogAttribute. Contains checks skip entries that are already
        /// present.
        /// </summary>
        private static void AppendDriverPackageXmlAttributes(XmlDocument driverPackageXml, Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes)
        {
            var infNode = driverPackageXml.FirstChild.SelectSingleNode(Constants.XPathInfCatalogNode);
            foreach (var infAttribute in Constants.GlobalInfAttributeToCatalogAttribute)
            {
                var attrib = infNode.Attributes[infAttribute.Key];
                if (attrib != null)
                {
                    var catAttrib = infAttribute.Value;
                    if (!globalAttributes.Contains(catAttrib))
                    {
                        globalAttributes.Add(catAttrib);
                    }
                }
            }
            var fileNodes = driverPackageXml.SelectNodes("/driverPackage/file");
            foreach (XmlNode fileNode in fileNodes)
            {
                var fileLevelAttribute = fileNode.Attributes["signatureAttribute"];
                // Files with no signatureAttribute, or one missing from the map, get nothing.
                if (fileLevelAttribute == null || string.IsNullOrEmpty(fileLevelAttribute.Value))
                {
                    continue;
                }
                string file = fileLevelAttribute.Value;
                CatalogAttributeInfo catalogAttribute;
                if (!Constants.InfFileToCatalogAttribute.TryGetValue(file, out catalogAttribute))
                {
                    continue;
                }
                string fileName;
                if (fileNode.Attributes["decompressedName"] != null)
                {
                    fileName = fileNode.Attributes["decompressedName"].Value;
                }
                else
                {
                    fileName = fileNode.Attributes["name"].Value;
                }
                // Keyed by decompressedName when present, so GenerateCatalogs finds the same
                // entry.
                var attributes = (Collection<CatalogAttributeInfo>)fileNameToFileAttributes[fileName];
                if (attributes == null)
                {
                    attributes = new Collection<CatalogAttributeInfo>();
                    fileNameToFileAttributes.Add(fileName, attributes);
                }
                if (!attributes.Contains(catalogAttribute))
                {
                    attributes.Add(catalogAttribute);
                    // Some attributes also need page hashes: PageHashesAttribute is then added
                    // with them, and GenerateCatalogs turns it into the PageHashes flag.
                    if (Constants.AttributesRequiringPageHashes.Contains(catalogAttribute))
                    {
                        attributes.Add(Constants.PageHashesAttribute);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether an ID goes into the catalog HWID list. Empty IDs are rejected. A search
        /// of the comma-joined list text comes first and accepts any match; otherwise the text
        /// before the first backslash picks the rule.
        /// </summary>
        private static bool IsHardwareIdValid(string hardwareId)
        {
            var result = false;

            if (hardwareId.Length > 0)
            {
                // A case-insensitive substring search over the whole list text, so a match
                // anywhere inside the text counts. Example: PNP0F13 is found and accepted.
                if ("pnp0300,pnp0301,pnp0302,pnp0303,pnp0304,pnp0305,pnp0306,pnp0307,pnp0308,pnp0309,pnp030a,pnp0320,pnp0321,pnp0322,pnp0323,pnp0324,pnp0325,pnp0326,pnp0327,pnp0340,pnp0341,pnp0342,pnp0343,pnp0343,pnp0344,pnp0f00,pnp0f01,pnp0f02,pnp0f03,pnp0f04,pnp0f05,pnp0f06,pnp0f07,pnp0f08,pnp0f09,pnp0f0a,pnp0f0b,pnp0f0c,pnp0f0d,pnp0f0e,pnp0f0f,pnp0f10,pnp0f11,pnp0f12,pnp0f13,pnp0f14,pnp0f15,pnp0f16,pnp0f17,pnp0f18,pnp0f19,pnp0f1a,pnp0f1b,pnp0f1c,pnp0f1d,pnp0f1e,pnp0f1f,pnp0f20,pnp0f21,pnp0f22,pnp0f23".IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    result = true;
                }
                else
                {
                    // Example: USB\VID_1234 has the prefix usb and is accepted; a prefix not named
                    // in the switch is accepted as well.
                    var i = hardwareId.IndexOf('\\');
                    if (i > -1)
                    {
                        switch (hardwareId.Substring(0, i).ToLowerInvariant())
                        {
                            case "pci":
                            case "1394":
                            case "sbp2":
                            case "dot4usb":
                            case "usb":
                            case "hid":
                            case "ide":
                            case "lptenum":
                            case "usbprint":
                            case "dot4prt":
                            case "dot4":
                            case "pcmcia":
                            case "irenum":
                                result = true;
                                break;

                            // For acpi and bios, only the part after the backslash is tested: it
                            // is accepted if it does not start with pnp, or if the list contains
                            // it. Example: ACPI\ABC0001 is accepted; ACPI\PNP0A03 is rejected,
                            // because it starts with pnp and the list text lacks it.
                            case "acpi":
                            case "bios":
                                // A trailing backslash leaves an empty remainder, which does not
                                // start with pnp and so is accepted.
                                hardwareId = i + 1 < hardwareId.Length ? hardwareId.Substring(i + 1) : string.Empty;
                                if (!hardwareId.StartsWith("pnp", StringComparison.OrdinalIgnoreCase)
                                    || "pnp0300,pnp0301,pnp0302,pnp0303,pnp0304,pnp0305,pnp0306,pnp0307,pnp0308,pnp0309,pnp030a,pnp0320,pnp0321,pnp0322,pnp0323,pnp0324,pnp0325,pnp0326,pnp0327,pnp0340,pnp0341,pnp0342,pnp0343,pnp0343,pnp0344,pnp0f00,pnp0f01,pnp0f02,pnp0f03,pnp0f04,pnp0f05,pnp0f06,pnp0f07,pnp0f08,pnp0f09,pnp0f0a,pnp0f0b,pnp0f0c,pnp0f0d,pnp0f0e,pnp0f0f,pnp0f10,pnp0f11,pnp0f12,pnp0f13,pnp0f14,pnp0f15,pnp0f16,pnp0f17,pnp0f18,pnp0f19,pnp0f1a,pnp0f1b,pnp0f1c,pnp0f1d,pnp0f1e,pnp0f1f,pnp0f20,pnp0f21,pnp0f22,pnp0f23".IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    result = true;
                                }
                                break;

                            default:
                                result = true;
                                break;
                        }
                    }
                    else
                    {
                        // A bare ID with no separator is rejected only when it is a
                        // seven-character "pnp..." ID (a "*pnp..." ID arrives without its star)
                        // or a six-character "pnp..." ID. Any other length is accepted.
                        switch (hardwareId.Length)
                        {
                            // Example: PNP0C0F, which is not in the list, is rejected here, while
                            // ABCD123 is accepted.
                            case 7:
                                if (!hardwareId.StartsWith("pnp", StringComparison.OrdinalIgnoreCase))
                                {
                                    result = true;
                                }
                                break;
                            case 6:
                                if (!hardwareId.StartsWith("pnp", StringComparison.OrdinalIgnoreCase))
                                {
                                    result = true;
                                }
                                break;

                            default:
                                result = true;
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Combines the operatingSystems of every catalog element with the given name. Returns one
        /// ToCatOSString value for each discrete enum value whose expanded list ContainsV2 finds in
        /// the combined set, in enum declaration order, joined by commas with duplicates dropped.
        /// </summary>
        private string GetGlobalCatalogOSValue(string catalogPath, out ISet<OperatingSystemsV2> catalogOperatingSystems)
        {
            catalogOperatingSystems = new HashSet<OperatingSystemsV2>();
            // The // search covers the whole document, even though it is started from the root.
            var catalogNodes = _driverPackageXml.FirstChild.SelectNodes(string.Format(CultureInfo.InvariantCulture, "//catalog[@name=\"{0}\"]",catalogPath)).Cast<XmlNode>();

            foreach (var catalogNode in catalogNodes)
            {
                 catalogOperatingSystems = OSUtility.Union(catalogOperatingSystems, OSUtility.ParseV2(catalogNode.Attributes["operatingSystems"].Value));
            }

            var osTypes = new List<string>();
            foreach (OperatingSystemsV2 operatingSystem in Enum.GetValues(typeof(OperatingSystemsV2)))
            {
                if (OSUtility.IsDiscreteOSValue(operatingSystem) && OSUtility.ContainsV2(catalogOperatingSystems, OSUtility.GetOperatingSystemList(operatingSystem)))
                {
                    osTypes.Add(operatingSystem.ToCatOSString());
                }
            }
            return String.Join(",", osTypes.Distinct());
        }

        /// <summary>
        /// Calls after the first do nothing; only an explicit Dispose deletes a non-empty cache
        /// path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_status != DriverPackageStatus.Disposed)
            {
                if (disposing)
                {
                    if (!string.IsNullOrEmpty(_cachePath))
                    {
                        Utility.DeleteTempDirectory(_cachePath);
                    }
                }

                _status = DriverPackageStatus.Disposed;
            }
        }

        /// <summary>
        /// Each step sets the next status, so the checks fall through. From Initialized all three
        /// steps run in one call; from DriverInfsParsed only processing runs.
        /// </summary>
        private void PrepareDriverPackage()
        {
            // If the PreparePackage function is called when the status is Initialized,
            // then we start at the beginning of the submission preparation steps.
            // The result is that a cache is created containing the DriverPackage + expanded
            // cabinets.  [a big cache].
            if (_status == DriverPackageStatus.Initialized)
            {
                CreateCache();
            }

            // Find all of the .INF files within the DriverPackage folder structure and record those.
            // This part makes the starting point the NEW cache.
            if (_status == DriverPackageStatus.CacheCreated)
            {
                ParseDriverInfs();
            }

            // This part makes the starting point of the preparation the new driver package.
            if (_status == DriverPackageStatus.DriverInfsParsed)
            {
                ProcessDriverInfs();
            }
        }

        /// <summary>
        /// A blank workingDirectory gives a temporary path; otherwise Utility.CreateCachePath
        /// derives one from it. The counters are reset so ids start at 000.
        /// </summary>
        private void CreateCache()
        {
            // Make the cache path either empty or something in the Temp directory.
            if (string.IsNullOrWhiteSpace(_cachePath))
            {
                _cachePath = Utility.CreateTempPath();
            }
            else
            {
                _cachePath = Utility.CreateCachePath(_cachePath);
            }

            _fileId = 0;
            _folderId = 0;

            // Top-level files hang under the root element; the empty cabinet name marks them as
            // package files.
            CreateCache(_driverPackagePath, _driverPackageXml.DocumentElement, string.Empty);

            _status = DriverPackageStatus.CacheCreated;
        }


        /// <summary>
        /// Walks path breadth first, giving each file an element under parent, an id and a copy in
        /// the cache. A valid cabinet is also extracted and walked recursively with its own file
        /// element as parent, so the cabinet's contents nest under it.
        /// </summary>
        private void CreateCache(string path, XmlElement parent, string cabinetFileName)
        {
            string fileId, folderPath;
            string message;

            var folders = new StringCollection();
            folders.Add(path);

            for (int index = 0; index < folders.Count; index++)
            {
                // Adding subfolders to the list being indexed is what makes the loop visit them
                // after their parent.
                folders.AddRange(Directory.GetDirectories(folders[index]));  // string path

                var files = Directory.GetFiles(folders[index], "*");

                for (int i = 0; i < files.Length; i++)
                {
                    // The original-case path is kept for CopyAndExpand. The lowered one drives
                    // FileInfo, so names and types stored in the XML are lower case, which lets
                    // ParseDriverInfs match type inf.
                    var file_path = files[i];
                    files[i] = files[i].ToLowerInvariant();

                    var f_info = new FileInfo(files[i]);

                    if (cabinetFileName.Length > 0)
                    {
                        message = string.Format(CultureInfo.InvariantCulture, "Processing cabinet ({0}) file ({1})", cabinetFileName, f_info.Name);
                    }
                    else
                    {
                        message = string.Format(CultureInfo.InvariantCulture, "Processing directory ({0}) file ({1})", folders[index], f_info.Name);
                    }

                    // Progress is per folder: current and maximum restart for each folder.
                    SignabilityEvent(0, i + 1, files.Length, message);


                    // D3 pads to at least three digits: 7 becomes 007, while 1234 stays 1234. The
                    // id is also the cache file name.
                    fileId = (_fileId++).ToString("D3", CultureInfo.InvariantCulture);

                    var fileNode = _driverPackageXml.CreateElement("file");
                    parent.AppendChild(fileNode);

                    var attribute = _driverPackageXml.CreateAttribute("id");
                    attribute.Value = fileId;
                    fileNode.Attributes.Append(attribute);

                    attribute = _driverPackageXml.CreateAttribute("size");
                    attribute.Value = f_info.Length.ToString(CultureInfo.InvariantCulture);
                    fileNode.Attributes.Append(attribute);

                    attribute = _driverPackageXml.CreateAttribute("name");
                    attribute.Value = f_info.Name;
                    fileNode.Attributes.Append(attribute);

                    // The extension without its dot, for example inf; a file with no extension
                    // gets no type attribute.
                    if (f_info.Extension.Length > 0)
                    {
                        attribute = _driverPackageXml.CreateAttribute("type");
                        attribute.Value = f_info.Extension.Substring(1);
                        fileNode.Attributes.Append(attribute);
                    }

                    // Every file from a cabinet gets a lone separator as its path, because its
                    // extraction folder is not under the package path.
                    if (cabinetFileName.Length > 0)
                    {
                        folderPath = Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // _driverPackagePath ends with a separator and DirectoryName does not, so
                        // cutting at length minus one keeps the leading separator. Example:
                        // package C:\pkg\ and folder C:\pkg\sub give \sub\; the root folder gives
                        // an empty string, which becomes a lone separator.
                        folderPath = f_info.DirectoryName.Substring(this._driverPackagePath.Length - 1);

                        if (folderPath.Length == 0 || folderPath[folderPath.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            folderPath += Path.DirectorySeparatorChar;
                        }
                    }

                    attribute = _driverPackageXml.CreateAttribute("path");
                    attribute.Value = folderPath;
                    fileNode.Attributes.Append(attribute);

                    attribute = _driverPackageXml.CreateAttribute("operatingSystems");
                    attribute.Value = OperatingSystemsV2.None.ToString();
                    fileNode.Attributes.Append(attribute);

                    // A .cpk anywhere, including inside an extracted cabinet, stops cache creation
                    // with an exception, and the status stays Initialized.
                    if (String.Equals(f_info.Extension, ".cpk", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SubmissionBuilderException(ErrorCode.CPK_FilesNotAllowedInDriverPackageFolders,
                            ".cpk files are not allowed in driver package folders.");
                    }
                    else if (String.Equals(f_info.Extension, ".devicemetadata-ms", StringComparison.OrdinalIgnoreCase))
                    {
                        // Device metadata files are copied as they are, without expansion.
                        System.IO.File.Copy(files[i], _cachePath + fileId);
                    }
                    else
                    {
                        bool isCabinet = false;

                        if (String.Equals(f_info.Extension, ".cab", StringComparison.OrdinalIgnoreCase))
                        {
                            var cabinetInfo = new CabinetInfo(files[i]);

                            // Only a valid cabinet is extracted; an invalid .cab falls through to
                            // the ordinary copy below.
                            if (cabinetInfo.IsValid())
                            {
                                isCabinet = true;
                                System.IO.File.Copy(files[i], _cachePath + fileId);

                                // Example: the first extracted cabinet goes to cache path + f000.
                                folderPath = _cachePath + string.Format(CultureInfo.InvariantCulture, "f{0:D3}", _folderId++);
                                cabinetInfo.ExtractAll(folderPath, true);

                                CreateCache(folderPath, fileNode, f_info.Name);
                            }
                        }

                        if (!isCabinet)
                        {
                            processUtil.CopyAndExpand(file_path, this._cachePath + fileId);

                            // expandedSize is written only when a non-empty source yields an empty
                            // cached copy, so its value is always 0.
                            if (f_info.Length > 0)
                            {
                                var decompressedInfo = new FileInfo(_cachePath + fileId);

                                if (decompressedInfo.Length == 0)
                                {
                                    attribute = _driverPackageXml.CreateAttribute("expandedSize");
                                    attribute.Value = decompressedInfo.Length.ToString(CultureInfo.InvariantCulture);
                                    fileNode.Attributes.Append(attribute);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles only top-level file elements of type inf, so INFs inside cabinets, which sit
        /// deeper, are not selected. Inbox INFs are only flagged. Other INFs are read, and when
        /// DriverInfInfo.IsDriverInf accepts them their parsed XML replaces the element's children.
        /// The result is saved for the OperatingSystems setter.
        /// </summary>
        private void ParseDriverInfs()
        {
            var fileNodes = _driverPackageXml.SelectNodes("/driverPackage/file[@type=\"inf\"]");

            for (int i = 0; i < fileNodes.Count; i++)
            {
                var driverInfName = fileNodes[i].Attributes["name"].Value;

                if (DriverInfInfo.IsInboxDriverInf(driverInfName))
                {
                    var inboxAttribute = _driverPackageXml.CreateAttribute("inboxDriverInf");
                    inboxAttribute.Value = true.ToString();
                    fileNodes[i].Attributes.Append(inboxAttribute);
                }
                else
                {
                    // Example: path \sub\ and name a.inf give C:\pkg\ + sub\ + a.inf; Substring(1)
                    // drops the leading separator, which the package path already ends with.
                    var filePath = _driverPackagePath + fileNodes[i].Attributes["path"].Value.Substring(1) + driverInfName;
                    SignabilityEvent(0, i, fileNodes.Count, "Parsing INF: " + filePath);

                    string driverInfContent;
                    if (DriverInfInfo.IsDriverInf(filePath, out driverInfContent))
                    {
                        // Setting InnerXml parses the text as XML and replaces the element's
                        // children; malformed text throws XmlException.
                        fileNodes[i].InnerXml = driverInfContent;
                    }
                }
            }

            SignabilityEvent(0, fileNodes.Count, fileNodes.Count, "Finished parsing INFs");
            _driverPackageXml.Save(_cachePath + DriverInfsParsedFileName);
            _status = DriverPackageStatus.DriverInfsParsed;
        }

        /// <summary>
        /// Each inf element created by parsing gets a DriverInfInfo that updates the shared XML in
        /// place using the current OS set. The final status then lets later calls skip preparation.
        /// </summary>
        private void ProcessDriverInfs()
        {
            var fileNodes = _driverPackageXml.SelectNodes("/driverPackage/file/inf");
            for (int i = 0; i < fileNodes.Count; i++)
            {
                SignabilityEvent(0, i, fileNodes.Count, "Processing INF: " + _driverPackagePath + fileNodes[i].ParentNode.Attributes["path"].Value.Substring(1) + fileNodes[i].ParentNode.Attributes["name"].Value);
                var driverInfInfo = new DriverInfInfo(_driverPackageXml, fileNodes[i].ParentNode, this._operatingSystems);  // operatingSystems is a hashSet of OperatingSystemsV2 values.
                driverInfInfo.Process();
            }

            SignabilityEvent(0, fileNodes.Count, fileNodes.Count, "Finished processing INFs");
            _status = DriverPackageStatus.DriverInfsProcessed;
        }

        /// <summary>
        /// Collects distinct hardware IDs, in order of first appearance, from every model-section
        /// item of every parsed INF.
        /// </summary>
        private StringCollection GetHardwareIds()
        {
            string hardwareId;
            DriverInfStringsUtility driverInfStringsUtility;
            var hardwareIds = new StringCollection();
            var modelSectionItemNodes = _driverPackageXml.SelectNodes("/driverPackage/file/inf/section[@type=\"models\"]/item");

            foreach (XmlNode infModelSectionItemNode in modelSectionItemNodes)
            {
                // The item's parent is the section, and the section's parent is the inf element
                // whose strings resolve the tokens.
                driverInfStringsUtility = new DriverInfStringsUtility(infModelSectionItemNode.ParentNode.ParentNode);

                // Item [#1] is the friendly name.
                for (int i = 1; i < infModelSectionItemNode.ChildNodes.Count; i++)
                {
                    // Stars are removed before token resolution and validation.
                    // StringCollection.Contains compares case-sensitively, so two IDs that differ
                    // only in case are both kept.
                    hardwareId = infModelSectionItemNode.ChildNodes[i].InnerText.Replace("*", string.Empty);
                    hardwareId = driverInfStringsUtility.ResolveTokens(hardwareId);

                    if (DriverPackageInfo.IsHardwareIdValid(hardwareId) && !hardwareIds.Contains(hardwareId))
                    {
                        hardwareIds.Add(hardwareId);
                    }
                }
            }

            return hardwareIds;
        }

        /// <summary>
        /// Raises SignabilityStatus only when a handler is attached; the args constructor takes
        /// maximum before current, unlike this method's parameters.
        /// </summary>
        private void SignabilityEvent(int minimum, int current, int maximum, string message)
        {
            var e = new SubmissionEventArgs(minimum, maximum, current, message);

            if (SignabilityStatus != null)
            {
                SignabilityStatus(this, e);
            }
        }

        /// <summary>
        /// Order matters: PrepareDriverPackage steps through the first four values in sequence.
        /// </summary>
        private enum DriverPackageStatus
        {
            Initialized = 0,
            CacheCreated,
            DriverInfsParsed,
            DriverInfsProcessed,
            Disposed
        }
    }
}
