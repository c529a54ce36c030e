namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public enum InfValidatorType
    {
        Normal,
        
        /// <summary>
        /// Down Level means that the INF is restricted accordion to how the windows 10 engineers thought W10
        /// should be restricted. Restricts on Providers and Universal Signing.
        /// </summary>
        DownlevelOnly,

        /// <summary>
        /// Restricts that only Universal Content is allowed.
        /// </summary>
        Universal
    }
}
