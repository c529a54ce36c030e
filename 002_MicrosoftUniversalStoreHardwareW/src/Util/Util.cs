using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Util
{
#region Process - External exe/Process Utils
    public class ProcessUtil : IProcessUtil
    {
        /// <summary>
        /// Runs expand.exe to copy a single-file cabinet to destFilePath. It throws if no output
        /// file appears or if the tool reports a multi-file cabinet.
        /// </summary>
        public void CopyAndExpand(string sourceFilePath, string destFilePath)
        {
            // LowerCase - to address fact that CAB apis are case-sensitive
            string sourceFilePathLowerCase = sourceFilePath.ToLowerInvariant();

            using (Process process = new Process())
            {
                process.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "\"{0}\" \"{1}\"", sourceFilePathLowerCase, destFilePath);
                process.StartInfo.CreateNoWindow = true;
                // The full path into the system folder is used, so the expand.exe run is never one
                // found through the current directory or PATH.
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;

                process.Start();
                process.WaitForExit();

                // Output is read only to detect the multi-file message below. The exit code is not
                // checked.
                string output = process.StandardOutput.ReadToEnd();

                // The multi-file message is examined first, because the tool creates no
                // destination file for a multi-file cabinet.
                // The output is uppercased so the match ignores the tool's casing.
                if (output.ToUpper().Contains("DESTINATION DIRECTORY REQUIRED FOR A MULTI-FILE CAB"))
                {
                    throw new FileFormatException("We found an unsupported package type in your submission Filename: " + Path.GetFileName(sourceFilePath) + ". Please remove these file types and resubmit your package.");
                }

                if (!File.Exists(destFilePath))
                {
                    // If expand.exe fails to create the destFilePath, throw an exception
                    string errorMessage = string.Format("File could not be copied due to an issue. Please check the file ({0}) in the driver submission as it may be corrupted.", Path.GetFileName(sourceFilePath));
                    throw new Exceptions.FileNotCopiedException(errorMessage);
                }
            }
        }   
    }
    #endregion
}

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Exceptions
{
    #region FileNotCopiedException
    /// <summary>
    /// Thrown by CopyAndExpand when the expanded file is not produced.
    /// </summary>
    [Serializable]
    public class FileNotCopiedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the FileNotCopiedException class.
        /// </summary>
        public FileNotCopiedException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the FileNotCopiedException class with the specified error message.
        /// </summary>
        /// <param name="message">Specifies the message to be associated with the FileNotCopiedException</param>
        public FileNotCopiedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the FileNotCopiedException class with the specified error message. Puts the exception in to an inner exception.
        /// </summary>
        /// <param name="message">Specifies the message to be associated with the FileNotCopiedException</param>
        /// <param name="innerException">Specifies the inner exception to be associated with the FileNotCopiedException</param>
        public FileNotCopiedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    #endregion
}
