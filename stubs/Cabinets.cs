// Stand-in for the outside cabinet library, which can't be had here: it reads, lists, extracts and
// creates .cab files by running Debian's gcab, with only the members that this project calls.
namespace Microsoft.UniversalStore.HardwareWorkflow.Cabinets
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public enum CabinetCompressionLevel
    {
        None,
        Fast,
        Max
    }

    /// <summary>
    /// Progress of a cabinet being written: the file just added and the bytes added so far.
    /// </summary>
    public class CabinetStatus
    {
        public string CurrentFileName { get; internal set; }

        public long FileBytesProcessed { get; internal set; }

        public long TotalFileBytes { get; internal set; }
    }

    public delegate void CabinetStatusCallback(CabinetStatus status, object context);

    public class CabinetInfo
    {
        private readonly string _path;

        public CabinetInfo(string path)
        {
            _path = Path.GetFullPath(path);
        }

        public bool Exists
        {
            get { return File.Exists(_path); }
        }

        public bool IsValid()
        {
            return Exists && Gcab(null, "--list", _path) == 0;
        }

        /// <summary>
        /// Extracts the member named name (compared without regard to case) to destinationPath;
        /// nothing is written when the cabinet has no such member.
        /// </summary>
        public void ExtractFile(string name, string destinationPath)
        {
            var folder = Path.Combine(Path.GetTempPath(), "cab" + Guid.NewGuid().ToString("n"));
            try
            {
                ExtractAll(folder, true);
                var member = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => string.Equals(Path.GetRelativePath(folder, f).Replace('/', '\\'), name.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase));
                if (member != null)
                {
                    File.Copy(member, destinationPath, true);
                }
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Extracts every member into folder, keeping the members' folders when preservePaths is
        /// set and putting them all in folder otherwise.
        /// </summary>
        public void ExtractAll(string folder, bool preservePaths)
        {
            Directory.CreateDirectory(folder);
            if (Gcab(folder, "--extract", _path) != 0)
            {
                throw new IOException("The cabinet " + _path + " could not be extracted.");
            }

            if (!preservePaths)
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => Path.GetDirectoryName(f) != Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)))
                {
                    File.Move(file, Path.Combine(folder, Path.GetFileName(file)), true);
                }
            }
        }

        /// <summary>
        /// Writes the files of folder into this cabinet, named by their paths relative to folder, and
        /// calls callback once for each file added.
        /// </summary>
        public void CompressDirectory(string folder, bool includeSubfolders, CabinetCompressionLevel compressionLevel, CabinetStatusCallback callback, object context)
        {
            var files = Directory.GetFiles(folder, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            var arguments = new[] { "--create" }.Concat(compressionLevel == CabinetCompressionLevel.None ? new string[0] : new[] { "--zip" })
                .Concat(new[] { _path }).Concat(files).ToArray();
            if (Gcab(folder, arguments) != 0)
            {
                throw new IOException("The cabinet " + _path + " could not be created.");
            }

            if (callback != null)
            {
                var status = new CabinetStatus { TotalFileBytes = files.Sum(f => new FileInfo(Path.Combine(folder, f)).Length) };
                foreach (var file in files)
                {
                    status.CurrentFileName = file;
                    status.FileBytesProcessed += new FileInfo(Path.Combine(folder, file)).Length;
                    callback(status, context);
                }
            }
        }

        private static int Gcab(string workingDirectory, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("gcab") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (workingDirectory != null)
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using (var process = Process.Start(startInfo))
            {
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
