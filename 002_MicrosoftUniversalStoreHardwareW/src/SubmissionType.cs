namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    /// <summary>
    /// Submission Type.
    /// </summary>
    public enum SubmissionType
    {
        /// <summary>
        /// Current.
        /// </summary>
        Initial = 0,

        /// <summary>
        /// Device Upgrade Analysis.
        /// </summary>
        Dua = 1,
    }
}
