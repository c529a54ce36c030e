/*
 * Creates a fresh folder under the lowercased system temp path for one test, writes text or bytes
 * into it by relative path, and deletes the whole tree on Dispose. Write returns the full path so
 * callers can pass it on.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.Tests
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// An all-lowercase temporary folder that the tests write their files into; removed on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // A "n" format GUID is 32 hex digits with no hyphens, keeping each folder's name
            // unique.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath().ToLowerInvariant(), "hwtests", Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string Write(string relativePath, string text)
        {
            return Write(relativePath, Encoding.UTF8.GetBytes(text));
        }

        public string Write(string relativePath, byte[] bytes)
        {
            var path = System.IO.Path.Combine(Path, relativePath);
            // Parent folders are created first so nested relative paths such as "a/b.cpk" can be
            // written.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose()
        {
            // Checking existence first keeps a second Dispose, or one after the folder is gone,
            // from throwing.
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
