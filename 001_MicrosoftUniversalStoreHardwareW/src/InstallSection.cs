namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System.Globalization;

    /// <summary>
    /// Provides property access to the install section found in an inf file.
    /// </summary>
    public sealed class InstallSection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallSection" /> class.
        /// </summary>
        /// <param name="genericSection">The generic section.</param>
        internal InstallSection(GenericSection genericSection)
        {
            // FeatureScore is read as hex. A single digit gets a leading zero, and a "0x" or "x"
            // prefix is removed; "5" becomes "05", and "0xFF" becomes "FF", which is 255.
            string featureScore = genericSection["FeatureScore"];

            if (!string.IsNullOrWhiteSpace(featureScore))
            {
                if (featureScore.Length == 1)
                {
                    featureScore = "0" + featureScore;
                }
                else if (featureScore.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
                {
                    featureScore = featureScore.Substring(2);
                }
                else if (featureScore.StartsWith("x", System.StringComparison.OrdinalIgnoreCase))
                {
                    featureScore = featureScore.Substring(1);
                }
            }

            // The line with no key holds the plain reboot flag, and only the exact word "reboot",
            // in any case, counts.
            string reboot = genericSection[string.Empty];

            this.RebootRequired = !string.IsNullOrWhiteSpace(reboot) && reboot.Equals("reboot", System.StringComparison.OrdinalIgnoreCase);
            this.FeatureScore = featureScore;
            // A missing score becomes int.MaxValue, so it ranks after any score that is given.
            // Text that is not valid hex makes int.Parse throw.
            this.FeatureScoreNumericValue = string.IsNullOrWhiteSpace(this.FeatureScore)
                ? int.MaxValue
                : int.Parse(this.FeatureScore, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Gets the feature score.
        /// </summary>
        public string FeatureScore { get; private set; }

        /// <summary>
        /// Gets the feature score numeric value.
        /// </summary>
        public int FeatureScoreNumericValue { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the installation of this driver package
        /// requires a reboot.
        /// </summary>
        public bool RebootRequired { get; private set; }
    }
}
