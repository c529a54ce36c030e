/*
 * Builds test results packages. Xml assembles SubmissionInfo.xml text from defaults, which callers
 * override one field at a time. Write puts the named files into a name.content folder and
 * compresses that folder into name.cpk at maximum compression. The second Write overload pairs the
 * XML with a small log.wtl, so each package has both files.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System.IO;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;

    /// <summary>
    /// Writes test results packages: cabinets holding a SubmissionInfo.xml.
    /// </summary>
    internal static class Cpk
    {
        internal const string Version = "1.6.8318.0";

        /// <summary>
        /// The SubmissionInfo.xml of a package; a null field leaves its element out.
        /// </summary>
        internal static string Xml(string os = "Windows 7 Client x64", string category = "Device Logo", string subcategory = "Display", string qualification = "Designed for Windows", string submissionType = "Driver", string dtmVersion = Version, string deviceData = "<DeviceData Name=\"AdditionalQualification\">Power Enabled</DeviceData>")
        {
            // deviceData is inserted as is, not through Element, so passing null leaves an empty
            // SubmissionDeviceData element instead of dropping it.
            return "<Submission><DTMResults>" + Element("DTMVersion", dtmVersion) + "<ProductTested>"
                + Element("OS", os) + Element("Category", category) + Element("SubCategory", subcategory)
                + Element("Qualification", qualification) + Element("SubmissionType", submissionType)
                + "<SubmissionDeviceData>" + deviceData + "</SubmissionDeviceData></ProductTested></DTMResults></Submission>";
        }

        /// <summary>
        /// Writes name.cpk in folder holding the given files (name, text), and returns its path.
        /// </summary>
        internal static string Write(string folder, string name, params string[] files)
        {
            var content = Path.Combine(folder, name + ".content");
            Directory.CreateDirectory(content);
            // files alternates names and texts, so the loop steps by two; an odd count makes
            // files[i + 1] throw IndexOutOfRangeException.
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(content, files[i]), files[i + 1]);
            }

            var cpk = Path.Combine(folder, name + ".cpk");
            new CabinetInfo(cpk).CompressDirectory(content, true, CabinetCompressionLevel.Max, null, null);
            return cpk;
        }

        internal static string Write(string folder, string name, string submissionInfoXml)
        {
            return Write(folder, name, "SubmissionInfo.xml", submissionInfoXml, "log.wtl", "test log");
        }

        private static string Element(string name, string value)
        {
            // Values are inserted without escaping, so callers must pass text that is already
            // valid XML.
            return value == null ? string.Empty : "<" + name + ">" + value + "</" + name + ">";
        }
    }
}
