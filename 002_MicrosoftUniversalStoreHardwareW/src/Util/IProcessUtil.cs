/*
 * Declares one operation, CopyAndExpand, taking a source and a destination file path.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Util
{
    public interface IProcessUtil
    {
        void CopyAndExpand(string sourceFilePath, string destFilePath);
    }
}
