/*
 * Signature attributes as bit flags, each in its own bit, so DRM | HAL gives 0x05.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    [Flags]
    internal enum SignatureAttributes
    {
        None = 0,
        DRM = 0x01,
        PETrust = 0x02,
        HAL = 0x04,
        ELAM = 0x08,
        WindowsHello = 0x10
    }
}
