/*
 * Checks an INF that has already been parsed into XML and reports signing and certification
 * problems as text messages. The XML holds section elements with a name attribute and item
 * elements with a key attribute and child field nodes. Each method reads that tree, sometimes
 * together with the target operating-system set or package flags, and appends messages to
 * caller-owned error and warning lists. Some checks only report error attributes that are already
 * on the items; others work out the problem here. The class holds no state, so the checks do not
 * depend on each other and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;


namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    // This facilitates static translation of inheritance based plugins into argument based as this class has no inheritance.
    internal static class DriverInfSignabilityTests
    {
        internal const int Count = 11;

        /// <summary>
        /// Reports items that already carry an installationError attribute, one error per flagged
        /// item. The file name is the item's first child text, and the section is the name
        /// attribute of its parent section element.
        /// </summary>
        internal static void Installation(List<string> errors, XmlNode inf, string infPath)
        {
            var badSourcesInstallationSection = inf.SelectNodes("section/item[@installationError]");
            foreach (XmlNode installationError in badSourcesInstallationSection)
            {
                var sectionName = installationError.ParentNode.Attributes["name"].Value;
                var installationFile = installationError.FirstChild.InnerText;
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    "22.9.1: {0} in [{1}] of {2} is missing or cannot be decompressed from source media.  " +
                    "Please verify all path values specified in SourceDisksNames, SouceDisksFiles, and CopyFiles sections " +
                    "resolve to the actual location of the file, and are expressed in terms relative to the location of the inf.",
                    installationFile, sectionName, infPath));
            }
        }

        /// <summary>
        /// Reports items flagged with sourceDisksFilesError. Whether each report is an error or a
        /// warning depends on one lookup made before the loop, so every flagged item in the same
        /// INF gets the same severity.
        /// </summary>
        internal static void SourceDisksFiles(List<string> errors, List<string> warnings, XmlNode inf, string infPath)
        {
            // XPath equality is exact, so this finds the [Version] LayoutFile entry only if
            // section names and keys are stored in lowercase, as every query in this class
            // assumes. When the entry exists, each missing file is only a warning, because the
            // file may come from the layout file instead.
            var layoutFileTest = inf.SelectSingleNode("section[@name=\"version\"]/item[@key=\"layoutfile\"]");
            var badSourcesFiles = inf.SelectNodes("section/item[@sourceDisksFilesError]");

            foreach (XmlNode file in badSourcesFiles)
            {
                var sectionName = file.ParentNode.Attributes["name"].Value;
                var installationFile = file.FirstChild.InnerText;

                if (layoutFileTest == null)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.10: {0} in [{1}] is missing from [SourceDisksFiles] section in {2}" +
                        "; driver may not sign correctly until this is resolved.",
                        installationFile, sectionName, infPath));
                }
                else
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.10: {0} in [{1}] is missing from [SourceDisksFiles] section in {2}" +
                        "; ok if file source is provided via LayoutFile in [Version].",
                        installationFile, sectionName, infPath));
                }
            }
        }
        /// <summary>
        /// Reports items flagged with sourceDisksNamesError as key=value lines. The value is
        /// rebuilt by CreateValue, so an item with key 1 and fields "Disk", "" and "" prints as
        /// 1=Disk,,.
        /// </summary>
        internal static void SourceDisksNames(List<string> errors, XmlNode inf, string infPath)
        {
            var badSourcesNames = inf.SelectNodes("section/item[@sourceDisksNamesError]");
            foreach (XmlNode name in badSourcesNames)
            {
                var sectionName = name.ParentNode.Attributes["name"].Value;
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    "22.9.11: {0}={1} in [{2}] is missing corresponding entry in [SourceDisksNames] in {3}.",
                    name.Attributes["key"].Value, CreateValue(name), sectionName, infPath));
            }
        }

        /// <summary>
        /// Reports items flagged with directoryExcursionError. driverPackagePath is not used for
        /// any lookup; it only appears in the message so the submitter can see which root the files
        /// fell outside of.
        /// </summary>
        internal static void DirectoryExcursion(List<string> errors, XmlNode inf, string infPath,
            string driverPackagePath)
        {
            var directoryExcursionErrors = inf.SelectNodes("section/item[@directoryExcursionError]");
            foreach (XmlNode error in directoryExcursionErrors)
            {
                var sectionName = error.ParentNode.Attributes["name"].Value;
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    "22.9.1: {0}={1} in [{2}] of {3} appears to be referencing files outside of the path " +
                    "given ({4}). Please provide the parent directory that contains all of the driver files.",
                    error.Attributes["key"].Value, CreateValue(error), sectionName, infPath, driverPackagePath));
            }
        }

        /// <summary>
        /// Runs one block per processor family that the target set touches. Each block looks in
        /// [Version] for the family-decorated CatalogFile key, the .nt key or the undecorated key.
        /// If none is present it reports a missing-entry error; otherwise it checks every entry
        /// found for a .cat extension.
        /// </summary>
        internal static void CatalogFileNames(List<string> errors, XmlNode inf, string infPath, ISet<OperatingSystemsV2> operatingSystems)
        {
            XmlNodeList catalogFileSection;

            // The ARM64 block passes the list from GetOperatingSystemList as it is, while the
            // later blocks call ToList on it first. Each block is gated only by
            // OSUtility.ContainsAnyV2 for its own family's list.
            if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64)))
            {
                catalogFileSection = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntarm64\" or " +
                                        "@key=\"catalogfile.nt\" or @key=\"catalogfile\"]");


                // An empty selection means none of the three accepted keys exists, so exactly one
                // missing-entry error is added for this family.
                if (catalogFileSection.Count == 0)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing ARM64 CatalogFile entry (CatalogFile.ntarm64, CatalogFile.nt, CatalogFile) " +
                        "from [Version] section in {0}", infPath));
                }
                else
                {
                    foreach (XmlNode catalogItem in catalogFileSection)
                    {
                        // The check is ordinal and ignores case, so "driver.CAT" passes and
                        // "driver.cat.bak" fails. The file name is read from the item's first
                        // child node.
                        if (!catalogItem.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogItem.Attributes["key"].Value, infPath));
                        }
                    }
                }
            }

            // The blocks are independent and share the .nt and undecorated keys. For example, with
            // x64 and x86 targets and "CatalogFile=foo.txt", the x64 block and the x86 block each
            // add a "Bad file name" error, so the same entry is reported twice.
            if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM).ToList()))
            {
                catalogFileSection = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntarm\" or " +
                                        "@key=\"catalogfile.nt\" or @key=\"catalogfile\"]");


                if (catalogFileSection.Count == 0)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing ARM CatalogFile entry (CatalogFile.ntarm, CatalogFile.nt, CatalogFile) " +
                        "from [Version] section in {0}", infPath));
                }
                else
                {
                    foreach (XmlNode catalogItem in catalogFileSection)
                    {
                        if (!catalogItem.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogItem.Attributes["key"].Value, infPath));
                        }
                    }
                }
            }

            if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64).ToList()))
            {
                catalogFileSection = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntia64\" or " +
                                        "@key=\"catalogfile.nt\" or @key=\"catalogfile\"]");


                if (catalogFileSection.Count == 0)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing IA64 CatalogFile entry (CatalogFile.ntia64, CatalogFile.nt, CatalogFile) " +
                        "from [Version] section in {0}", infPath));
                }
                else
                {
                    foreach (XmlNode catalogItem in catalogFileSection)
                    {
                        if (!catalogItem.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogItem.Attributes["key"].Value, infPath));
                        }
                    }
                }
            }

            if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64).ToList()))
            {
                catalogFileSection = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntamd64\" or " +
                                        "@key=\"catalogfile.nt\" or @key=\"catalogfile\"]");


                if (catalogFileSection.Count == 0)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing AMD64 CatalogFile entry (CatalogFile.ntamd64, CatalogFile.nt, CatalogFile) " +
                        "from [Version] section in {0}", infPath));
                }
                else
                {
                    foreach (XmlNode catalogItem in catalogFileSection)
                    {
                        if (!catalogItem.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogItem.Attributes["key"].Value, infPath));
                        }
                    }
                }
            }

            if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX86).ToList()))
            {
                catalogFileSection = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntx86\" or " +
                                        "@key=\"catalogfile.nt\" or @key=\"catalogfile\"]");

                if (catalogFileSection.Count == 0)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing 32-bit CatalogFile entry (CatalogFile.ntx86, CatalogFile.nt, CatalogFile) " +
                        "from [Version] section in {0}", infPath));
                }
                else
                {
                    foreach (XmlNode catalogItem in catalogFileSection)
                    {
                        if (!catalogItem.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogItem.Attributes["key"].Value, infPath));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every item of every section whose type is models. It warns when a line has no real
        /// hardware ID, then scans that line's IDs for the 1394 and USB formats that are not
        /// allowed. Each model line can add at most one 1394 error and one USB error.
        /// </summary>
        internal static void VerifyHardwareIds(List<string> errors, List<string> warnings, XmlNode inf, string infPath, ISet<OperatingSystemsV2> operatingSystems, bool microsoftDriverPackage)
        {

            var modelSections = inf.SelectNodes("section[@type=\"models\"]/item");
            foreach (XmlNode model in modelSections)
            {
                // The ID is read from the second child node. A line with fewer than two children
                // gets an empty string, which leads to the warning below.
                var hardwareId = model.ChildNodes.Count > 1 ? model.ChildNodes[1].InnerText : string.Empty;
                // Stripping asterisks means a line whose ID is only "*" counts as empty and is
                // warned about, while "*PNP0501" becomes "PNP0501" and passes.
                var compareWithoutWildcardPossibilities = hardwareId.Replace("*", string.Empty);
                if (compareWithoutWildcardPossibilities.Length == 0)
                {
                    // The warning text depends on whether the line has a key. Without a key, the
                    // first child text stands in for the left side of the line; with a key, the
                    // whole line is rebuilt as key=fields.
                    XmlAttribute attr = model.Attributes["key"];
                    if (attr == null)
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "22.9.3: Missing hardware ID (cannot have just compatible ID) in line {0}= " +
                            "in section [{1}] of {2}",
                            model.FirstChild.InnerText, model.ParentNode.Attributes["name"].Value, infPath));
                    }
                    else
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "22.9.3: Missing hardware ID (cannot have just compatible ID) in line {0}={1} " +
                            "in section [{2}] of {3}",
                            model.Attributes["key"].Value, CreateValue(model),
                            model.ParentNode.Attributes["name"].Value, infPath));
                    }
                }
                // B2.2.4.14 All IEEE 1394 devices must have textual descriptors for the vendor and device IDs. 
                // Third-party 1394 function drivers must be installed through a unique PnP ID match in the specific hardware, 
                // for example, 1394\VendorName&ModelName or 1394\UnitSpecId&UnitSwVersion. The hardware ID matches only on the 
                // form that is specific to a device. Class drivers must not install through either a class ID match or a compatible 
                // ID match in the INF. The following formats are not acceptable: 1394\<hex>, 1394\<hex>&<hex>

                bool found1394ComplianceIssue = false; // Flag to not search beyond the first compliance issue found because manufacturer can have a large item list.

                // B2.6.4.9 All Universal Serial Bus (USB) devices must have VID and PID sections in the PnP Device ID string.
                // Third-party USB function drivers must not install 
                // through a compatible ID match. The following formats are not acceptable: 
                // USB\Class_ii, USB\Class_ii&SubClass_jj, USB\Class_ii&SubClass_jj&Prot_kk

                bool foundUSBComplianceIssue = false; // Flag to not search beyond the first compliance issue found because manufacturer can have a large item list.

                // The scan starts at index 1, so it covers the hardware ID and every later ID on
                // the line. It stops early only once both flags are set. For Microsoft packages
                // the USB flag is never set, so every ID is scanned.
                for (var i = 1; i < model.ChildNodes.Count && !(found1394ComplianceIssue && foundUSBComplianceIssue); i++)
                {
                    var item = model.ChildNodes[i].InnerText;

                    // Wildcards are removed and the comparison is done in upper case.
                    item = item.Replace("*", string.Empty).ToUpperInvariant();
                    // The length is taken after the asterisks are removed and the text is
                    // uppercased, so the index checks below work on the normalized ID.
                    var length = item.Length;

                    #region Check For 1394
                    // After the first 1394 violation on this line, the 1394 test is skipped for
                    // the remaining IDs, so the line adds no further 1394 errors.
                    if (!found1394ComplianceIssue)
                    {
                        // "1394\" is five characters long, so indexes 5 to 8 are the four
                        // characters after the backslash; that is why the next check needs a
                        // length of at least 9. Lowercase hex has already been uppercased, so
                        // checking only 'A' to 'F' is enough. For example, "1394\00a0&2d" becomes
                        // "1394\00A0&2D" and fails. "1394\VENDOR&MODEL" passes because 'V' is not
                        // a hex digit. Only the first four characters are tested, so
                        // "1394\ABCDEFGH" also fails.
                        if (item.StartsWith("1394\\", StringComparison.OrdinalIgnoreCase))
                        {
                            // Must be long enough to hold 4 characters after the backslash.
                            if (length >= 9)
                            {
                                // Check if the 4 characters after the backslash are hex characters (A to F or 0 through 9).
                                if ((InBetween(item[5], '0', '9') || InBetween(item[5], 'A', 'F')) &&
                                    (InBetween(item[6], '0', '9') || InBetween(item[6], 'A', 'F')) &&
                                    (InBetween(item[7], '0', '9') || InBetween(item[7], 'A', 'F')) &&
                                    (InBetween(item[8], '0', '9') || InBetween(item[8], 'A', 'F')))
                                {
                                    // Pattern matches a hex ID, the device can't be guaranteed to match a unique device.
                                    errors.Add("B2.2.4.14: All IEEE 1394 devices must have textual descriptors for the vendor " +
                                    "and device IDs. Third-party 1394 function drivers must be installed through a unique " +
                                    "PnP ID match in the specific hardware, for example, 1394\\VendorName&ModelName or " +
                                    "1394\\UnitSpecId&UnitSwVersion. The hardware ID matches only on the form that is specific " +
                                    "to a device. Class drivers must not install through either a class ID match or a compatible " +
                                    "ID match in the INF. The following formats are not acceptable: 1394\\<hex>, 1394\\<hex>&<hex>");
                                    // Setting the flag stops 1394 testing for the rest of this
                                    // model line, and, once the USB flag is also set, ends the
                                    // scan.
                                    found1394ComplianceIssue = true;
                                }
                            }
                        }
                    }
                    #endregion Check For 1394

                    #region Check For USB
                    // Microsoft driver packages skip the USB rule entirely. Any other package
                    // fails on a USB\CLASS_ ID unless the ID is on one of the two exemption lists
                    // below.
                    if (!microsoftDriverPackage && !foundUSBComplianceIssue)
                    {
                        // Only class-based USB IDs are examined. IDs such as USB\VID_xxxx&PID_yyyy
                        // do not start with this prefix and are never flagged.
                        if (item.StartsWith("USB\\CLASS_", StringComparison.OrdinalIgnoreCase))
                        {
                            // case insensitive, can match in different ways
                            bool bPassListTest1 = string.Equals("USB\\CLASS_EF&SUBCLASS_03&PROT_01",
                                item, StringComparison.OrdinalIgnoreCase);

                            // Both comparisons ignore case, so the mixed-case literal still
                            // matches the uppercased item. Either FE form is exempt whatever the
                            // target systems are.
                            bool bPassListTest2 = string.Equals("USB\\CLASS_FE&SUBCLASS_03&PROT_00",
                                item, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals("USB\\Class_FE&SUBCLASS_03&PROT_01",
                                item, StringComparison.OrdinalIgnoreCase);

                            // This decides whether the EF exemption applies. It is true only when
                            // the target set overlaps the listed pre-Windows 8 families, as
                            // reported by OSUtility.ContainsAnyV2.
                            bool bIsWindowsOS = OSUtility.ContainsAnyV2(
                                operatingSystems, new List<OperatingSystemsV2> 
                                { 
                                    OperatingSystemsV2.AllWindowsXP,
                                    OperatingSystemsV2.AllWindowsVista,
                                    OperatingSystemsV2.AllWindowsServer2008,
                                    OperatingSystemsV2.AllWindows7,
                                    OperatingSystemsV2.AllWindowsServer2008R2
                                });


                            // For example, "USB\CLASS_EF&SUBCLASS_03&PROT_01" passes only when one
                            // of the listed older systems is targeted.
                            // "USB\CLASS_FE&SUBCLASS_03&PROT_00" always passes. "USB\CLASS_03"
                            // always fails.
                            if (!((bPassListTest1 && bIsWindowsOS) || (bPassListTest2)))
                            {
                                foundUSBComplianceIssue = true;
                                errors.Add("B2.6.4.9: All Universal Serial Bus (USB) devices must have VID and PID sections in the PnP Device ID string. " +
                                       "Third-party USB function drivers must not install through a compatible ID match. The following formats are not " +
                                       "acceptable: USB\\Class_ii, USB\\Class_ii&SubClass_jj, USB\\Class_ii&SubClass_jj&Prot_kk");
                            }
                        }
                    }
                    #endregion Check For USB
                }
            }
        }

        /// <summary>
        /// Resolves DriverVer through every [Strings] section and checks each resulting date
        /// string. Format problems are collected into one flag, so at most one 22.9.6 error is
        /// added. The future-date error, by contrast, can be added once for each resolved string
        /// that is too late.
        /// </summary>
        internal static void VerifyDriverDate(List<string> errors, XmlNode inf, string infPath, ISet<OperatingSystemsV2> operatingSystems)
        {
            XmlNode driverver;
            var isMissingOrUnParsable = false;
            var useLocalTime = false;

            // The INF element is expected to sit two levels below the driverPackage element. The
            // useLocalTime setting is read only if that grandparent really has that name.
            var driverPackage = inf.ParentNode.ParentNode;

            if (driverPackage.LocalName.Equals("driverPackage", StringComparison.Ordinal)
                && driverPackage.Attributes["useLocalTime"] != null)
            {
                // Boolean.Parse accepts "true" or "false" in any letter case. When the attribute
                // is absent, comparisons use UTC.
                useLocalTime = Boolean.Parse(driverPackage.Attributes["useLocalTime"].Value);
            }

            // A missing DriverVer item, or one without children, skips resolution and goes
            // straight to the single format error at the end.
            driverver = inf.SelectSingleNode("section[@name=\"version\"]/item[@key=\"driverver\"]");
            if (driverver == null || driverver.ChildNodes.Count == 0)
            {
                isMissingOrUnParsable = true;
            }
            else
            {
                DriverInfStringsUtility infStringsUtility = new DriverInfStringsUtility(inf);
                // With allLanguages set to true, DriverInfStringsUtility returns one string per
                // distinct resolution across all strings* sections, or the raw text when there are
                // none. A date token that differs by language is therefore checked once per
                // distinct value.
                System.Collections.Specialized.StringCollection driververAllStringsSection = infStringsUtility.ResolveTokens(driverver.FirstChild.InnerText, true);

                foreach (string driververStr in driververAllStringsSection)
                {
                    string driverDateStr;

                    // 10/1/2003,1.1.2.3
                    if (driververStr.IndexOf(',') > -1)
                    {
                        driverDateStr = driververStr.Split(',')[0];
                    }
                    // 10/1/2003
                    else
                    {
                        driverDateStr = driververStr;
                    }

                    // Pre-determined format: 08/22/2005
                    if (driverDateStr.Length != 10 || driverDateStr[2] != '/' || driverDateStr[5] != '/')
                    {
                        // A single-digit month or day, such as "8/22/2005" with length 9, fails
                        // here. Slashes at indexes 2 and 5 are required.
                        isMissingOrUnParsable = true;
                    }
                    else
                    {
                        try
                        {
                            // Invariant-culture parsing reads the text as month/day/year. A string
                            // with the right shape but impossible values, such as "13/40/2005",
                            // throws FormatException and is treated as unparsable.
                            var logDate = DateTime.Parse(driverDateStr, DateTimeFormatInfo.InvariantInfo);

                            // The parsed date has no time of day, so it is midnight. Adding one
                            // day to the current time lets tomorrow's date pass but rejects any
                            // later date. For example, at 23:00 UTC on 08/22, "08/23/2005" is
                            // accepted and "08/24/2005" is not.
                            var serverDate = useLocalTime ? DateTime.Now : DateTime.UtcNow;

                            var tomorrow = serverDate.Add(TimeSpan.FromDays(1));

                            if (logDate > tomorrow)
                            {
                                errors.Add(string.Format(CultureInfo.InvariantCulture,
                                    "22.9.7: DriverVer set to a date in the future (postdated DriverVer not allowed) in {0}.",
                                    infPath));
                            }
                        }
                        catch (System.FormatException)
                        {
                            isMissingOrUnParsable = true;
                        }
                    }
                }
            }
            // This one error stands for every kind of failure: a missing DriverVer, a malformed
            // string or an unparsable string.
            if (isMissingOrUnParsable)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    "22.9.6: DriverVer missing or in incorrect format in {0}", infPath));
            }
        }

        /// <summary>
        /// Runs only when [Manufacturer] has items. For each ARM family that the target set
        /// touches, it requires at least one decoration starting with that family's prefix across
        /// all manufacturer lines, and adds one error when there is none.
        /// </summary>
        internal static void FindARMModelDecorations(List<string> errors, XmlNode inf, string infPath, ISet<OperatingSystemsV2> operatingSystems)
        {
            var searchNode = inf.SelectNodes("section[@name=\"manufacturer\"]/item");
            bool flagIsFound;

            if (searchNode.Count > 0)
            {
                // Perform lookups
                if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64)))
                {
                    flagIsFound = false;
                    foreach (XmlNode item in searchNode)
                    {
                        // The index starts at 1 to skip the first child, which is the models
                        // section name, and checks only the decorations that follow it. StartsWith
                        // means a decoration such as "NTarm64.10.0" also matches.
                        for (var i = 1; i < item.ChildNodes.Count; i += 1)
                        {
                            if (item.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                flagIsFound = true;
                                // This break leaves only the inner loop. The outer loop keeps
                                // running, but the flag cannot go back to false, so the result is
                                // the same.
                                break;
                            }
                        }
                    }

                    if (flagIsFound == false)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM64 decorated model sections.", infPath));
                    }
                }

                if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM).ToList()))
                {
                    flagIsFound = false;
                    foreach (XmlNode item in searchNode)
                    {
                        for (var i = 1; i < item.ChildNodes.Count; i += 1)
                        {
                            // "ntarm64" decorations are for ARM64, so they do not count here.
                            if (item.ChildNodes[i].InnerText.StartsWith("ntarm", StringComparison.OrdinalIgnoreCase)
                                && !item.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                flagIsFound = true;
                                break;
                            }
                        }
                    }

                    if (flagIsFound == false)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM decorated model sections.", infPath));
                    }
                }
            }
        }


        /// <summary>
        /// Works like FindARMModelDecorations for ARM64, IA64 and AMD64. A family is checked only
        /// when the target set touches it, and each missing decoration prefix adds one error naming
        /// the INF.
        /// </summary>
        internal static void Find64BitModelDecorations(List<string> errors, XmlNode inf, string infPath, ISet<OperatingSystemsV2> operatingSystems)
        {
            var searchNode = inf.SelectNodes("section[@name=\"manufacturer\"]/item");
            bool flagIsFound;

            if (searchNode.Count > 0)
            {
                // The ARM64 check here matches the one in FindARMModelDecorations. If a caller
                // runs both checks, a missing NTARM64 decoration is reported twice.
                if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllARM64)))
                {
                    flagIsFound = false;
                    foreach (XmlNode item in searchNode)
                    {
                        // For example, a manufacturer line whose second child is "NTamd64"
                        // satisfies the AMD64 block, because the comparison ignores case. The
                        // AMD64 block would also accept "ntamd64.6.1".
                        for (var i = 1; i < item.ChildNodes.Count; i += 1)
                        {
                            if (item.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                flagIsFound = true;
                                break;
                            }
                        }
                    }

                    if (!flagIsFound)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM64 decorated model sections.", infPath));
                    }
                }

                // IA64 and x64 are tested separately. Targeting both means both prefixes must
                // appear somewhere in [Manufacturer].
                if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllIA64)))
                {
                    flagIsFound = false;
                    foreach (XmlNode item in searchNode)
                    {
                        for (var i = 1; i < item.ChildNodes.Count; i += 1)
                        {
                            if (item.ChildNodes[i].InnerText.StartsWith("ntia64", StringComparison.OrdinalIgnoreCase))
                            {
                                flagIsFound = true;
                                break;
                            }
                        }
                    }

                    if (!flagIsFound)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTIA64 decorated model sections.", infPath));
                    }
                }

                if (OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllX64)))
                {
                    flagIsFound = false;
                    foreach (XmlNode item in searchNode)
                    {
                        for (var i = 1; i < item.ChildNodes.Count; i += 1)
                        {
                            if (item.ChildNodes[i].InnerText.StartsWith("ntamd64", StringComparison.OrdinalIgnoreCase))
                            {
                                flagIsFound = true;
                                break;
                            }
                        }
                    }

                    if (!flagIsFound)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTAMD64 decorated model sections.", infPath));
                    }
                }
            }
        }

        /// <summary>
        /// First pass: every named section that maps to a signature attribute in
        /// Constants.SectionNameToSignatureAttribute is recorded in a bitmask. Along the way it
        /// checks for duplicates, for the driver-type feature set and for the DRM level. Second
        /// pass: each field listed under [SignatureAttributes] must name an attribute that the
        /// first pass recorded.
        /// </summary>
        internal static void VerifySignatureAttributes(
            List<string> errors,
            XmlNode inf,
            ISet<OperatingSystemsV2> operatingSystems,
            bool isAudioDriver,
            bool isGraphicsDriver)
        {
            // The bits accumulate across every section of this INF. The second pass relies on this
            // mask, so the first loop must finish before it runs.
            SignatureAttributes OsAgnosticAttributes = SignatureAttributes.None;

            XmlNodeList infSectionNodes = inf.SelectNodes("section[@name]");

            foreach (XmlNode sectionNode in infSectionNodes)
            {
                XmlAttribute sectionName = sectionNode.Attributes["name"];
                if (sectionName == null)
                {
                    continue;
                }

                // Section names are matched to the table ignoring case. Sections that are not in
                // the table are skipped without any message.
                var matchingElement = Constants.SectionNameToSignatureAttribute.FirstOrDefault(
                    sa => string.Equals(sa.SectionName, sectionName.Value, StringComparison.OrdinalIgnoreCase));

                if (matchingElement == null)
                {
                    continue;
                }

                // case where another file or section has the same signature attribute defined for the package
                if ((OsAgnosticAttributes & matchingElement.Attr) == matchingElement.Attr)
                {
                    // This fires when the bit is already set. For example, two sections that map
                    // to the same attribute give one error for the second section.
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "Incorrect signature request. {0} is defined more than once", matchingElement.SectionName));
                }

                OsAgnosticAttributes = OsAgnosticAttributes | matchingElement.Attr;

                // standardize format
                string sectionNameToCheck = matchingElement.SectionName.Split('.')[1];

                // case where an attribute not in our set
                if (!IsAttributeInFeatureSet(isAudioDriver, isGraphicsDriver, sectionNameToCheck))
                {
                    // IsAttributeInFeatureSet compares against the part of the table name between
                    // the first and second dot. An attribute allowed only for audio drivers is
                    // therefore an error on a graphics-only package.
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "Attribute {0} is not in feature set. ", matchingElement.SectionName));
                }

                // Check for an incorrect DRM level
                if (matchingElement.Attr == SignatureAttributes.DRM)
                {
                    // The DRM level is read from the first field of the first item in the section.
                    XmlNode drmLevelNode = sectionNode.SelectSingleNode("item/field");

                    // This is true when any target family is Windows 7 or later, as reported by
                    // OSUtility.ContainsAnyV2.
                    bool isOsWin7AndLater = OSUtility.ContainsAnyV2(operatingSystems, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows7AndAbove));

                    // Valid combinations are level 1300 when a Windows 7 or later target exists,
                    // and 1200 or 1300 when none does. For example, 1200 with a Windows 10 target
                    // fails, and 1300 with only Vista passes.
                    if(
                        (string.Equals(drmLevelNode.InnerText, "1300") && isOsWin7AndLater) 
                        ||
                        ((string.Equals(drmLevelNode.InnerText, "1200") || string.Equals(drmLevelNode.InnerText, "1300")) && !isOsWin7AndLater))
                    {
                        // xnor operator is performed above, this is the valid state
                    }
                    else
                    {
                        errors.Add(string.Format(CultureInfo.InvariantCulture,
                            "Invalid drmlevel of {0} (must be either 1300 for Windows7/Server2008R2 and above or 1200 for any OS below Windows7/Server2008R2 )",
                            drmLevelNode.InnerText));
                    }
                }
            }

            // go through all items now, checking manually specified attributes

            XmlNodeList itemNodes = inf.SelectNodes("section[@name = 'signatureattributes']/item[@key]/field");

            // Items without a key are left out by the query. Names that are not in the table are
            // ignored; only names that are in the table but whose bit was not set by a section are
            // reported.
            foreach (XmlNode itemNode in itemNodes)
            {
                string signatureName = itemNode.InnerText;
                var matchingElement = Constants.SectionNameToSignatureAttribute.FirstOrDefault(
                    sa => string.Equals(sa.SectionName, signatureName, StringComparison.OrdinalIgnoreCase));

                if (matchingElement != null)
                {
                    if ((matchingElement.Attr & OsAgnosticAttributes) != matchingElement.Attr)
                    {
                        errors.Add(string.Format(CultureInfo.InvariantCulture,
                            "The signature attribute '{0}' you tried to use is not defined", matchingElement.SectionName));
                    }
                }
            }
        }

        /// <summary>
        /// For each keyed item in [SignatureAttributes], requires a file with the same name in the
        /// driver package, or with the same name whose last character is replaced by an underscore.
        /// It adds one error per name that is not found.
        /// </summary>
        internal static void ValidateInfSignatureAttributeFilesExist(List<string> errors, XmlNode inf)
        {
            // The INF element's grandparent is the driver package. The file query below starts
            // with a slash, though, so it searches from the document root whatever this node is.
            XmlNode driverPackageNode = inf.ParentNode.ParentNode;
            XmlNodeList itemNodes = inf.SelectNodes("section[@name = 'signatureattributes']/item");

            foreach (XmlNode itemNode in itemNodes)
            {
                XmlAttribute keyAttribute = itemNode.Attributes["key"];
                if (keyAttribute == null)
                {
                    continue;
                }

                string signatureFilename = keyAttribute.Value;

                // The alternate name keeps every character except the last and adds an underscore.
                // For example, "driver.sys" also matches "driver.sy_".
                string signatureFilenameWithTrailing = string.Format("{0}_",
                    signatureFilename.Substring(0, signatureFilename.Length - 1));

                bool fileFound = false;
                // Names are compared ordinally and with case, unlike the section and key matching
                // elsewhere in this class.
                foreach (XmlNode fileNode in driverPackageNode.SelectNodes("/driverPackage/file"))
                {
                    XmlAttribute fileNameAttribute = fileNode.Attributes["name"];
                    if (fileNameAttribute != null &&
                        (string.Equals(fileNameAttribute.Value, signatureFilename, StringComparison.Ordinal) ||
                         string.Equals(fileNameAttribute.Value, signatureFilenameWithTrailing, StringComparison.Ordinal)))
                    {
                        fileFound = true;
                        break;
                    }
                }

                // The message names the INF through its parent element's name attribute, so the
                // INF element must have a parent with that attribute.
                if (!fileFound)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "Filename '{0}' in [signatureattributes] section of file '{1}' was not found in driver package",
                        signatureFilename, inf.ParentNode.Attributes["name"].Value));
                }
            }
        }

        /// <summary>
        /// Says whether an attribute is allowed for the driver type. The switch is ordinal and
        /// case-sensitive, so only these exact lowercase names are recognized.
        /// </summary>
        private static bool IsAttributeInFeatureSet(bool isAudioDriver, bool isGraphicsDriver, string attribute)
        {
            switch (attribute)
            {
                case "petrust":
                    // PETrust is allowed for audio or graphics drivers, and the DRM variants only
                    // for audio. The last group is allowed for every package.
                    return isAudioDriver || isGraphicsDriver;
                case "drm1200":
                case "drm1300":
                case "drm":
                    return isAudioDriver;

                case "windowshello":
                case "halext":
                case "elam":
                    return true;

                // An unrecognized name returns false, which VerifySignatureAttributes reports as
                // not in the feature set.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both bounds are included, so InBetween('F', 'A', 'F') is true. Callers pass uppercase
        /// text, which is why lowercase hex letters are never tested.
        /// </summary>
        private static bool InBetween(char value, char lowest, char highest)
        {
            return lowest <= value && value <= highest;
        }

        /// <summary>
        /// Joins the text of all child nodes with commas and no spaces, rebuilding the right side
        /// of an INF line for messages. For example, children "Install", "PCI\VEN_1" give
        /// "Install,PCI\VEN_1"; an item with no children gives an empty string.
        /// </summary>
        private static string CreateValue(XmlNode item)
        {
            StringBuilder value = new StringBuilder(128);
            for (int i = 0; i < item.ChildNodes.Count; ++i)
            {
                value.Append(item.ChildNodes[i].InnerText);
                // Checking the index before adding a comma means there is no trailing comma after
                // the last field.
                if (i < item.ChildNodes.Count - 1)
                {
                    value.Append(',');
                }
            }
            return value.ToString();
        }
    }
}
