namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;

    /// <summary>
    /// Processes INF XML documents to...
    /// <list type="bullet">
    ///   <item><description>determine install sections supported for each operating system</description></item>
    ///   <item><description>annotate INF folder and child file nodes with <c>operatingSystems</c> attributes</description></item>
    ///   <item><description>virtualize destination paths for Copyfiles files</description></item>
    ///   <item><description>annotate files with <c>catalog</c> nodes based on the CatalogFile* directives</description></item>
    /// </list>
    /// </summary>
    internal class DriverInfInfo
    {
        /// <summary>
        /// Constant to use for the amd64 platform extension.
        /// </summary>
        private const string Amd64PlatformExtension = ".ntamd64";

        /// <summary>
        /// Constant to use for the ia64 platform extension.
        /// </summary>
        private const string IA64PlatformExtension = ".ntia64";

        /// <summary>
        /// Constant to use for the x86 platform extension.
        /// </summary>
        private const string X86PlatformExtension = ".ntx86";

        /// <summary>
        /// Constant to use for the nt platform extension.
        /// </summary>
        private const string NTPlatformExtension = ".nt";

        /// <summary>
        /// Constant to use for the arm platform extension.
        /// </summary>
        private const string ArmPlatformExtension = ".ntarm";

        /// <summary>
        /// Constant to use for the arm64 platform extension.
        /// </summary>
        private const string Arm64PlatformExtension = ".ntarm64";

        /// <summary>
        /// Constant to use for the amd64 platform extension in SourceDisks* sections.
        /// </summary>
        private const string SourceDisksAmd64PlatformExtension = ".amd64";

        /// <summary>
        /// Constant to use for the ia64 platform extension in SourceDisks* sections.
        /// </summary>
        private const string SourceDisksIA64PlatformExtension = ".ia64";

        /// <summary>
        /// Constant to use for the x86 platform extension in SourceDisks* sections.
        /// </summary>
        private const string SourceDisksX86PlatformExtension = ".x86";

        /// <summary>
        /// Constant to use for the arm platform extension in SourceDisks* sections.
        /// </summary>
        private const string SourceDisksARMPlatformExtension = ".arm";

        /// <summary>
        /// Constant to use for the arm64 platform extension in SourceDisks* sections.
        /// </summary>
        private const string SourceDisksARM64PlatformExtension = ".arm64";

        /// <summary>
        /// An XPath location path (child axis) to the version section node
        /// </summary>
        private const string XPathVersionSection = "section[@name=\"version\"]";

        /// <summary>
        /// References the parent directory.
        /// </summary>
        private static readonly string ParentFolderIndicator = Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar;

        /// <summary>
        /// References the current directory.
        /// </summary>
        private static readonly string CurrentFolderIndicator = Path.DirectorySeparatorChar + "." + Path.DirectorySeparatorChar;

        /// <summary>
        /// Represents the maximum size of the list of split install sections.  When that list is larger
        /// than this number, it is partitioned into lists of this size.
        /// </summary>
        private const int InstallSectionPartitionSize = 1000;

        /// <summary>
        /// <c>DriverPackage</c> element (root element)
        /// </summary>
        private XmlDocument driverPackageXml;

        /// <summary>
        /// <c>HWWF:INF</c> element
        /// </summary>
        private XmlNode driverInfXml;

        /// <summary>
        /// Resolves <c>%strings%</c> tokens in the contents of the inf file and in strings after processing
        /// </summary>
        private DriverInfStringsUtility stringsUtility;

        /// <summary>
        /// The catalog file names keyed by full path containing the platforms supported by the catalog for installation
        /// </summary>
        private ListDictionary catalogFileNames;

        private string directorySeparatorChar;

        private string multipleDirectorySeparatorChars;

        private bool foundIA64SdfSection;
        private bool foundAmd64SdfSection;
        private bool foundX86SdfSection;
        private bool foundARMSdfSection;
        private bool foundARM64SdfSection;
        private bool foundSdfSection;

        private bool foundIA64SdnSection;
        private bool foundAmd64SdnSection;
        private bool foundX86SdnSection;
        private bool foundARMSdnSection;
        private bool foundARM64SdnSection;
        private bool foundSdnSection;

        private ListDictionary xPathSourceDisks;

        /// <summary>
        /// The absolute path to the INF file
        /// </summary>
        private string infAbsolutePath;

        /// <summary>
        /// The relative path to the INF file
        /// </summary>
        private string infRelativePath;

        /// <summary>
        /// The operating systems to which the INF applies.
        /// </summary>
        private ISet<OperatingSystemsV2> operatingSystems;

        /// <summary>
        /// The default destination directory.
        /// </summary>
        private string defaultDestinationDirs;

        /// <summary>
        /// Initializes a new instance of the <see cref="DriverInfInfo"/> class.
        /// </summary>
        /// <param name="driverPackageXml">
        /// The entire driver package context (includes the HWWF:DriverPackage element node)
        /// </param>
        /// <param name="infFileNode">the XmlNode that represents the INF file and its path</param>
        /// <param name="operatingSystems">The operating systems.</param>
        public DriverInfInfo(XmlDocument driverPackageXml, XmlNode infFileNode, ISet<OperatingSystemsV2> operatingSystems)
        {
            // Stored as strings so they can be used with the string overloads of IndexOf and
            // Replace in SimplifyPath.
            this.directorySeparatorChar = Path
                                                    .DirectorySeparatorChar
                                                    .ToString(CultureInfo.InvariantCulture);

            this.multipleDirectorySeparatorChars = Path
                                                    .DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)
                                                 + Path
                                                    .DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);

            // The INF element is the first child of the package file node. The parent node
            // supplies the path and name attributes.
            this.driverInfXml = infFileNode.FirstChild;
            this.operatingSystems = operatingSystems;
            this.driverPackageXml = driverPackageXml;
            this.xPathSourceDisks = new ListDictionary();
        }

        /// <summary>
        /// An enumeration type that indicates classes of install sections for partitioning purposes
        /// </summary>
        private enum InstallSectionType
        {
            DefaultInstall = 0,
            ClassInstall32 = 1,
            DeviceDriver = 2,
            DeviceDriverCoInstaller = 3
        }

        /// <summary>
        /// Determines whether [the specified path] is a valid driver INF.
        /// </summary>
        /// <param name="path">The path to file being validated.</param>
        /// <param name="infXml">Xml representation of the inf file.</param>
        /// <returns>Bool indicating whether this file is a driver INF or not</returns>
        public static bool IsDriverInf(string path, out string infXml)
        {
            bool isDriverInf = false;

            infXml = string.Empty;
            try
            {
                using (InfReader infReader = new InfReader(path, true))
                {
                    if (infReader.Read())
                    {
                        infXml = infReader.ReadOuterXml();
                    }
                }
            }
            catch (ParsingException)
            {
            }

            if (infXml.Length > 0)
            {
                // Everything is lowercased so the lowercase section and key names in the XPath
                // queries below match whatever case the INF used.
                infXml = infXml.ToLowerInvariant();

                XmlDocument infXmlDoc = new XmlDocument();
                infXmlDoc.LoadXml(infXml);

                // [Version] section
                XmlNode versionSection = infXmlDoc.FirstChild.SelectSingleNode(XPathVersionSection);

                if (versionSection != null)
                {
                    // A driver INF needs a Signature, a Class or ClassGuid, and either a
                    // Manufacturer section or some DefaultInstall section.
                    isDriverInf = versionSection.SelectSingleNode("item[@key=\"signature\"]") != null
                        && versionSection.SelectSingleNode("item[@key=\"class\" or @key=\"classguid\"]") != null
                        && infXmlDoc.FirstChild.SelectSingleNode("section[@name=\"manufacturer\" or @name=\"defaultinstall\" or @name=\"defaultinstall.nt\" or @name=\"defaultinstall.ntx86\" or @name=\"defaultinstall.ntia64\" or @name=\"defaultinstall.ntamd64\" or @name=\"defaultinstall.ntarm\" or @name=\"defaultinstall.ntarm64\"]") != null;
                }
            }

            return isDriverInf;
        }

        /// <summary>
        /// Determines whether [the specified inf name] is an inbox driver INF.
        /// </summary>
        /// <param name="infName">Name of the inf of interest</param>
        /// <returns>whether the INF is an inbox driver INF</returns>
        public static bool IsInboxDriverInf(string infName)
        {
            return GetInboxDriverInf(infName) != null;
        }

        /// <summary>
        /// Validates inbox driver inf usage
        /// </summary>
        /// <param name="driverPackageDoc">The entire driver package context (includes the HWWF:DriverPackage element node)</param>
        /// <param name="cachePath">The full path to the driver package</param>
        /// <param name="infName">Name of the inf of interest</param>
        /// <param name="validationFailureMessage">A message describing the validation failure</param>
        /// <returns>whether the INF passes validation for being included as an inbox driver INF</returns>
        public static bool ValidateInboxDriverInf(XmlDocument driverPackageDoc, string cachePath, string infName, out string validationFailureMessage)
        {
            InboxDriverInf inboxDriverInf = GetInboxDriverInf(infName);
            if (null == inboxDriverInf)
            {
                // Callers must check IsInboxDriverInf first. A name that is not in the list throws
                // instead of returning false.
                throw new SubmissionBuilderException(ErrorCode.InfNotInboxDriverInf, string.Format(CultureInfo.InvariantCulture, "{0} is not an inbox driver inf", infName));
            }

            validationFailureMessage = string.Empty;

            foreach (string catFileName in inboxDriverInf.CatFileNames)
            {
                bool fileFound = false;

                // The catalog name is compared case-sensitively and only against top-level files
                // of the package.
                foreach (XmlNode fileNode in driverPackageDoc.SelectNodes(string.Format(CultureInfo.InvariantCulture, "/driverPackage/file[@name=\"{0}\"]", catFileName)))
                {
                    fileFound = true;

                    // Found.  There should only be one <file> element named catFileName, but just in case
                    break;
                }

                if (false == fileFound)
                {
                    // This stops at the first missing catalog, so the message names only that one.
                    validationFailureMessage = string.Format(CultureInfo.InvariantCulture, "{0} not found in driver package folder for {1} inbox driver package - you must include the Microsoft-signed security catalog file {0} for {1} in your driver package", catFileName, infName);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Processes the wrapped INF XML document
        /// </summary>
        /// <remarks>
        /// Creates operatingSystems attributes and with them the default operatingSystems attribute for the wrapped
        /// INF file and child file elements referenced in copy and add file directives in install sections.
        /// </remarks>
        public void Process()
        {
            // initialize the default destination directory from the DestinationDirs section
            this.defaultDestinationDirs = this.FindDestinationDirectory("defaultdestdir");

            // initialize the utility that resolves %strings% tokens
            this.stringsUtility = new DriverInfStringsUtility(this.driverInfXml);

            // initialize INF path variables
            this.infRelativePath = this.driverInfXml.ParentNode.Attributes["path"].Value;
            // The absolute path joins the package root without its trailing separator to the
            // relative INF path, which this code uses with a leading separator.
            this.infAbsolutePath = this.driverPackageXml.FirstChild.Attributes["path"].Value.TrimEnd(Path.DirectorySeparatorChar) + this.infRelativePath;

            // Mark source disk name and file sections
            this.MarkSourceDisksSections(true);
            // Both kinds of SourceDisks sections must be marked before ProcessCopyFiles runs. The
            // found* flags drive CreateSourceDisksSectionXPath, and each section's
            // operatingSystems attribute is read by ParseV2 during copy processing.
            this.MarkSourceDisksSections(false);

            // create a list of class install32, default install, and device driver install sections with platform-specific qualification
            ICollection<string> installSectionNames = new List<string>();
            // ClassInstall32 and DefaultInstall names do not depend on the INF, so they use empty
            // section names. Device driver sections are found through the Manufacturer section.
            this.MarkInstallSections(installSectionNames, InstallSectionType.ClassInstall32, string.Empty);
            this.MarkInstallSections(installSectionNames, InstallSectionType.DefaultInstall, string.Empty);
            this.MarkDeviceDriverInstallSections(installSectionNames);

            // build a dictionary of catalog file names mapped to the operating systems that they indicate the INF supports
            this.BuildCatalogFileNameDictionary();

            // make the INF file apply to all operating systems
            this.AppendAttribute(this.driverInfXml.ParentNode, "operatingSystems", OperatingSystemsV2.All);

            // the INF file keeps its own name as its destination name
            this.AppendAttribute(this.driverInfXml.ParentNode, "destinationName", this.driverInfXml.ParentNode.Attributes["name"].Value);

            // include the INF file in the catalogs for the INF file itself
            this.IncludeFileInCatalogs(this.driverInfXml.ParentNode, OSUtility.GetOperatingSystemList(OperatingSystemsV2.All));

            // Partitioning only changes how many XPath queries run. Each partition is handled the
            // same way, because ProcessCopyFiles looks up each install section independently.
            if (installSectionNames.Count > InstallSectionPartitionSize)
            {
                // very large lists of install section names produce very large XPath queries, so partition the
                // collection and process each subcollection independently
                IEnumerable<IEnumerable<string>> splitInstallSectionNames = PartitionStringCollection(installSectionNames, InstallSectionPartitionSize);

                foreach (IEnumerable<string> currentInstallSectionNamesPartition in splitInstallSectionNames)
                {
                    this.ProcessCopyFiles(currentInstallSectionNamesPartition);
                }
            }
            else
            {
                this.ProcessCopyFiles(installSectionNames);
            }

            // annotate how signature attributes must be applied based on directives in the inf file.
            this.MarkUpFilesWithSignatureAttributes();
        }

        /// <summary>
        /// Tries parsing the attribute from string
        /// </summary>
        /// <param name="attributeString">file attribute string from the Inf file</param>
        /// <param name="attribute">the name of the file attribute that we have successfully parsed</param>
        /// <returns>a boolean value indicating whether the attribute string was successfully parsed</returns>
        private static bool TryParseAttributeType(string attributeString, out string attribute)
        {
            attribute = string.Empty;

            if (String.IsNullOrEmpty(attributeString))
            {
                return false;
            }

            // Split strings are of the form "SignatureAttributes.[attributeName]" where [attributeName] maybe Sha2, Authenticode etc.
            string[] splitString = attributeString.Split(new char[] { '.' });

            // the above string should be exactly 2 tokens of the form above
            if (splitString.Length != 2)
            {
                return false;
            }

            // the first token should be SignatureAttributes (case insensitive)
            if (!string.Equals(splitString[0], @"SignatureAttributes", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // check we get a valid non-empty second token
            if (String.IsNullOrEmpty(splitString[1]))
            {
                return false;
            }

            attribute = splitString[1];
            return true;
        }

        /// <summary>
        /// Gets the inbox driver inf.
        /// </summary>
        /// <param name="infName">Name of the inf.</param>
        /// <returns>the InboxDriverInf object for the given inf name.</returns>
        private static InboxDriverInf GetInboxDriverInf(string infName)
        {
            foreach (var inboxDriverInf in InboxDriverInf.List)
            {
                if (string.Equals(infName, inboxDriverInf.InfFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return inboxDriverInf;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the collection elements to new smaller collections
        /// </summary>
        /// <param name="collectionToPartition">
        /// The collection to partition.
        /// </param>
        /// <param name="partitionMaxSize">
        /// The max size of an individual paritioned collection.
        /// </param>
        /// <returns>
        /// A collection of the split smaller collections.
        /// </returns>
        private static IEnumerable<IEnumerable<string>> PartitionStringCollection(IEnumerable<string> collectionToPartition, int partitionMaxSize)
        {
            ICollection<IEnumerable<string>> paritionedStringCollection = new List<IEnumerable<string>>();
            List<string> fullCollection = collectionToPartition.ToList();
            int fullCollectionLength = fullCollection.Count;

            int currentIndex = 0;
            // Each full partition is cut while more than one partition's worth of items remains.
            // For example, 2500 items at size 1000 give [0,1000) and [1000,2000), then the
            // remainder [2000,2500) below. 2000 items give exactly two lists of 1000. The method
            // is only called when the count exceeds the size, so the last list is never empty.
            while (currentIndex < (fullCollectionLength - partitionMaxSize))
            {
                paritionedStringCollection.Add(fullCollection.GetRange(currentIndex, partitionMaxSize));
                currentIndex += partitionMaxSize;
            }

            // add the last partition - note this one may be a smaller number of elements
            paritionedStringCollection.Add(fullCollection.GetRange(currentIndex, fullCollectionLength - currentIndex));

            return paritionedStringCollection;
        }

        /// <summary>
        /// Gets the install section name format.
        /// </summary>
        /// <param name="installSectionType">
        /// Constant of type <see cref="DriverInfInfo.InstallSectionType"/>
        /// </param>
        /// <param name="installSectionName">
        /// Name of the install section (not used for DefaultInstall or ClassInstall32 names).
        /// </param>
        /// <returns>
        /// a format string including a <c>{0}</c> placeholder for the platform extension of install section names.
        /// </returns>
        /// <exception cref="System.ArgumentOutOfRangeException">installSectionType - Unexpected installation section type.</exception>
        private static string GetInstallSectionNameFormat(DriverInfInfo.InstallSectionType installSectionType, string installSectionName)
        {
            string formatString;

            switch (installSectionType)
            {
                case DriverInfInfo.InstallSectionType.DefaultInstall:
                    formatString = "defaultinstall{0}";
                    break;
                case DriverInfInfo.InstallSectionType.ClassInstall32:
                    formatString = "classinstall32{0}";
                    break;
                case DriverInfInfo.InstallSectionType.DeviceDriver:
                    formatString = EncodeForStringFormat(installSectionName) + "{0}";
                    break;
                case DriverInfInfo.InstallSectionType.DeviceDriverCoInstaller:
                    formatString = EncodeForStringFormat(installSectionName) + "{0}.coinstallers";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("installSectionType", installSectionType, "Unexpected installation section type.");
            }

            return formatString;
        }

        /// <summary>
        /// Escapes braces so that the text can be used literally inside a format string.
        /// </summary>
        /// <param name="format">The text to escape.</param>
        /// <returns>The text with each brace doubled.</returns>
        private static string EncodeForStringFormat(string format)
        {
            return format.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Gets the part of the xpath query that selects one or more copy files directives in the specified install 
        /// sections.
        /// </summary>
        /// <param name="installSectionNames">
        /// The names of the install sections to search
        /// </param>
        /// <returns>
        /// An XPath query part that selects from INF items having key <c>CopyFiles</c> directly under a <c>section</c>
        /// element having either of the specified names.
        /// </returns>
        private static string CreateCopyFilesDirectivesXPath(IEnumerable<string> installSectionNames)
        {
            // "section[@name='installsectionname' or @name='installsectionname.foo' or ...]/item[@key='copyfiles']"
            StringBuilder copyfilesNodeXPath = new StringBuilder(256);

            if (installSectionNames.Count() > 0)
            {
                copyfilesNodeXPath.Append("section[");
                foreach (string installSectionName in installSectionNames)
                {
                    copyfilesNodeXPath.Append("@name=\"");
                    copyfilesNodeXPath.Append(installSectionName);
                    copyfilesNodeXPath.Append("\" or ");
                }

                copyfilesNodeXPath.Remove(copyfilesNodeXPath.Length - 4, 4);
                copyfilesNodeXPath.Append("]/item[@key=\"copyfiles\"]");
            }

            return copyfilesNodeXPath.ToString();
        }

        /// <summary>
        /// Parse a section item that identifies a file to be copied.  
        /// </summary>
        /// <param name="fileListSectionItem">the file list section item that we are trying to parse</param>
        /// <param name="destinationFileName">On output, the destination file name.</param>
        /// <param name="sourceFileName">On output, the source file name.</param>
        /// <param name="fileCopyflag">On output, the file copy flag integer value.</param>
        private static void ParseFileListSectionItem(XmlNode fileListSectionItem, out string destinationFileName, out string sourceFileName, out int fileCopyflag)
        {
            // Destination and source file names are mandatory, however only the destination may be mentioned.
            destinationFileName = fileListSectionItem.ChildNodes.Count > 0 ? fileListSectionItem.ChildNodes[0].InnerText : string.Empty;
            sourceFileName = fileListSectionItem.ChildNodes.Count > 1 ? fileListSectionItem.ChildNodes[1].InnerText : string.Empty;

            // Determine the optional file copy flag.
            if (fileListSectionItem.ChildNodes.Count > 3 && fileListSectionItem.ChildNodes[3].InnerText.Length > 0)
            {
                string fileCopyString = fileListSectionItem.ChildNodes[3].InnerText;

                try
                {
                    // a value containing an 'x' is hexadecimal
                    if (fileCopyString.IndexOf('x') >= 0)
                    {
                        fileCopyflag = Convert.ToInt32(fileCopyString, 16);
                    }
                    else
                    {
                        fileCopyflag = Convert.ToInt32(fileCopyString, 10);
                    }
                }
                catch (FormatException)
                {
                    // The value is invalid.
                    fileCopyflag = 0;
                }
            }
            else
            {
                // The file copy flag is optional.
                fileCopyflag = 0;
            }

            // Always have a source name.  If it is missing or empty and we have a destination name, map the 
            // destination by replacing the last character with an '_'.
            if (sourceFileName.Length == 0 && destinationFileName.Length > 0)
            {
                // Get the index after the period
                int extensionDotIndex = destinationFileName.LastIndexOf('.') + 1;
                // LastIndexOf returns -1 when there is no dot, so the index here is 0 exactly when
                // the name has no extension.
                if (extensionDotIndex > 0)
                {
                    // Destination file has an extension
                    if (destinationFileName.Length - extensionDotIndex < 3)
                    {
                        // The extension is less than 3 chars - simply append '_'
                        sourceFileName = destinationFileName + "_";
                    }
                    else
                    {
                        // The extension is at least 3 chars long - drop the last char and append '_'
                        sourceFileName = destinationFileName.Substring(0, destinationFileName.Length - 1) + "_";
                    }
                }
                else
                {
                    // The destination file doesn't have an extension - append a '.' and '_' to the destination file
                    sourceFileName = destinationFileName + "._";
                }
            }
        }

        /// <summary>
        /// Parse an item from the SourceDisksFiles section to get the disk identification and subdirectory.
        /// </summary>
        /// <param name="sourceDisksFilesItem">the sourceDisksFilesItem that we are trying to parse</param>
        /// <param name="diskId">the disk identification of the item that we have just parsed</param>
        /// <param name="subdirectory">the corresponding directory of the item that we have just parsed</param>
        private static void ParseSourceDisksFilesItem(XmlNode sourceDisksFilesItem, out string diskId, out string subdirectory)
        {
            diskId = sourceDisksFilesItem.ChildNodes.Count > 0 ? sourceDisksFilesItem.ChildNodes[0].InnerText : string.Empty;
            subdirectory = sourceDisksFilesItem.ChildNodes.Count > 1 ? sourceDisksFilesItem.ChildNodes[1].InnerText : string.Empty;
        }

        /// <summary>
        /// Extracts the path from the SourceDiskNamesSection Item Node.
        /// </summary>
        /// <param name="sourceDisksNamesItem">The source disks names item node.</param>
        /// <param name="path">On output, the path retrieved from this node.</param>
        private static void ParseSourceDisksNamesItem(XmlNode sourceDisksNamesItem, out string path)
        {
            // path is the 4th token:
            // <source disk name> = <disk description>, <(option) disk tag>, <(option) CABinet file name>, <(option) source path>
            path = sourceDisksNamesItem.ChildNodes.Count > 3 ? sourceDisksNamesItem.ChildNodes[3].InnerText : string.Empty;
        }

        /// <summary>
        /// Creates the XML element path for a file contained in a particular source file folder and matching
        /// the specified destination file name and archive 
        /// </summary>
        /// <param name="destinationFileName">the expected destination file name</param>
        /// <param name="sourceFileName">the expected source file name</param>
        /// <param name="path">the path to the source file folder</param>
        /// <param name="isInCabinet">Indicates whether we have a cabinet file containing the file we are trying to locate. 
        /// If so, add an additional selector to the file path to indicate that added search.</param>
        /// <returns>
        /// An XPath query that selects file elements having the specified names and path
        /// </returns>
        private static string CreatePhysicalFileXPath(string destinationFileName, string sourceFileName, string path, bool isInCabinet)
        {
            // "<prefix>file[(@name=\"<destinationFileName>\" or @name=\"<sourceFileName>\" [or @name=\"<compressed sourceFileName>\"]) and (@path=\"<path>\")]"
            StringBuilder filePath = new StringBuilder(256);
            // Cabinet contents are looked up as file elements nested under any file element,
            // anywhere in the package. Loose files are direct children of driverPackage.
            if (isInCabinet)
            {
                // Compute the xPath for files in decompressed form
                filePath.Append(".//file/file[(@name=\"");
            }
            else
            {
                filePath.Append("driverPackage/file[(@name=\"");
            }

            filePath.Append(destinationFileName);
            filePath.Append("\" or @name=\"");
            filePath.Append(sourceFileName);
            // A source name not already ending in "_" also matches its compressed form. For
            // example, source "driver.sys" matches "driver.sys" or "driver.sy_". This relies on
            // sourceFileName being non-empty, which ParseFileListSectionItem ensures whenever a
            // destination name exists.
            if (false == sourceFileName.EndsWith("_", StringComparison.OrdinalIgnoreCase))
            {
                filePath.Append("\" or @name=\"");
                filePath.Append(sourceFileName.Substring(0, sourceFileName.Length - 1));
                filePath.Append('_');
            }

            filePath.Append("\") and (@path=\"");
            filePath.Append(path);
            filePath.Append("\")]");
            return filePath.ToString();
        }

        /// <summary>
        /// Appends an attribute to the specified node having the named attribute and value specified
        /// </summary>
        /// <param name="node">the XmlNode to which to add the attribute</param>
        /// <param name="key">the name of the attribute</param>
        /// <param name="value">the value of the attribute</param>
        private void AppendAttribute(XmlNode node, string key, object value)
        {
            // XmlAttributeCollection.Append removes an existing attribute with the same name
            // before appending. Calling this twice for one key therefore replaces the value
            // instead of duplicating it, and the accumulation logic elsewhere depends on that.
            XmlAttribute newAttribute = this.driverPackageXml.CreateAttribute(key);
            // Enum and bool values are stored through ToString, so OperatingSystemsV2 values
            // become their names and bool.TrueString becomes "True".
            newAttribute.Value = value.ToString();
            node.Attributes.Append(newAttribute);
        }

        /// <summary>
        /// Builds the <see cref="catalogFileNames"/> dictionary containing all catalog file names listed in the INF
        /// and their corresponding accepted platforms after resolving Strings section tokens to values.
        /// </summary>
        private void BuildCatalogFileNameDictionary()
        {
            // platform-specific version entries take precedence over generic version entries
            XmlNode catalogFileNode;
            XmlNode versionItem = this.driverInfXml.SelectSingleNode(XPathVersionSection);

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile\"]");
            string catalogFile = catalogFileNode == null ? string.Empty : catalogFileNode.FirstChild.InnerText;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.nt\"]");
            string catalogFileNT = catalogFileNode == null ? string.Empty : catalogFileNode.FirstChild.InnerText;

            // A .nt catalog entry overrides the undecorated one as the fallback. Each
            // platform-specific entry overrides that fallback for its platform, and an empty value
            // leaves that platform without a catalog.
            string fallbackCatalogFile = catalogFileNT.Length == 0 ? catalogFile : catalogFileNT;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.ntx86\"]");
            string catalogFileNTX86 = catalogFileNode == null ? fallbackCatalogFile : catalogFileNode.FirstChild.InnerText;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.ntia64\"]");
            string catalogFileNTIA64 = catalogFileNode == null ? fallbackCatalogFile : catalogFileNode.FirstChild.InnerText;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.ntamd64\"]");
            string catalogFileNTAMD64 = catalogFileNode == null ? fallbackCatalogFile : catalogFileNode.FirstChild.InnerText;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.ntarm\"]");
            string catalogFileNTARM = catalogFileNode == null ? fallbackCatalogFile : catalogFileNode.FirstChild.InnerText;

            catalogFileNode = versionItem.SelectSingleNode("item[@key=\"catalogfile.ntarm64\"]");
            string catalogFileNTARM64 = catalogFileNode == null ? fallbackCatalogFile : catalogFileNode.FirstChild.InnerText;

            // dictionary of catalog file names mapped to sets of the operating systems they support per the INF
            Dictionary<string, ISet<OperatingSystemsV2>> catalogFileAndOperatingSystemsDictionary = new Dictionary<string, ISet<OperatingSystemsV2>>();

            // One catalog named for several platforms gets the union of their OS sets. For
            // example, if x86 and amd64 both fall back to "drv.cat", it maps to AllX86 and AllX64.
            if (catalogFileNTX86.Length > 0)
            {
                catalogFileAndOperatingSystemsDictionary.Add(catalogFileNTX86, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86));
            }

            if (catalogFileNTIA64.Length > 0)
            {
                if (catalogFileAndOperatingSystemsDictionary.ContainsKey(catalogFileNTIA64))
                {
                    catalogFileAndOperatingSystemsDictionary[catalogFileNTIA64] = OSUtility.Union(catalogFileAndOperatingSystemsDictionary[catalogFileNTIA64], OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64));
                }
                else
                {
                    catalogFileAndOperatingSystemsDictionary.Add(catalogFileNTIA64, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64));
                }
            }

            if (catalogFileNTAMD64.Length > 0)
            {
                if (catalogFileAndOperatingSystemsDictionary.ContainsKey(catalogFileNTAMD64))
                {
                    catalogFileAndOperatingSystemsDictionary[catalogFileNTAMD64] = OSUtility.Union(catalogFileAndOperatingSystemsDictionary[catalogFileNTAMD64], OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64));
                }
                else
                {
                    catalogFileAndOperatingSystemsDictionary.Add(catalogFileNTAMD64, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64));
                }
            }

            if (catalogFileNTARM.Length > 0)
            {
                if (catalogFileAndOperatingSystemsDictionary.ContainsKey(catalogFileNTARM))
                {
                    catalogFileAndOperatingSystemsDictionary[catalogFileNTARM] = OSUtility.Union(catalogFileAndOperatingSystemsDictionary[catalogFileNTARM], OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM));
                }
                else
                {
                    catalogFileAndOperatingSystemsDictionary.Add(catalogFileNTARM, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM));
                }
            }

            if (catalogFileNTARM64.Length > 0)
            {
                if (catalogFileAndOperatingSystemsDictionary.ContainsKey(catalogFileNTARM64))
                {
                    catalogFileAndOperatingSystemsDictionary[catalogFileNTARM64] = OSUtility.Union(catalogFileAndOperatingSystemsDictionary[catalogFileNTARM64], OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64));
                }
                else
                {
                    catalogFileAndOperatingSystemsDictionary.Add(catalogFileNTARM64, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64));
                }
            }

            // the catalog dictionary kept over the life of this DriverInfInfo instance and used when adding file elements to the driver package
            this.catalogFileNames = new ListDictionary();

            // copy the catalog file names from the above dictionary with tokens resolved
            foreach (string catalogFileName in catalogFileAndOperatingSystemsDictionary.Keys)
            {
                StringCollection resolvedCatalogFileNames;

                resolvedCatalogFileNames = this.stringsUtility.ResolveTokens(catalogFileName, true);

                foreach (string resolvedCatalogFileName in resolvedCatalogFileNames)
                {
                    // add the key as the fully qualified path to the catalog file
                    this.catalogFileNames.Add(Path.Combine(this.infAbsolutePath, resolvedCatalogFileName.TrimStart(Path.DirectorySeparatorChar)), catalogFileAndOperatingSystemsDictionary[catalogFileName]);
                }
            }
        }

        /// <summary>
        /// Finds the directory associated with a file list section in the DestinationDirs section.
        /// </summary>
        /// <param name="fileListSectionName">Name of the file list section.</param>
        /// <returns>
        /// A path to the destination directory, or an empty string if none is specified.
        /// </returns>
        private string FindDestinationDirectory(string fileListSectionName)
        {
            StringBuilder destinationDirectory = new StringBuilder(128);

            // The item's fields are joined with commas, for example a directory id and a
            // subdirectory become "11,drivers". An empty string means the section has no entry.
            XmlNode fileListSectionItem = this.driverInfXml.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "section[@name=\"destinationdirs\"]/item[@key=\"{0}\"]", fileListSectionName));

            if (fileListSectionItem != null)
            {
                for (int i = 0; i < fileListSectionItem.ChildNodes.Count; i++)
                {
                    if (i > 0)
                    {
                        destinationDirectory.Append(',');
                    }

                    destinationDirectory.Append(fileListSectionItem.ChildNodes[i].InnerText);
                }
            }

            return destinationDirectory.ToString();
        }

        /// <summary>
        /// Includes the file in the catalog.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="fileOperatingSystems">The file operatingSystems.</param>
        private void IncludeFileInCatalogs(XmlNode file, ISet<OperatingSystemsV2> fileOperatingSystems)
        {
            foreach (string catalogFileName in this.catalogFileNames.Keys)
            {
                XmlNode catalogFileNameElement = file.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "catalog[@name=\"{0}\"]", catalogFileName));

                if (null == catalogFileNameElement)
                {
                    catalogFileNameElement = this.driverPackageXml.CreateElement("catalog");
                    this.AppendAttribute(catalogFileNameElement, "name", catalogFileName);
                    file.AppendChild(catalogFileNameElement);
                }

                // Intersect the overall INF OS list with the OS list of the file and with the OS list for this catalog
                // since the OS list of the file may be more restrictive than the given catalog OS list and INF OS list.
                IEnumerable<OperatingSystemsV2> opSystems = OSUtility.Intersect(this.operatingSystems, fileOperatingSystems);

                // This can write an empty set, which keeps the catalog element but marks it as
                // applying to no operating system.
                opSystems = OSUtility.Intersect(opSystems, ((IEnumerable<OperatingSystemsV2>)this.catalogFileNames[catalogFileName]).SelectMany(t => OSUtility.GetOperatingSystemList(t)));
                this.AppendAttribute(catalogFileNameElement, "operatingSystems", OSUtility.ConvertToString(opSystems));
            }
        }

        /// <summary>
        /// Annotates the catalog and file elements of the driver package with the signature attributes declared in the INF.
        /// </summary>
        private void MarkUpFilesWithSignatureAttributes()
        {
            ICollection<string> globalAttributes = new Collection<string>();
            ICollection<string> generalFileAttributes = new Collection<string>();
            IDictionary<string, ICollection<string>> fileSpecificAttributes = new Dictionary<string, ICollection<string>>(StringComparer.OrdinalIgnoreCase);

            this.GetInfCatalogFiles(globalAttributes, generalFileAttributes, fileSpecificAttributes, this.driverInfXml);

            // Now locate the catalog elements in the package to set attributes
            XmlNodeList catalogFolderNodes = this.driverPackageXml.FirstChild.SelectNodes(Constants.XPathCatalogNodes);
            foreach (XmlNode catalogNode in catalogFolderNodes)
            {
                // always set the identification attribute
                this.AppendAttribute(catalogNode, "CatalogIdentifierAttribute", bool.TrueString);

                foreach (string globalAttribute in globalAttributes)
                {
                    // Only global attributes known to the mapping are written onto every catalog
                    // element.
                    if (Constants.GlobalInfAttributeToCatalogAttribute.ContainsKey(globalAttribute))
                    {
                        this.AppendAttribute(catalogNode, globalAttribute, bool.TrueString);
                    }
                }
            }

            foreach (XmlNode packageFile in this.driverPackageXml.SelectNodes(@"/driverPackage/file"))
            {
                // match the file by its name, or else by its decompressed name
                var fileName = packageFile.Attributes["name"].Value;

                ICollection<string> attributes;
                // The exact package name is tried first, then the decompressed name set during
                // copy processing. That is why this runs last in Process.
                if (fileSpecificAttributes.TryGetValue(fileName, out attributes))
                {
                    // We only emit the first attribute value to the driver package.
                    var attribute = attributes.FirstOrDefault();

                    if (!string.IsNullOrEmpty(attribute))
                    {
                        this.AppendAttribute(packageFile, "signatureAttribute", attribute);
                    }
                }
                else if (packageFile.Attributes["decompressedName"] != null)
                {
                    var decompressedFileName = packageFile.Attributes["decompressedName"].Value;

                    if (fileSpecificAttributes.TryGetValue(decompressedFileName, out attributes))
                    {
                        // We only emit the first attribute value to the driver package.
                        var attribute = attributes.FirstOrDefault();

                        if (!string.IsNullOrEmpty(attribute))
                        {
                            this.AppendAttribute(packageFile, "signatureAttribute", attribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the information about the Catalog Files from the inf
        /// </summary>
        /// <param name="globalAttributes">
        /// collection of global attributes to be populated from Inf
        /// </param>
        /// <param name="generalFileAttributes">
        /// collection of general file attributes to be populated from Inf
        /// </param>
        /// <param name="fileSpecificAttributes">
        /// collection of file specific file attributes to be populated from Inf
        /// </param>
        /// <param name="infNode">
        /// our copy of the Inf file for the driver package
        /// </param>
        private void GetInfCatalogFiles(ICollection<string> globalAttributes, ICollection<string> generalFileAttributes, IDictionary<string, ICollection<string>> fileSpecificAttributes, XmlNode infNode)
        {
            // Retrieve the drm level
            XmlNode drmLevelNode = infNode.SelectSingleNode("section/item[@key='drmlevel']");
            int drmLevel = -1;

            // DrmLevel is taken from any section, and only the first match counts. A non-numeric
            // value leaves it undefined.
            bool drmLevelIsDefined = (drmLevelNode != null) && int.TryParse(drmLevelNode.InnerText, out drmLevel);

            // first do the global section - note, there may be more than one of these sections
            XmlNodeList globalNodes = infNode.SelectNodes("section[starts-with(@name, 'signatureattributes.')]/item[@key]");
            foreach (XmlNode globalAttributesNode in globalNodes)
            {
                string globalKey = globalAttributesNode.Attributes["key"].Value;

                foreach (XmlNode globalValueNode in globalAttributesNode)
                {
                    if (Constants.GlobalInfAttributeToCatalogAttribute.ContainsKey(globalKey))
                    {
                        bool globalValue;
                        // Only "true" or "false" in any case are accepted. True values are
                        // collected, false values are ignored, and anything else throws.
                        if (bool.TryParse(globalValueNode.InnerText, out globalValue))
                        {
                            if (globalValue)
                            {
                                globalAttributes.Add(globalKey);
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Inf signature attribute {0} must be 'true' or 'false", globalKey);
                        }
                    }
                }
            }

            // Now the file specific attributes
            XmlNodeList fileNodes = infNode.SelectNodes("section[@name = 'signatureattributes']/item[@key]");
            foreach (XmlNode fileAttributesNode in fileNodes)
            {
                string fileKey = fileAttributesNode.Attributes["key"].Value;
                ICollection<string> orCombinedAttributes = new List<string>();
                foreach (XmlNode fileValueNode in fileAttributesNode)
                {
                    string attributeString = fileValueNode.InnerText;

                    // The DRM attribute is turned into "drmlevel" plus the level, for example
                    // "drmlevel1300". It requires a parsable DrmLevel.
                    if (attributeString.Equals("signatureattributes.drm", StringComparison.OrdinalIgnoreCase))
                    {
                        if (drmLevelIsDefined)
                        {
                            orCombinedAttributes.Add("drmlevel" + Convert.ToString(drmLevel));
                        }
                        else
                        {
                            throw new FormatException(string.Format("Inf does not contain a definition for drm attribute but uses it for file: {0}", fileKey));
                        }
                    }
                    else  // Parse and add the attribute to the list
                    {
                        string attribute;

                        if (!TryParseAttributeType(attributeString, out attribute))
                        {
                            throw new ArgumentException(string.Format("AttributeString {0} must be in the form 'signatureattributes.attributetype' ", attributeString));
                        }

                        orCombinedAttributes.Add(attribute);
                    }
                }

                // Don't allow multiple signature attributes to replace the first entry!
                if (!fileSpecificAttributes.ContainsKey(fileKey))
                {
                    fileSpecificAttributes.Add(fileKey, orCombinedAttributes);
                }
            }
        }

        /// <summary>
        /// Locate and annotate the Sources Disk names and files section(s) in the Inf file
        /// </summary>
        /// <param name="isSourceDisksFilesSection">A boolean indicating whether we are currently trying to handle SourceDisksFiles section or SourceDisksNames</param>
        private void MarkSourceDisksSections(bool isSourceDisksFilesSection)
        {
            XmlNodeList sourceDisksSections;
            string sourceDisksSectionXPathFormat =
                string.Format(
                    CultureInfo.InvariantCulture,
                    "section[@name=\"{0}\"]",
                    isSourceDisksFilesSection ? "sourcedisksfiles{0}" : "sourcedisksnames{0}");

            // there may be platform-specific and generic SourceDisks sections:
            // tag the platform-specific sections first...
            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, SourceDisksARM64PlatformExtension));
            if (0 < sourceDisksSections.Count)
            {
                if (true == isSourceDisksFilesSection)
                {
                    this.foundARM64SdfSection = true;
                }
                else
                {
                    this.foundARM64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OperatingSystemsV2.AllARM64);
                }
            }

            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, SourceDisksARMPlatformExtension));
            if (0 < sourceDisksSections.Count)
            {
                if (true == isSourceDisksFilesSection)
                {
                    this.foundARMSdfSection = true;
                }
                else
                {
                    this.foundARMSdnSection = true;
                }

                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OperatingSystemsV2.AllARM);
                }
            }

            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, SourceDisksIA64PlatformExtension));
            if (0 < sourceDisksSections.Count)
            {
                if (true == isSourceDisksFilesSection)
                {
                    this.foundIA64SdfSection = true;
                }
                else
                {
                    this.foundIA64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OperatingSystemsV2.AllIA64);
                }
            }

            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, SourceDisksAmd64PlatformExtension));
            if (0 < sourceDisksSections.Count)
            {
                if (true == isSourceDisksFilesSection)
                {
                    this.foundAmd64SdfSection = true;
                }
                else
                {
                    this.foundAmd64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OperatingSystemsV2.AllX64);
                }
            }

            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, SourceDisksX86PlatformExtension));
            if (0 < sourceDisksSections.Count)
            {
                if (true == isSourceDisksFilesSection)
                {
                    this.foundX86SdfSection = true;
                }
                else
                {
                    this.foundX86SdnSection = true;
                }

                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OperatingSystemsV2.AllX86);
                }
            }

            // ...and then the generic section
            sourceDisksSections = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, sourceDisksSectionXPathFormat, string.Empty));

            // Compute the list of OSs where this section is used
            if (0 < sourceDisksSections.Count)
            {
                ISet<OperatingSystemsV2> operatingSystems = new HashSet<OperatingSystemsV2>();

                // The generic section applies only to platforms that have no platform-specific
                // section of the same kind. For example, if only sourcedisksfiles.amd64 exists,
                // the generic sourcedisksfiles covers ARM64, ARM, IA64 and x86, but not x64.
                if (isSourceDisksFilesSection ? !this.foundARM64SdfSection : !this.foundARM64SdnSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64));
                }

                if (isSourceDisksFilesSection ? !this.foundARMSdfSection : !this.foundARMSdnSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM));
                }

                if (isSourceDisksFilesSection ? !this.foundIA64SdfSection : !this.foundIA64SdnSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64));
                }

                if (isSourceDisksFilesSection ? !this.foundAmd64SdfSection : !this.foundAmd64SdnSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64));
                }

                if (isSourceDisksFilesSection ? !this.foundX86SdfSection : !this.foundX86SdnSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86));
                }

                // foundSdfSection and foundSdnSection are set even when the computed set is empty.
                // CreateSourceDisksSectionXPath then still includes the generic section in its
                // query.
                if (isSourceDisksFilesSection)
                {
                    this.foundSdfSection = true;
                }
                else
                {
                    this.foundSdnSection = true;
                }
                
                foreach (XmlNode sourceDisksSection in sourceDisksSections)
                {
                    this.AppendAttribute(sourceDisksSection, "operatingSystems", OSUtility.ConvertToString(operatingSystems));
                }
            }
        }

        /// <summary>
        /// Annotates the installation sections with <c>operatingSystems</c> attributes and adds the names of the
        /// sections that apply to at least one operating system to an in/out parameter.
        /// </summary>
        /// <param name="installSectionNames">an output, mutable list to which to add install section names</param>
        /// <param name="installSectionType">
        /// indicates how to form the install section names, based on the <see cref="InstallSectionType"/> constant
        /// </param>
        /// <param name="installSectionName">
        /// the name of the device driver install section; not used for DefaultInstall and ClassInstall32 sections.
        /// </param>
        private void MarkInstallSections(ICollection<string> installSectionNames, InstallSectionType installSectionType, string installSectionName)
        {
            ISet<OperatingSystemsV2> operatingSystems;
            XmlNodeList installSectionNodes;
            
            // these Booleans record which platform-specific install sections exist, so that the less specific
            // sections only apply to the remaining platforms
            bool foundIA64Section = false;
            bool foundAmd64Section = false;
            bool foundX86Section = false;
            bool foundARMSection = false;
            bool foundARM64Section = false;
            bool foundNTSection = false;

            // Braces in a resolved section name are escaped so the later string.Format only fills
            // the {0} platform slot. Without that, a name containing "{" would throw
            // FormatException.
            string installSectionFormat = GetInstallSectionNameFormat(installSectionType, installSectionName);
            // The name format is embedded inside a second format. After this line, {0} still
            // stands for the platform extension, for example "mydev{0}.coinstallers" becoming
            // "mydev.ntamd64.coinstallers".
            string installSectionXPath = string.Format(CultureInfo.InvariantCulture, "section[@name=\"{0}\"]", installSectionFormat);

            // ARM64
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, Arm64PlatformExtension));
            if (installSectionNodes.Count > 0)
            {
                foundARM64Section = true;
                // Only the first matching node's name is recorded. Duplicate sections share a
                // name, and the CopyFiles XPath selects by name, so every duplicate is still
                // visited.
                installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OperatingSystemsV2.AllARM64);
                }
            }

            // ARM
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, ArmPlatformExtension));
            if (installSectionNodes.Count > 0)
            {
                foundARMSection = true;
                installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OperatingSystemsV2.AllARM);
                }
            }

            // IA64
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, IA64PlatformExtension));
            if (installSectionNodes.Count > 0)
            {
                foundIA64Section = true;
                installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OperatingSystemsV2.AllIA64);
                }
            }

            // AMD64
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, Amd64PlatformExtension));
            if (installSectionNodes.Count > 0)
            {
                foundAmd64Section = true;
                installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OperatingSystemsV2.AllX64);
                }
            }

            // X86
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, X86PlatformExtension));
            if (installSectionNodes.Count > 0)
            {
                foundX86Section = true;
                installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OperatingSystemsV2.AllX86);
                }
            }

            // NT - applies to every platform without a specific section
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, NTPlatformExtension));

            if (installSectionNodes.Count > 0)
            {
                foundNTSection = true;

                operatingSystems = new HashSet<OperatingSystemsV2>();

                if (!foundARM64Section)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64));
                }

                if (!foundARMSection)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM));
                }

                if (!foundIA64Section)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64));
                }

                if (!foundAmd64Section)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64));
                }

                if (!foundX86Section)
                {
                    operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86));
                }

                // An NT section whose platforms are all covered by specific sections is still
                // tagged, with an empty set, but is left out of the list. ProcessCopyFiles would
                // skip it anyway.
                if (operatingSystems.Any())
                {
                    installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);
                }

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OSUtility.ConvertToString(operatingSystems));
                }
            }

            // undecorated section - applies only when no NT section exists, to every platform without a specific section
            installSectionNodes = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, installSectionXPath, string.Empty));

            if (installSectionNodes.Count > 0)
            {
                // When an NT section exists, the undecorated section receives an empty OS set and
                // is not listed. NT takes priority over the undecorated name.
                operatingSystems = new HashSet<OperatingSystemsV2>();

                if (false == foundNTSection)
                {
                    if (!foundARM64Section)
                    {
                        operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64));
                    }

                    if (!foundARMSection)
                    {
                        operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM));
                    }

                    if (!foundIA64Section)
                    {
                        operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64));
                    }

                    if (!foundAmd64Section)
                    {
                        operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64));
                    }

                    if (!foundX86Section)
                    {
                        operatingSystems = OSUtility.Union(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86));
                    }

                    // None members are ignored, so a set containing only None does not list the
                    // section.
                    if (operatingSystems.Any(os => os != OperatingSystemsV2.None))
                    {
                        installSectionNames.Add(installSectionNodes[0].Attributes["name"].Value);
                    }
                }

                foreach (XmlNode installSectionNode in installSectionNodes)
                {
                    this.AppendAttribute(installSectionNode, "operatingSystems", OSUtility.ConvertToString(operatingSystems));
                }
            }
        }

        /// <summary>
        /// Navigates from the Manufacturer section of the INF to annotate each device driver install section to which
        /// it finds a reference.
        /// </summary>
        /// <param name="installSectionNames">the mutable, IN/OUT collection parameter referencing install sections</param>
        private void MarkDeviceDriverInstallSections(ICollection<string> installSectionNames)
        {
            XmlNodeList manufacturerSectionEntries = this.driverInfXml.SelectNodes("section[@name=\"manufacturer\"]/item");
            string modelsSectionEntryXPath;
            XmlNodeList modelsXPathResultNodeList;
            string modelSectionHead;
            StringCollection tokenResolvedModelSectionHeads = new StringCollection();
            StringCollection tokenResolvedInstallSectionName;

            foreach (XmlNode manufacturerSectionEntry in manufacturerSectionEntries)
            {
                modelsSectionEntryXPath = this.CreateModelsSectionEntryXPath(manufacturerSectionEntry);
                modelsXPathResultNodeList = this.driverInfXml.SelectNodes(modelsSectionEntryXPath);
                foreach (XmlNode modelsSectionEntry in modelsXPathResultNodeList)
                {
                    // Any section reached from the Manufacturer section is tagged as models unless
                    // it already has a type.
                    if (null == modelsSectionEntry.ParentNode.Attributes["type"])
                    {
                        this.AppendAttribute(modelsSectionEntry.ParentNode, "type", "models");
                    }

                    if (0 >= modelsSectionEntry.ChildNodes.Count)
                    {
                        continue;
                    }

                    modelSectionHead = modelsSectionEntry.FirstChild.InnerText;

                    // Each model install-section name is resolved and marked only once. Many
                    // devices often share one install section, and marking it again would append
                    // duplicate names to installSectionNames.
                    if (!tokenResolvedModelSectionHeads.Contains(modelSectionHead))
                    {
                        tokenResolvedModelSectionHeads.Add(modelSectionHead);

                        tokenResolvedInstallSectionName = this.stringsUtility.ResolveTokens(modelSectionHead, true);

                        foreach (string instSectionName in tokenResolvedInstallSectionName)
                        {
                            this.MarkInstallSections(installSectionNames, InstallSectionType.DeviceDriver, instSectionName);
                            this.MarkInstallSections(installSectionNames, InstallSectionType.DeviceDriverCoInstaller, instSectionName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the models <c>section</c> element XPath query.
        /// </summary>
        /// <param name="manufacturerSectionEntry">the <c>item</c> element of the <c>manufacturer</c> section</param>
        /// <returns>an XPath query referencing models section(s) applying to the supported manufacturer(s)</returns>
        private string CreateModelsSectionEntryXPath(XmlNode manufacturerSectionEntry)
        {
            // an item element with multiple child field elements names the models section
            // followed by its target decorations
            // <item>
            // <field>name of the section</field>
            // <field>decoration1</field>
            // </item>
            string anItemOfTheManufacturerSection = manufacturerSectionEntry.FirstChild.InnerText;

            StringBuilder xPath = new StringBuilder(128);
            xPath.Append("section[@name=\"");
            xPath.Append(anItemOfTheManufacturerSection);
            xPath.Append('\"');
            // Fields after the first are target decorations. For a models name "dev" with
            // decoration "ntamd64", both "dev" and "dev.ntamd64" are selected.
            for (int i = 1; i < manufacturerSectionEntry.ChildNodes.Count; i++)
            {
                xPath.Append(" or @name=\"");
                xPath.Append(anItemOfTheManufacturerSection);
                xPath.Append('.');
                xPath.Append(manufacturerSectionEntry.ChildNodes[i].InnerText);
                xPath.Append('\"');
            }

            xPath.Append("]/item");

            // The query is token-resolved as a whole, because the models name and decorations may
            // be %strings% tokens.
            return this.stringsUtility.ResolveTokensInXPath(xPath.ToString());
        }

        /// <summary>
        /// Processes copy files directives in the install sections with the specified names
        /// and annotates the linked file elements with their destination attributes.
        /// </summary>
        /// <param name="installSectionNames">the names of all install sections to process</param>
        private void ProcessCopyFiles(IEnumerable<string> installSectionNames)
        {
            if (installSectionNames.Count() > 0)
            {
                ISet<OperatingSystemsV2> installSectionOperatingSystems;
                XmlNodeList copyFilesDirectives = this.driverInfXml.SelectNodes(CreateCopyFilesDirectivesXPath(installSectionNames));
                foreach (XmlNode copyFilesDirective in copyFilesDirectives)
                {
                    installSectionOperatingSystems = OSUtility.ParseV2(copyFilesDirective.ParentNode.Attributes["operatingSystems"].Value);

                    // Sections whose platforms are all covered by more specific sections carry an
                    // empty set, and their files are not annotated from them.
                    if (!installSectionOperatingSystems.Any())
                    {
                        continue;
                    }

                    // turn @filename directives into single-item file list sections
                    this.NormalizeCopyFilesDirective(copyFilesDirective);

                    foreach (XmlNode fileListEntry in copyFilesDirective.ChildNodes)
                    {
                        StringCollection fileListSectionNames = this.stringsUtility.ResolveTokens(fileListEntry.InnerText, true);

                        foreach (string fileListSectionName in fileListSectionNames)
                        {
                            string destinationDirectory = this.FindDestinationDirectory(fileListSectionName);

                            // A file list section with no entry in DestinationDirs falls back to
                            // DefaultDestDir, which may also be empty.
                            if (0 >= destinationDirectory.Length)
                            {
                                destinationDirectory = this.defaultDestinationDirs;
                            }

                            XmlNodeList fileListEntries = this.driverInfXml.SelectNodes(string.Format(CultureInfo.InvariantCulture, "section[@name=\"{0}\"]/item", fileListSectionName));

                            this.ProcessFileListSectionItems(installSectionOperatingSystems, destinationDirectory, fileListEntries);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes the file list section items for the given copy files directive.
        /// </summary>
        /// <param name="installSectionOS">The platforms associated with the parent DDInstall section</param>
        /// <param name="destinationDirectory">The destination directory for files specified in file list sections</param>
        /// <param name="fileListSectionItems">file list section items, each corresponding to a file to copy</param>
        private void ProcessFileListSectionItems(ISet<OperatingSystemsV2> installSectionOS, string destinationDirectory, XmlNodeList fileListSectionItems)
        {
            string destinationFileName, sourceFileName;
            int fileCopyFlag;
            XmlNodeList sourceDisksFilesItems;

            foreach (XmlNode fileListSectionItem in fileListSectionItems)
            {
                // First determine the file that we are trying to match (the destination and source names) and copy flag from FileListSection.
                ParseFileListSectionItem(fileListSectionItem, out destinationFileName, out sourceFileName, out fileCopyFlag);

                // Then find the items in the SourceDisksFiles section.
                sourceDisksFilesItems = null;
                string sourceDisksSectionXPath = this.GetSourceDisksSectionXPath(installSectionOS, true);
                if (sourceDisksSectionXPath.Length > 0)
                { 
                    sourceDisksSectionXPath += this.stringsUtility.ResolveTokensInXPath(string.Format(CultureInfo.InvariantCulture, "/item[@key=\"{0}\" or @key=\"{1}\"]", destinationFileName, sourceFileName));
                    sourceDisksFilesItems = this.driverInfXml.SelectNodes(sourceDisksSectionXPath);
                }

                if (null == sourceDisksFilesItems || 0 == sourceDisksFilesItems.Count)
                {
                    // The error is recorded on the item instead of thrown, so the remaining files
                    // are still processed.
                    this.AppendAttribute(fileListSectionItem, "sourceDisksFilesError", "1");
                    continue;
                }

                this.ProcessSourceDisksFilesItems(installSectionOS, destinationDirectory, fileListSectionItem, destinationFileName, sourceFileName, fileCopyFlag, sourceDisksFilesItems);
            }
        }

        /// <summary>
        /// Parses Sources Disk Files Items for their Disk ID and subdirectory and processes the matching
        /// Sources Disk Names Items.
        /// </summary>
        /// <param name="installSectionOS">
        /// OS value associated with files in the file list.
        /// </param>
        /// <param name="destinationDirectory">
        /// Destination Directory.
        /// </param>
        /// <param name="fileListSectionItem">
        /// Corresponding File List Section Item.
        /// </param>
        /// <param name="destinationFileName">
        /// Name of the file that we are looking for.
        /// </param>
        /// <param name="sourceFileName">
        /// Source file name.
        /// </param>
        /// <param name="fileCopyFlag">
        /// The file copy flag.
        /// </param>
        /// <param name="sdfItems">
        /// SourceDisksFiles section items for the files of interest.
        /// </param>
        private void ProcessSourceDisksFilesItems(ISet<OperatingSystemsV2> installSectionOS, string destinationDirectory, XmlNode fileListSectionItem, string destinationFileName, string sourceFileName, int fileCopyFlag, XmlNodeList sdfItems)
        {
            string diskId, lastSubdirectory;
            ISet<OperatingSystemsV2> sdfOS;

            foreach (XmlNode sourceDisksFilesItem in sdfItems)
            {
                sdfOS = OSUtility.ParseV2(sourceDisksFilesItem.ParentNode.Attributes["operatingSystems"].Value);

                ParseSourceDisksFilesItem(sourceDisksFilesItem, out diskId, out lastSubdirectory);

                // Finding the directory from SourceDisksNames.
                XmlNodeList sdnItems = null;
                string sourceDisksNamesSectionXPath = this.GetSourceDisksSectionXPath(installSectionOS, false);
                if (sourceDisksNamesSectionXPath.Length > 0)
                {
                    sourceDisksNamesSectionXPath += this.stringsUtility.ResolveTokensInXPath(string.Format(CultureInfo.InvariantCulture, "/item[@key=\"{0}\"]", diskId));
                    sdnItems = this.driverInfXml.SelectNodes(sourceDisksNamesSectionXPath);
                }

                if (null == sdnItems || 0 == sdnItems.Count)
                {
                    this.AppendAttribute(sourceDisksFilesItem, "sourceDisksNamesError", "1");
                    continue;
                }

                this.ProcessSourceDisksNamesItems(installSectionOS, destinationDirectory, fileListSectionItem, destinationFileName, sourceFileName, fileCopyFlag, sdfOS, lastSubdirectory, sdnItems);
            }
        }

        /// <summary>
        /// Attempts to find the driver package file elements for a given file list section item and annotates them.
        /// </summary>
        /// <param name="installSectionOS">
        /// Operating System values applicable to the install section.
        /// </param>
        /// <param name="destinationDirectory">
        /// Destination Directory.
        /// </param>
        /// <param name="fileListSectionItem">
        /// The File List Section Item of Interest.
        /// </param>
        /// <param name="destinationFileName">
        /// Name of the file that we are looking for.
        /// </param>
        /// <param name="sourceFileName">
        /// Source file name
        /// </param>
        /// <param name="fileCopyFlag">
        /// The file copy flag.
        /// </param>
        /// <param name="sdfOS">
        /// Operating system applicable to the SourceDisksFiles section for the files.
        /// </param>
        /// <param name="lastSubdirectory">
        /// Subdirectory from the SourceDisksFiles section for the files
        /// </param>
        /// <param name="sdnItems">
        /// Matching items from the SourceDisksNames section.
        /// </param>
        private void ProcessSourceDisksNamesItems(ISet<OperatingSystemsV2> installSectionOS, string destinationDirectory, XmlNode fileListSectionItem, string destinationFileName, string sourceFileName, int fileCopyFlag, ISet<OperatingSystemsV2> sdfOS, string lastSubdirectory, XmlNodeList sdnItems)
        {
            ISet<OperatingSystemsV2> sdnOperatingSystems;
            string sourceDisksPathName, xPathSourceDisksFileName;
            XmlNodeList otherSdDriverFiles;
            StringCollection destinationFileNames;
            ISet<OperatingSystemsV2> tmpFileDriverOS;

            foreach (XmlNode sourceDisksNamesItem in sdnItems)
            {
                sdnOperatingSystems = OSUtility.ParseV2(sourceDisksNamesItem.ParentNode.Attributes["operatingSystems"].Value);

                ParseSourceDisksNamesItem(sourceDisksNamesItem, out sourceDisksPathName);

                // Construct the file path from InfRelativePath, SourceDisksNames section, SourceDisksFiles section subdirectories
                string infNetPathWithName = this.ConstructFilePath(sourceDisksPathName, lastSubdirectory);                    
                // Any "\..\" left after SimplifyPath climbs above the folder of the INF.
                // SimplifyPath keeps a leading "\..\" instead of removing it, so the item is
                // flagged with directoryExcursionError and no package file is looked up for it.
                if (infNetPathWithName.IndexOf(ParentFolderIndicator, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    this.AppendAttribute(sourceDisksNamesItem, "directoryExcursionError", "1");
                    continue;
                }

                xPathSourceDisksFileName = CreatePhysicalFileXPath(destinationFileName, sourceFileName, infNetPathWithName, false);
                xPathSourceDisksFileName = this.stringsUtility.ResolveTokensInXPath(xPathSourceDisksFileName);
                xPathSourceDisksFileName = this.SimplifyPhysicalFileXPath(xPathSourceDisksFileName);
                otherSdDriverFiles = this.driverPackageXml.SelectNodes(xPathSourceDisksFileName);

                if (0 == otherSdDriverFiles.Count)
                {
                    // try looking for a cabinet file
                    xPathSourceDisksFileName = CreatePhysicalFileXPath(destinationFileName, sourceFileName, this.directorySeparatorChar, true);

                    otherSdDriverFiles = this.driverPackageXml.SelectNodes(this.stringsUtility.ResolveTokensInXPath(xPathSourceDisksFileName));

                    if (0 == otherSdDriverFiles.Count)
                    {
                        // the file is missing only if it is needed for an operating system common to the INF, the install section
                        // and the SourceDisks sections
                        IEnumerable<OperatingSystemsV2> tmpOperatingSystems = OSUtility.Intersect(this.operatingSystems, installSectionOS).Intersect(OSUtility.Intersect(sdfOS, sdnOperatingSystems));
                        if (tmpOperatingSystems.Count() != 0)
                        {
                            this.AppendAttribute(fileListSectionItem, "installationError", "1");
                        }
                    }
                }

                foreach (XmlNode file in otherSdDriverFiles)
                {
                    // The destination name may hold %strings% tokens that resolve to several
                    // names. Each resolved name re-annotates the same file element.
                    // AppendAttribute replaces attributes of the same name, so the last resolved
                    // name wins for destinationName and decompressedName.
                    destinationFileNames = this.stringsUtility.ResolveTokens(destinationFileName, true);

                    foreach (string tmpDestinationFileName in destinationFileNames)
                    {
                        // record the operating systems for which an INF file is copied
                        if (tmpDestinationFileName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        {
                            if (null == file.Attributes["copyInf"])
                            {
                                tmpFileDriverOS = new HashSet<OperatingSystemsV2>();
                            }
                            else
                            {
                                tmpFileDriverOS = OSUtility.ParseV2(file.Attributes["copyInf"].Value); 
                            }

                            tmpFileDriverOS = OSUtility.Union(tmpFileDriverOS, OSUtility.Intersect(installSectionOS, this.operatingSystems).ToList());
                            // Unlike operatingSystems, this passes the set itself, so the
                            // attribute holds the set's ToString text rather than
                            // OSUtility.ConvertToString. The next ParseV2 of copyInf reads that
                            // text.
                            this.AppendAttribute(file, "copyInf", tmpFileDriverOS);
                        }

                        this.AppendAttribute(file, "destinationDirs", destinationDirectory);
                        this.AppendAttribute(file, "destinationName", tmpDestinationFileName);
                        this.AppendAttribute(file, "copyFlag", fileCopyFlag);

                        if (null != file.Attributes["type"])
                        {
                            string fileType = file.Attributes["type"].Value;

                            // Set only when the type ends with an underscore
                            if (fileType.EndsWith("_"))
                            {
                                // the name of the file as it appears in the driver package may not be the name of the file after decompression
                                string uncompressedName = file.Attributes["name"].Value;
                                this.AppendAttribute(file, "decompressedName", Path.ChangeExtension(uncompressedName, Path.GetExtension(tmpDestinationFileName)));
                            }
                        }

                        // The operatingSystems of a file is the union of every install section
                        // that copies it. This reads the value already on the element, so each
                        // file element must carry an operatingSystems attribute before processing.
                        tmpFileDriverOS = OSUtility.Union(OSUtility.ParseV2(file.Attributes["operatingSystems"].Value), installSectionOS);
                        this.AppendAttribute(file, "operatingSystems", OSUtility.ConvertToString(tmpFileDriverOS));

                        // add the file to the necessary catalogs
                        this.IncludeFileInCatalogs(file, tmpFileDriverOS);
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes the form of a copy files directive
        /// </summary>
        /// <param name="copyFilesDirective">The copy files directive.</param>
        private void NormalizeCopyFilesDirective(XmlNode copyFilesDirective)
        {
            foreach (XmlNode directiveEntry in copyFilesDirective.ChildNodes)
            {
                // The "@" entry form names a single file directly instead of a file list section.
                if (directiveEntry.InnerText.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    // <section name="@Foo"><item>Foo</item></section>
                    XmlElement section = this.driverPackageXml.CreateElement("section");

                    // SECTION
                    this.AppendAttribute(section, "name", directiveEntry.InnerText);

                    // create a single item having 1 field
                    // <section name="@Foo"><item><field>Foo</field></item></section>
                    XmlElement item = this.driverPackageXml.CreateElement("item");
                    XmlElement field = this.driverPackageXml.CreateElement("field");
                    item.AppendChild(field);

                    // SECTION
                    section.AppendChild(item);

                    // INF
                    this.driverInfXml.AppendChild(section);

                    // ITEM>FIELD
                    field.InnerText = directiveEntry.InnerText.Substring(1);
                }
            }
        }

        /// <summary>
        /// Returns an XPath query to locate the appropriate set of sources disks sections, caching the result.
        /// </summary>
        /// <param name="installSectionOperatingSystems">
        /// The operating systems referred to the XPath expression that looks for relevant SourceDisks* sections
        /// </param>
        /// <param name="isSourceDisksFilesSection">
        /// whether the query is for SourceDisksFiles or SourceDisksNames sections
        /// </param>
        /// <returns>an XPath query part for the specified SourceDisks section type that corresponds to the specified install section operating system specs</returns>
        private string GetSourceDisksSectionXPath(ISet<OperatingSystemsV2> installSectionOperatingSystems, bool isSourceDisksFilesSection)
        {
            // The key combines the OS set and the section kind. The found* flags do not change
            // after MarkSourceDisksSections, so a cached query stays valid for the life of this
            // instance.
            string key = OSUtility.ConvertToString(installSectionOperatingSystems) + isSourceDisksFilesSection.ToString(CultureInfo.InvariantCulture);
            string sourceDisksSectionPath = (string)this.xPathSourceDisks[key];

            if (null == sourceDisksSectionPath)
            {
                sourceDisksSectionPath = this.CreateSourceDisksSectionXPath(installSectionOperatingSystems, isSourceDisksFilesSection);

                // the cache avoids building the same query repeatedly
                this.xPathSourceDisks.Add(key, sourceDisksSectionPath);
            }

            return sourceDisksSectionPath;
        }

        /// <summary>
        /// Takes the Operating System value associated with an Install Section and returns the corresponding XPath
        /// to locate appropriate source disks files/name sections, using the SourceDisks sections found by
        /// MarkSourceDisksSections.
        /// </summary>
        /// <param name="installSectionOperatingSystems">
        /// The operating systems applicable to the install section in question.
        /// </param>
        /// <param name="isSourceDisksFilesSection">
        /// Whether the query is being requested for a SourceDisksFiles or SourceDisksNames section.
        /// </param>
        /// <returns>
        /// The Required XPath.
        /// </returns>
        private string CreateSourceDisksSectionXPath(ISet<OperatingSystemsV2> installSectionOperatingSystems, bool isSourceDisksFilesSection)
        {
            bool andAmd64, andIA64, andX86, andARM, andARM64, andAll;
            string sectionPrefix;

            if (isSourceDisksFilesSection)
            {
                andARM64 = this.foundARM64SdfSection;
                andARM = this.foundARMSdfSection;
                andAmd64 = this.foundAmd64SdfSection;
                andIA64 = this.foundIA64SdfSection;
                andX86 = this.foundX86SdfSection;
                andAll = this.foundSdfSection;
                sectionPrefix = "sourcedisksfiles";
            }
            else
            {
                andARM64 = this.foundARM64SdnSection;
                andARM = this.foundARMSdnSection;
                andAmd64 = this.foundAmd64SdnSection;
                andIA64 = this.foundIA64SdnSection;
                andX86 = this.foundX86SdnSection;
                andAll = this.foundSdnSection;
                sectionPrefix = "sourcedisksnames";
            }

            StringBuilder sourceDisksSourcesXPath = new StringBuilder(164);

            // A platform's specific section is included only if the install section targets that
            // platform and the INF has such a section. The generic section is always appended when
            // present.
            if (OSUtility.ContainsV2(installSectionOperatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64)))
            {
                if (andARM64)
                {
                    sourceDisksSourcesXPath.Append("@name=\"");
                    sourceDisksSourcesXPath.Append(sectionPrefix);
                    sourceDisksSourcesXPath.Append(SourceDisksARM64PlatformExtension);
                    sourceDisksSourcesXPath.Append("\" or ");
                }
            }
 
            if (OSUtility.ContainsV2(installSectionOperatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM)))
            {
                if (andARM)
                {
                    sourceDisksSourcesXPath.Append("@name=\"");
                    sourceDisksSourcesXPath.Append(sectionPrefix);
                    sourceDisksSourcesXPath.Append(SourceDisksARMPlatformExtension);
                    sourceDisksSourcesXPath.Append("\" or ");
                }
            }

            if (OSUtility.ContainsV2(installSectionOperatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64)))
            {
                if (andAmd64)
                {
                    sourceDisksSourcesXPath.Append("@name=\"");
                    sourceDisksSourcesXPath.Append(sectionPrefix);
                    sourceDisksSourcesXPath.Append(SourceDisksAmd64PlatformExtension);
                    sourceDisksSourcesXPath.Append("\" or ");
                }
            }

            if (OSUtility.ContainsV2(installSectionOperatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64)))
            {
                if (andIA64)
                {
                    sourceDisksSourcesXPath.Append("@name=\"");
                    sourceDisksSourcesXPath.Append(sectionPrefix);
                    sourceDisksSourcesXPath.Append(SourceDisksIA64PlatformExtension);
                    sourceDisksSourcesXPath.Append("\" or ");
                }
            }

            if (OSUtility.ContainsV2(installSectionOperatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86)))
            {
                if (andX86)
                {
                    sourceDisksSourcesXPath.Append("@name=\"");
                    sourceDisksSourcesXPath.Append(sectionPrefix);
                    sourceDisksSourcesXPath.Append(SourceDisksX86PlatformExtension);
                    sourceDisksSourcesXPath.Append("\" or ");
                }
            }

            // An empty result means no SourceDisks section of this kind applies. Callers treat
            // that as no matching items and flag sourceDisksFilesError or sourceDisksNamesError.
            if (andAll)
            {
                sourceDisksSourcesXPath.Append("@name=\"");
                sourceDisksSourcesXPath.Append(sectionPrefix);
                sourceDisksSourcesXPath.Append("\" or ");
            }

            // wrap the conditions and remove the trailing operand
            if (sourceDisksSourcesXPath.Length > 0)
            {
                sourceDisksSourcesXPath.Insert(0, "section[");
                // This drops the final " or " (four characters) left by the last condition.
                sourceDisksSourcesXPath.Remove(sourceDisksSourcesXPath.Length - 4, 4);
                sourceDisksSourcesXPath.Append(']');
            }

            return sourceDisksSourcesXPath.ToString();
        }

        /// <summary>
        /// Constructs Inf Relative file path for a given File.
        /// </summary>
        /// <param name="sdnPath">
        /// The path component from the sourceDisksNames section.
        /// </param>
        /// <param name="sdfPath">
        /// The path component from the sourcesDisksFiles section.
        /// </param>
        /// <returns>
        /// A value that places the INF prefix on a file.
        /// </returns>
        private string ConstructFilePath(string sdnPath, string sdfPath)
        {
            // Append the path from SourceDiskNames section and the directory
            // path from sourceDisksFiles subdirectory to the inf relative path.
            // Add separators between and after the parts to keep things consistent. The INF writes
            // its parts with "\", which become the platform's separator.
            string path = string.Format(CultureInfo.InvariantCulture, @"{1}{2}{0}{3}{0}", this.directorySeparatorChar, this.infRelativePath, sdnPath, sdfPath).Replace('\\', Path.DirectorySeparatorChar);
            path = this.SimplifyPath(path);
            return path;
        }

        /// <summary>
        /// Sees if a path is relative and trys to remove extra characters to make the path simpler.
        /// </summary>
        /// <param name="path">The path to  simplify.</param>
        /// <returns>A simplified path</returns>
        private string SimplifyPath(string path)
        {
            // Doubled separators are collapsed first so the parent-folder search below always sees
            // single separators. The loop repeats because one Replace pass turns "\\\\" into "\\",
            // which is still doubled.
            while (path.IndexOf(this.multipleDirectorySeparatorChars, StringComparison.OrdinalIgnoreCase) > -1)
            {
                path = path.Replace(this.multipleDirectorySeparatorChars, this.directorySeparatorChar);
            }

            int toBeRemovedStartIndex, toBeRemovedEndIndex;

            // This collapses each "folder\..\" pair. For example, "\a\b\..\c\" has "\..\" at index
            // 4, and the separator before it is at index 2. Removing 4 + 4 - 1 - 2 = 5 characters
            // from index 2 gives "\a\c\". The trailing separator is kept so the following folder
            // name stays separated.
            while ((toBeRemovedEndIndex = path.IndexOf(ParentFolderIndicator, StringComparison.OrdinalIgnoreCase)) > -1)
            {
                // A "\..\" at the very start has no folder to cancel, so it is left in place. The
                // caller detects it and reports directoryExcursionError.
                if (toBeRemovedEndIndex == 0)
                {
                    break;
                }

                // Find the separator before the parent folder name
                toBeRemovedStartIndex = path.LastIndexOf(this.directorySeparatorChar, toBeRemovedEndIndex - 1, StringComparison.OrdinalIgnoreCase);
                // There is no separator before the indicator, so no folder name can be removed.
                // The loop stops instead of spinning on the same match.
                if (toBeRemovedStartIndex < 0)
                {
                    // Can't simplify
                    break;
                }

                // Remove the folder name and the indicator, keeping the trailing separator
                path = path.Remove(toBeRemovedStartIndex, toBeRemovedEndIndex + ParentFolderIndicator.Length - 1 - toBeRemovedStartIndex);
            }

            while (path.IndexOf(CurrentFolderIndicator, StringComparison.OrdinalIgnoreCase) > -1)
            {
                path = path.Replace(CurrentFolderIndicator, this.directorySeparatorChar);
            }

            // Removing "\..\" and "\.\" can leave doubled separators again, so the path is
            // collapsed once more.
            while (path.IndexOf(this.multipleDirectorySeparatorChars, StringComparison.OrdinalIgnoreCase) > -1)
            {
                path = path.Replace(this.multipleDirectorySeparatorChars, this.directorySeparatorChar);
            }

            return path;
        }

        /// <summary>
        /// Simplifies a physical file XPath.
        /// </summary>
        /// <param name="xPath">The XPath to be simplified.</param>
        /// <returns>
        /// Simpler xPath
        /// </returns>
        private string SimplifyPhysicalFileXPath(string xPath)
        {
            int pathAttributeStartIndex = 0;

            // Iterate over all instances of @path elements and simplify them.
            while ((pathAttributeStartIndex = xPath.IndexOf("@path=", pathAttributeStartIndex, StringComparison.OrdinalIgnoreCase)) > -1)
            {
                // Start after the quote after @path=
                pathAttributeStartIndex += 7;

                // Find the next quote and construct the pathString between the quotes
                int pathAttributeEndindex = xPath.IndexOf("\"", pathAttributeStartIndex, StringComparison.OrdinalIgnoreCase);
                // The value ends at the next double quote. Paths are inserted unescaped, so a
                // quote inside a path would cut the value short here.
                string pathString = xPath.Substring(pathAttributeStartIndex, pathAttributeEndindex - pathAttributeStartIndex);

                // Simplify and replace the string.
                string simplifiedString = this.SimplifyPath(pathString);

                if (pathString != simplifiedString)
                {
                    // The search position is not reset after a replacement. The next IndexOf
                    // starts inside the replaced value, and since that value contains no "@path=",
                    // each occurrence is handled once.
                    xPath = xPath.Substring(0, pathAttributeStartIndex) + simplifiedString + xPath.Substring(pathAttributeEndindex);
                }
            }

            return xPath;
        }
    }
}
