namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Describes an INF that ships with Windows together with the catalog files that belong to it.
    /// </summary>
    internal class InboxDriverInf
    {
        /// <summary>
        /// Filled once by the static constructor and holding a single entry for ntprint.
        /// </summary>
        public static InboxDriverInf[] List { get; private set; }

        private const string NTPrintInfFileName = "ntprint.inf";
        private const string NTPrintCatFileName = "ntprint.cat";

        static InboxDriverInf()
        {
            List = new[]
            {
                new InboxDriverInf
                {
                    InfFileName = NTPrintInfFileName,
                    CatFileNames = new[] { NTPrintCatFileName }
                }
            };
        }

        /// <summary>
        /// Private so the only instances are those built in the static constructor.
        /// </summary>
        private InboxDriverInf()
        {
        }

        /// <summary>
        /// Gets the file name of the inbox driver INF file.
        /// </summary>
        public string InfFileName { get; private set; }

        /// <summary>
        /// Gets the file name(s) of the inbox driver CAT(s).
        /// </summary>
        public string[] CatFileNames { get; private set; }
    }
}
