namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Thrown when a submission or its parts are not valid. Index names the submission entry at
    /// fault (-1 when none), and Errors and Warnings carry a failed signability test's findings.
    /// </summary>
    [Serializable]
    public class SubmissionBuilderException : Exception
    {
        public SubmissionBuilderException(ErrorCode errorCode, string message)
            : this(errorCode, message, -1, null, null, null)
        {
        }

        public SubmissionBuilderException(ErrorCode errorCode, string message, Exception innerException)
            : this(errorCode, message, -1, null, null, innerException)
        {
        }

        public SubmissionBuilderException(ErrorCode errorCode, string message, int index)
            : this(errorCode, message, index, null, null, null)
        {
        }

        public SubmissionBuilderException(ErrorCode errorCode, string message, int index, Exception innerException)
            : this(errorCode, message, index, null, null, innerException)
        {
        }

        public SubmissionBuilderException(ErrorCode errorCode, string message, int index, List<string> errors, List<string> warnings)
            : this(errorCode, message, index, errors, warnings, null)
        {
        }

        private SubmissionBuilderException(ErrorCode errorCode, string message, int index, List<string> errors, List<string> warnings, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            Index = index;
            Errors = errors ?? new List<string>();
            Warnings = warnings ?? new List<string>();
        }

        public ErrorCode ErrorCode { get; private set; }

        public int Index { get; private set; }

        public List<string> Errors { get; private set; }

        public List<string> Warnings { get; private set; }
    }

    /// <summary>
    /// The Windows protected files data file could not be read.
    /// </summary>
    [Serializable]
    public class WindowsFileProtectionDataFileLoadException : SubmissionBuilderException
    {
        public WindowsFileProtectionDataFileLoadException(Exception innerException)
            : base(ErrorCode.WindowsFileProtectionDataFileLoadException, "The Windows protected files data file could not be loaded.", innerException)
        {
        }
    }

    /// <summary>
    /// The Windows protected files data file does not have the expected hash.
    /// </summary>
    [Serializable]
    public class WindowsFileProtectionDataFileIntegrityException : SubmissionBuilderException
    {
        public WindowsFileProtectionDataFileIntegrityException()
            : base(ErrorCode.WindowsFileProtectionDataFileIntegrityException, "The Windows protected files data file failed its integrity check.")
        {
        }
    }
}
