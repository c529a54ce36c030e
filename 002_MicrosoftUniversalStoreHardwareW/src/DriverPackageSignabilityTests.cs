namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Class containing logic to validate signability of a driver
    /// </summary>
    internal static class DriverPackageSignabilityTests
    {
        #region Public Properties

        /// <summary>
        /// Gets the count of the tests performed by this class
        /// </summary>
        internal const int Count = 6;

        #endregion

        #region Public Methods

        /// <summary>
        /// A test to guard against INF files copying catalog files.
        /// </summary>
        /// <param name="errors">List of errors that will be presented to the developer</param>
        /// <param name="driverPackage">the driver package</param>
        internal static void CatalogFileCopied(List<string> errors, System.Xml.XmlNode driverPackage)
        {
            // XPath != on a missing attribute is false, so cat file nodes without an
            // operatingSystems attribute never match; only files assigned to some operating system
            // other than None are reported.
            var catCopiedNodes = driverPackage.SelectNodes(
                "/driverPackage/file[@type=\"cat\" and @operatingSystems!=\"" + OperatingSystemsV2.None.ToString() + "\"]");

            foreach (System.Xml.XmlNode node in catCopiedNodes)
            {
                // One error per matching node; the path attribute is joined to the name with no
                // separator, so path is expected to end with a separator.
                errors.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "22.9.12: INF files must not copy .cat files. {0}{1} is copied by an INF.",
                    node.Attributes["path"].Value,
                    node.Attributes["name"].Value));
            }
        }

        /// <summary>
        /// A test to guard against extraction to the inf directory. Unendorsed files are not allowed here.
        /// </summary>
        /// <param name="errors">List of errors to fail the signability test</param>
        /// <param name="driverPackage">the driver package</param>
        internal static void InfCopiedToWindowsDirectory(List<string> errors, System.Xml.XmlNode driverPackage)
        {
            // Requires destinationDirs to be present and copyInf to differ from None; nodes
            // lacking copyInf are excluded because XPath != on a missing attribute is false.
            var infFileNodes =
                driverPackage.SelectNodes(
                    "/driverPackage/file[@type=\"inf\" and @destinationDirs and @copyInf!=\"" + OperatingSystemsV2.None.ToString() + "\"]");
            foreach (System.Xml.XmlNode file in infFileNodes)
            {
                var destinationDirectory = file.Attributes["destinationDirs"].Value;
                // Both prefixes name the INF folder: DIRID 17 directly, and DIRID 10 with an inf
                // subdirectory. The checks are prefix matches, so a value such as "170" also
                // matches the first.
                if (destinationDirectory.StartsWith("17", StringComparison.OrdinalIgnoreCase) ||
                    destinationDirectory.StartsWith("10,inf", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "22.9.12: INF file ({0}{1}) cannot be copied to %windir%\\inf.",
                            file.Attributes["path"].Value,
                            file.Attributes["name"].Value));
                }
            }
        }

        /// <summary>
        /// A test to verify that the installation INF file for the driver package is located in the root path of the driver directory that was specified by the developer.
        /// </summary>
        /// <param name="errors">List of errors to fail the signability test</param>
        /// <param name="driverPackage">the driver package</param>
        internal static void InfInRoot(List<string> errors, System.Xml.XmlNode driverPackage)
        {
            bool infInRoot = false;
            // Selects inf elements, not file elements; each inf child marks its parent file as an
            // installation INF.
            var infFileNodes = driverPackage.SelectNodes("/driverPackage/file/inf");

            foreach (System.Xml.XmlNode infFileNode in infFileNodes)
            {
                var pathAttribute = infFileNode.ParentNode.Attributes["path"];
                // Root is a path exactly equal to the single platform separator, "\" on Windows. A
                // missing path attribute on the parent throws here.
                if (pathAttribute.Value == Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture))
                {
                    infInRoot = true;
                    // One root INF is enough, so the scan stops at the first match.
                    break;
                }
            }

            // An empty package, with no inf nodes at all, also produces this error.
            if (!infInRoot)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, "No installation INF found in the root path of the driver. For the driver to be digitally signed, and for it to install properly the installation inf must be in the root of each driver path you have provided. If you have separate folders with different driver packages for different languages, operating systems or device categories then specify each driver set as a separate driver. Each driver package must be selected separately and must contain an installation INF."));
            }
        }

        /// <summary>
        /// A test to guard against redistribution of the Windows protected files
        /// </summary>
        /// <param name="errors">List of errors to fail the signability test</param>
        /// <param name="warnings">List of warnings that need user's review</param>
        /// <param name="driverPackage">the driver package</param>
        /// <param name="driverOperatingSystems">operating systems of the driver package</param>
        internal static void ProtectedWindowsFiles(List<string> errors, List<string> warnings, System.Xml.XmlNode driverPackage, ISet<OperatingSystemsV2> driverOperatingSystems)
        {
            foreach (System.Xml.XmlNode file in driverPackage.SelectNodes("/driverPackage/file"))
            {
                string fileName;
                // The name the file is installed under, when given, is what is checked against the
                // protected list, since a renamed copy can still overwrite a protected file.
                if (file.Attributes["destinationName"] != null)
                {
                    fileName = file.Attributes["destinationName"].Value;
                }
                else
                {
                    fileName = file.Attributes["name"].Value;
                }

               WindowsFileProtection.FileProtectionOperatingSystems fpos =
                   WindowsFileProtection.Find(fileName);
                // None means the file name is not protected on any operating system, so the
                // per-bit scan is skipped.
                if (fpos != WindowsFileProtection.FileProtectionOperatingSystems.None)
                {
                    ISet<OperatingSystemsV2> fileOS = OSUtility.ParseV2(file.Attributes["operatingSystems"].Value);

                    // Walks each bit of the 16-bit protection mask, bounded both by the number of
                    // enum members and by 16 so the shift never passes the ushort width.
                    for (ushort enumIndex = (ushort)Enum.GetValues(typeof(WindowsFileProtection.FileProtectionOperatingSystems)).Length, maxEnumForProtection = 16, counter = 0;
                     counter < enumIndex && counter < maxEnumForProtection; counter++)
                    {
                        // Tests bit counter; for a mask of 0b101, bits 0 and 2 are examined in
                        // turn and bit 1 is skipped.
                        if (((ushort)fpos >> counter) % 2 == 1)
                        {
                            // Isolates the single operating-system flag for this bit so each
                            // protected OS yields its own message.
                            WindowsFileProtection.FileProtectionOperatingSystems currentFPOS = (WindowsFileProtection.FileProtectionOperatingSystems)(1 << counter);

                            // The flag must apply to the driver's operating systems; a file with
                            // no operating systems of its own is not narrowed further and is still
                            // checked against the driver's set.
                            if (WindowsFileProtection.MatchOS(currentFPOS, driverOperatingSystems) && (!fileOS.Any() || WindowsFileProtection.MatchOS(currentFPOS, fileOS)))
                            {
                                // A file not tied to any operating system, or one whose copyFlag
                                // is exactly the string "16", only warns; every other protected
                                // match is an error.
                                if (!fileOS.Any() || (file.Attributes["copyFlag"] != null && file.Attributes["copyFlag"].Value == "16"))
                                {
                                    warnings.Add(string.Format(CultureInfo.InvariantCulture, "22.9.8: Possible {0} file redistribution violation ({1}{2} --> {3}). File not copied by installation inf so this is a warning only.", WindowsFileProtection.ConvertToUserFriendly(currentFPOS), file.Attributes["path"].Value, file.Attributes["name"].Value, fileName));
                                }
                                else
                                {
                                    errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.8: {0} file redistribution violation ({1}{2} --> {3}).", WindowsFileProtection.ConvertToUserFriendly(currentFPOS), file.Attributes["path"].Value, file.Attributes["name"].Value, fileName));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A test to guard against zero length files.
        /// </summary>
        /// <param name="errors">List of errors to fail the signability test</param>
        /// <param name="driverPackage">the driver package</param>
        internal static void ZeroLengthFiles(List<string> errors, System.Xml.XmlNode driverPackage)
        {
            // Searches descendants of the context node rather than from the document root, and the
            // != test skips file nodes without operatingSystems.
            var fileListBySize = driverPackage.SelectNodes(
                ".//file[@operatingSystems!=\"" + OperatingSystemsV2.None.ToString() + "\" and @size=\"0\"]");

            foreach (System.Xml.XmlNode file in fileListBySize)
            {
                errors.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "22.9.2: File ({0}{1}) copied by an INF must not be zero bytes.",
                    file.Attributes["path"].Value,
                    file.Attributes["name"].Value));
            }

            // A second pass for expanded size, so a file with both sizes at zero is reported
            // twice, once by each loop.
            var fileListByExpandedSize = driverPackage.SelectNodes(
                ".//file[@operatingSystems!=\"" + OperatingSystemsV2.None.ToString() + "\" and @expandedSize=\"0\"]");

            foreach (System.Xml.XmlNode file in fileListByExpandedSize)
            {
                errors.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "22.9.2: File ({0}{1}) copied by an INF must not expand to be zero bytes.",
                    file.Attributes["path"].Value,
                    file.Attributes["name"].Value));
            }
        }

        /// <summary>
        /// Method to check that the combination of signature attributes
        /// requested by the INF sections is valid
        /// </summary>
        /// <param name="errors">List of errors to fail the signability test</param>
        /// <param name="driverPackage">the driver package</param>
        internal static void ValidateSignatureAttributeCombinations(List<string> errors, System.Xml.XmlNode driverPackage)
        {
            // Starts at None and ORs in the attribute of each recognised section; with no
            // recognised sections the result stays None and must itself be a valid combination to
            // pass.
            SignatureAttributes fileSignatureAttr = SignatureAttributes.None;
            var sectionNameNodes =
                driverPackage.SelectNodes(
                    "/driverPackage/file/inf/section[@name]");

            foreach (System.Xml.XmlNode sectionNameNode in sectionNameNodes)
            {
                System.Xml.XmlAttribute infSectionName = sectionNameNode.Attributes["name"];
                // The [@name] predicate already excludes nameless sections, so this guard is never
                // taken for nodes from this query.
                if (infSectionName == null)
                {
                    continue;
                }

                // Section names are matched case-insensitively; unknown section names contribute
                // nothing.
                var signatureAttribute = Constants.SectionNameToSignatureAttribute.FirstOrDefault(sa =>
                    string.Equals(sa.SectionName, infSectionName.Value, StringComparison.OrdinalIgnoreCase));
                if (signatureAttribute == null)
                {
                    continue;
                }

                // Flags accumulate across all INF files in the package, so sections from different
                // INFs combine into one request.
                fileSignatureAttr |= signatureAttribute.Attr;
            }

            // Only the union is validated, so a single error is added whatever the number of
            // offending sections.
            if (!Constants.ValidAttributeCombinations.Contains(fileSignatureAttr))
            {
                errors.Add("Incorrect signature request. There exists an incompatitible combination of signature attributes. Allowable combinations include {PETrust+DRM, PETrust, DRM, HalExt, Elam}");
            }
        }
        #endregion
    }
}
