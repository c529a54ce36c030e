namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    /// <summary>
    /// A problem found while the submission is built; a handler sets Cancel to stop the build.
    /// </summary>
    public class SubmissionErrorEventArgs : EventArgs
    {
        public SubmissionErrorEventArgs(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; private set; }

        public bool Cancel { get; set; }
    }
}
