using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Utility functions.
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// Represents the data element to be hashed.
        /// </summary>
        public enum HashType
        { 
            /// <summary>
            /// SHA-1
            /// </summary>
            SHA1 = 0,

            /// <summary>
            /// SHA-256
            /// </summary>
            SHA256 = 1,

            /// <summary>
            /// SHA-384
            /// </summary>
            SHA384 = 2,

            /// <summary>
            /// SHA-512
            /// </summary>
            SHA512 = 3,

            /// <summary>
            /// MD5
            /// </summary>
            MD5 = 4,

            /// <summary>
            /// RIPEMD160
            /// </summary>
            RIPEMD160 = 5
        }

        /// <summary>
        /// Produces "&lt;temp&gt;wst\&lt;guid&gt;\" with the platform's separator, all lowercase
        /// because the package code lowercases the cache paths it opens. The trailing separator
        /// lets callers append file names directly.
        /// </summary>
        private static readonly string TempPathFormat = "{0}wst" + Path.DirectorySeparatorChar + "{1}" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Gets the hash for a file.
        /// </summary>
        /// <param name="filePath">The full path of target file.</param>
        /// <param name="hashType">The type of hashing required.</param>
        /// <returns>The hash string.</returns>
        /// <remarks>
        /// It returns the hexadecimal string representation of the file hash.
        /// </remarks>
        public static string GetFileHash(string filePath, HashType hashType)
        {
            // FileShare.Read lets other readers keep the file open while it is hashed. Writers are
            // refused.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
            using (HashAlgorithm hasher = GetHasher(hashType))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hasher.ComputeHash(fs))
                {
                    // Lowercase hex, two characters per byte. SHA-1 gives 40 characters and
                    // SHA-256 gives 64.
                    sb.AppendFormat("{0:x2}", b);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the Sha1 hash for a file.
        /// </summary>
        /// <param name="filePath">The full path of target file.</param>
        /// <returns>The hash string.</returns>
        /// <remarks>
        /// It returns string of hexidecemal value of 40 length long
        /// representation of the file.
        /// </remarks>
        public static string GetSha1FileHash(string filePath)
        {
            return Utility.GetFileHash(filePath, HashType.SHA1);
        }

        internal static string CreateTempPath()
        {
            string newTempPath = string.Format(
                CultureInfo.InvariantCulture,
                TempPathFormat,
                Path.GetTempPath(),
                Guid.NewGuid());

            // CreateDirectory also creates the WST parent folder if it is missing.
            DirectoryInfo dirInfo = Directory.CreateDirectory(newTempPath);
            return dirInfo.FullName;
        }

        /// <summary> 
        /// Creates a unique directory under the given path and returns its full path.
        /// </summary> 
        /// <returns> new directory path. 
        /// </returns> 
        internal static string CreateCachePath(string path)
        {
            // A fresh GUID name makes each call's folder distinct even under the same parent.
            string cachePath = Path.Combine(path, Guid.NewGuid().ToString());
            DirectoryInfo dirInfo = Directory.CreateDirectory(cachePath);
            // The separator is appended so callers can concatenate file names, matching
            // CreateTempPath.
            return dirInfo.FullName + Path.DirectorySeparatorChar;
        }

        internal static void DeleteTempDirectory(string path)
        {
            try
            {
                // This is a recursive delete. Every failure, including a missing folder, is
                // ignored, so callers never learn whether cleanup happened.
                Directory.Delete(path, true);
            }
            catch (System.Exception)
            {
            }
        }

        private static System.Security.Cryptography.HashAlgorithm GetHasher(HashType hashType)
        {
            switch (hashType)
            {
                case HashType.SHA256: return new SHA256Managed();
                case HashType.SHA384: return new SHA384Managed();
                case HashType.SHA512: return new SHA512Managed();
                case HashType.MD5: return new MD5CryptoServiceProvider();
                case HashType.RIPEMD160: throw new PlatformNotSupportedException("RIPEMD-160 is not available on this platform.");
                // Any value outside the enum falls back to SHA-1.
                case HashType.SHA1:
                default: return new SHA1CryptoServiceProvider();
            }
        }
    }
}
