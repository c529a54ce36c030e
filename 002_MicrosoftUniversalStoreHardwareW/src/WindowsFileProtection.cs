/*
 * Reports which operating-system families protect a given file name, using a table read once from
 * WindowsProtectedFiles.xml beside the assembly. The first call to Find builds the table through
 * the Lazy field. CreateWindowsProtectedFilesTable checks the file's SHA-1 hash against a fixed
 * value, then reads each child element of the root whose name parses as a
 * FileProtectionOperatingSystems flag, recording every listed file under that flag. Find returns
 * the combined flags for a name, MatchOS tests those flags against a set of OperatingSystemsV2
 * values through OSUtility, and ConvertToUserFriendly turns a single flag into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    internal static class WindowsFileProtection
    {
        /// <summary>
        /// Each family is one bit, so a file protected on several families carries the OR of their
        /// bits; for example, Windows2000 | Windows10 = 1 + 64 = 65.
        /// </summary>
        [Flags]
        public enum FileProtectionOperatingSystems : ushort
        {
            None = 0,

            Windows2000 = 1 << 0,

            WindowsXP_OrServer2003 = 1 << 1,

            WindowsVistaOrServer2008 = 1 << 2,

            Windows7OrServer2008R2 = 1 << 3,

            Windows8OrServer2012 = 1 << 4,

            WindowsNextOrServerNext = 1 << 5,

            Windows10 = 1 << 6,
        };

        private const string DataFileName = "WindowsProtectedFiles.xml";
        /// <summary>
        /// Compared as an exact string with the value returned by Utility.GetSha1FileHash, so any
        /// change to the data file's bytes also requires changing this constant.
        /// </summary>
        private const string DataFileExpectedSha1HashValue = "33870868fd5eca697a0de1c217526478a7d49ea0";

        /// <summary>
        /// Cached after the first DataFilePath read; null means the path has not been computed yet.
        /// </summary>
        private static string dataFilePath = null;

        /// <summary>
        /// Built on the first access to Value. In Lazy's default mode, an exception thrown by the
        /// factory is cached and rethrown on every later access, so a failed load is not retried.
        /// </summary>
        private static Lazy<Dictionary<string, FileProtectionOperatingSystems>> windowsProtectedFilesLookupTable =
            new Lazy<Dictionary<string, FileProtectionOperatingSystems>>(CreateWindowsProtectedFilesTable);

        //
        // Public static implementation
        //

        internal static string DataFilePath
        {
            get
            {
                if (dataFilePath == null)
                {
                    // Resolves to the directory holding this assembly's file, so the data file
                    // must be deployed next to the assembly.
                    dataFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(WindowsFileProtection).Assembly.Location), DataFileName);
                }

                return dataFilePath;
            }
        }

        public static FileProtectionOperatingSystems Find(string fileName)
        {
            FileProtectionOperatingSystems operatingSystems;
            // The lookup ignores case because the table uses StringComparer.OrdinalIgnoreCase; the
            // first call may throw the load or integrity exceptions raised while building the
            // table.
            if (windowsProtectedFilesLookupTable.Value.TryGetValue(fileName, out operatingSystems))
            {
                return operatingSystems;
            }

            // Return value is None if and only if fileName was not found in the list.
            return FileProtectionOperatingSystems.None;
        }

        /// Returns true if fileProtOS and os are:
        /// 1) Monolithic counterparts of equivalent operating systems or groups of operating systems. 
        /// 2) Monolithic counterparts of non-equivalent operating systems or groups of operating systems. For example, in the following cases a 
        /// false should be expected as a result: IA64 versus X64, Windows Vista versus Windows 7, Windows 8 versus Windows Server 2012, etc.
        public static bool MatchOS(FileProtectionOperatingSystems fileProtOS, ISet<OperatingSystemsV2> os)
        {
            // Each flag set in fileProtOS is tested separately, and any hit returns true. The
            // Windows2000 bit needs os to contain the whole Windows2000 expansion, while every
            // other bit needs only an overlap with its groups. Windows8OrServer2012 checks
            // AllWindows8 alone, and Windows10 checks the union of all the AllWindows_v100 groups
            // listed. None sets no bits, so it always gives false.
            return (fileProtOS.HasFlag(FileProtectionOperatingSystems.Windows2000) && OSUtility.ContainsV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.Windows2000)))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.WindowsXP_OrServer2003) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsXP)
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsServer2003))))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.WindowsVistaOrServer2008) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsVista)
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsServer2008))))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.Windows7OrServer2008R2) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows7)
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindowsServer2008R2))))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.Windows8OrServer2012) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows8)))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.WindowsNextOrServerNext) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v63)))
                || (fileProtOS.HasFlag(FileProtectionOperatingSystems.Windows10) && OSUtility.ContainsAnyV2(os, OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100)
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_RS1))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_RS2))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_RS3))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_RS4))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_RS5))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_19H1))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_VB))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_FE))
                    .Union(OSUtility.GetOperatingSystemList(OperatingSystemsV2.AllWindows_v100_CO))));
        }

        public static string ConvertToUserFriendly(FileProtectionOperatingSystems fileProtOS)
        {
            // Only exact single-flag values have display text; a combination such as Windows2000 |
            // Windows10, or None itself, falls to the default and returns "None".
            switch (fileProtOS)
            {
                case FileProtectionOperatingSystems.Windows2000:
                    return "Windows 2000";

                case FileProtectionOperatingSystems.WindowsXP_OrServer2003:
                    return "Windows XP/Windows Server 2003";

                case FileProtectionOperatingSystems.WindowsVistaOrServer2008:
                    return "Windows Vista/Windows Server 2008";

                case FileProtectionOperatingSystems.Windows7OrServer2008R2:
                    return "Windows 7/Windows Server 2008 R2";

                case FileProtectionOperatingSystems.Windows8OrServer2012:
                    return "Windows 8/Windows Server 2012";

                case FileProtectionOperatingSystems.WindowsNextOrServerNext:
                    return "Windows 6.3/Windows Server 6.3";

                case FileProtectionOperatingSystems.Windows10:
                    return "Windows 10/Windows Server 10";

                default:
                    return FileProtectionOperatingSystems.None.ToString();
            }
        }

        /// The function may throw exceptions.
        private static Dictionary<string, FileProtectionOperatingSystems> CreateWindowsProtectedFilesTable()
        {
            // Case-insensitive keys, so file names that differ only in case share one entry.
            var table = new Dictionary<string, FileProtectionOperatingSystems>(StringComparer.OrdinalIgnoreCase);

            // Prepare to read data file.
            string fileHash;
            try
            {
                // Any failure while reading or hashing the file is wrapped in
                // WindowsFileProtectionDataFileLoadException.
                fileHash = Utility.GetSha1FileHash(DataFilePath);
            }
            catch (Exception ex)
            {
                throw new WindowsFileProtectionDataFileLoadException(ex);
            }

            // A hash mismatch stops the load before any parsing, so an altered file never produces
            // a partial table.
            if (fileHash != DataFileExpectedSha1HashValue)
            {
                throw new WindowsFileProtectionDataFileIntegrityException();
            }

            // Load and read data file.
            var xmlData = new XmlDocument();
            xmlData.Load(DataFilePath);
            // Every direct child of the WindowsProtectedFiles root is examined; comment and text
            // nodes have names such as #comment that fail to parse and are skipped.
            foreach (var node in xmlData.SelectSingleNode("WindowsProtectedFiles").ChildNodes)
            {
                var os = ConvertToFileProtectionOperatingSystems((node as XmlNode).Name);
                if (os == FileProtectionOperatingSystems.None)
                {
                    continue;
                }

                // Parse files.
                var files = (node as XmlNode).InnerText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var file in files)
                {
                    // Update table.
                    var fileName = file.Trim();
                    FileProtectionOperatingSystems os1;
                    // A file listed under several elements accumulates their bits; for example,
                    // one listed under Windows7OrServer2008R2 (8) and Windows10 (64) ends with 72.
                    if (table.TryGetValue(fileName, out os1))
                    {
                        table[fileName] = os1 | os;
                    }
                    else
                    {
                        table[fileName] = os;
                    }
                }
            }

            return table;
        }

        private static FileProtectionOperatingSystems ConvertToFileProtectionOperatingSystems(string osString)
        {
            // The element name is matched to a flag name ignoring case; a failed parse maps to
            // None, which the caller skips.
            if (Enum.TryParse(osString, true /*ignoreCase*/, out FileProtectionOperatingSystems result))
            {
                return result;
            }
            else
            {
                return FileProtectionOperatingSystems.None;
            }
        }
    }
}
