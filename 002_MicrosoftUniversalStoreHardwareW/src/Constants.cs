namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;

    /// <summary>
    /// Values shared by the driver package, INF and submission code.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// From the driverPackage element: every catalog element, files inside cabinets included.
        /// </summary>
        internal const string XPathCatalogNodes = ".//catalog";

        /// <summary>
        /// From the driverPackage element: a catalog element of a file that holds a parsed INF.
        /// </summary>
        internal const string XPathInfCatalogNode = "file[inf]/catalog";

        /// <summary>
        /// From the document: the package files that carry a signature attribute.
        /// </summary>
        internal const string XPathFilesNodeWithSigAttr = "/driverPackage/file[@signatureAttribute]";

        /// <summary>
        /// The INF XML's lowercased [SignatureAttributes.*] section names and their attributes.
        /// </summary>
        internal static readonly IEnumerable<SignatureAttributeName> SectionNameToSignatureAttribute = new[]
        {
            new SignatureAttributeName("signatureattributes.drm", SignatureAttributes.DRM),
            new SignatureAttributeName("signatureattributes.petrust", SignatureAttributes.PETrust),
            new SignatureAttributeName("signatureattributes.halext", SignatureAttributes.HAL),
            new SignatureAttributeName("signatureattributes.elam", SignatureAttributes.ELAM),
            new SignatureAttributeName("signatureattributes.windowshello", SignatureAttributes.WindowsHello),
        };

        /// <summary>
        /// The signature attribute combinations a package may request; None lets a package without
        /// attributes pass.
        /// </summary>
        internal static readonly ICollection<SignatureAttributes> ValidAttributeCombinations = new HashSet<SignatureAttributes>
        {
            SignatureAttributes.None,
            SignatureAttributes.PETrust | SignatureAttributes.DRM,
            SignatureAttributes.PETrust,
            SignatureAttributes.DRM,
            SignatureAttributes.HAL,
            SignatureAttributes.ELAM,
            SignatureAttributes.WindowsHello,
        };

        private static readonly CatalogAttributeInfo PETrustAttribute = new CatalogAttributeInfo("PETrust", "true");
        private static readonly CatalogAttributeInfo HalExtAttribute = new CatalogAttributeInfo("HalExt", "true");
        private static readonly CatalogAttributeInfo ElamAttribute = new CatalogAttributeInfo("ELAM", "true");
        private static readonly CatalogAttributeInfo WindowsHelloAttribute = new CatalogAttributeInfo("WindowsHello", "true");
        private static readonly CatalogAttributeInfo DrmLevel1200Attribute = new CatalogAttributeInfo("DRMLevel", "1200");
        private static readonly CatalogAttributeInfo DrmLevel1300Attribute = new CatalogAttributeInfo("DRMLevel", "1300");

        /// <summary>
        /// The true/false items of [SignatureAttributes.*] and the catalog attribute each one sets.
        /// </summary>
        internal static readonly IDictionary<string, CatalogAttributeInfo> GlobalInfAttributeToCatalogAttribute = new Dictionary<string, CatalogAttributeInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { "petrust", PETrustAttribute },
            { "halext", HalExtAttribute },
            { "elam", ElamAttribute },
            { "windowshello", WindowsHelloAttribute },
        };

        /// <summary>
        /// The per-file signature attributes written by DriverInfInfo and their catalog attributes.
        /// </summary>
        internal static readonly IDictionary<string, CatalogAttributeInfo> InfFileToCatalogAttribute = new Dictionary<string, CatalogAttributeInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { "petrust", PETrustAttribute },
            { "halext", HalExtAttribute },
            { "elam", ElamAttribute },
            { "windowshello", WindowsHelloAttribute },
            { "drmlevel1200", DrmLevel1200Attribute },
            { "drmlevel1300", DrmLevel1300Attribute },
        };

        internal static readonly ICollection<CatalogAttributeInfo> AttributesRequiringPageHashes = new[] { PETrustAttribute, DrmLevel1200Attribute, DrmLevel1300Attribute };

        internal static readonly CatalogAttributeInfo PageHashesAttribute = new CatalogAttributeInfo("PageHashes", "true");

        /// <summary>
        /// [0] is given to unclassified and down-level entries; XP/2003/2008 results map [2], [3]
        /// and "Unknown" to [1].
        /// </summary>
        internal static readonly string[] QualificationLevels =
        {
            "Designed for Windows",
            "Designed for Windows XP",
            "Certified for Windows Vista",
            "Works with Windows Vista",
        };
    }
}
