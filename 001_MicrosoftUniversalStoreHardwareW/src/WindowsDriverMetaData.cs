namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    /// <summary>
    /// Combines WDMv2/3 expected (sorted) metadata fields for an entry in the PnP DB.
    /// </summary>
    public struct WindowsDriverMetaData
    {
        /// <summary>
        /// Score and Os can only be set inside this assembly; outside callers can only read them.
        /// </summary>
        public struct FeatureScore
        {
            /// <summary>
            /// in 0xY.RRR.WWW.TTT format where (by definition) : Y = Project Y, R = Release, W = Week, T = Iteration.
            /// </summary>
            public string Score { get;  internal set; }
            public string Os { get; internal set; }
        }
        /// <summary>
        /// This is a struct, so copies share this array reference but not the other fields.
        /// </summary>
        public FeatureScore[] FeatureScores { get; set; }

        public string HardwareID { get; set; }

        /// <summary>
        /// e.g. Vendor_Webcam_WHQL_07062008_3.21.1.0_093895
        /// </summary>
        public string WhqlDriverID { get; set; }

        public string Manufacturer { get; set; }

        public string Provider { get; set; }

        public string Model { get; set; }

        public string Company { get; set; }

        public string Class { get; set; }

        /// <summary>
        /// e.g. 7/6/2008
        /// </summary>
        public string DriverVerDate { get; set; }

        /// <summary>
        /// e.g. 3.21.1.0
        /// </summary>
        public string DriverVerVersion { get; set; }
    }
}
