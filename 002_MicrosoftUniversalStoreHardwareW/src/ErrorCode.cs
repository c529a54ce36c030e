using System;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    #region ErrorCode
    /// <summary>
    /// The ErrorCode enum provides possible error codes related to Driver Package 
    /// generation.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// All of the test requests should be the same.
        /// </summary>
        InconsistentCategory = 0,

        /// <summary>
        /// The SubCategory test results and Driver package is inconsistent.
        /// For example, the SubCategory test results is for Graphics Card and 
        /// Driver package is for SoundCard
        /// </summary>
        InconsistentSubcategory = 1,

        /// <summary>
        /// The test results file is duplicated.
        /// </summary>
        DuplicateEntry = 2,

        /// <summary>
        /// The test results is needed since there isn't any for 64 architecture.
        /// </summary>
        DriverNeeded = 3,

        /// <summary>
        /// The driver package uses Hardware ID exclusively used in Windows Vista.
        /// </summary>
        IntegratedErrorVista = 4,

        // Dupe IntegratedErrorVista
        IntegratedErrorWin7 = 31,

        /// <summary>
        /// The driver packaage needs to be signed with same test log.
        /// </summary>
        InconsistentTestLogs = 5,

        /// <summary>
        /// The driver package have explicitly a DriverType.
        /// </summary>
        InconsistentDriverType = 6,

        /// <summary>
        /// The driver package isn't duplicated since the status is mixed.
        /// For example, there isn't 64 architecture test result for the driver package.
        /// </summary>
        DuplicateDriver = 7,

        /// <summary>
        /// The locales of the driver package differ from the locales of the compatible test result.
        /// </summary>
        DuplicateLocales = 8,

        /// <summary>
        /// The symbols is inconsistent with test results.
        /// </summary>
        InconsistentSymbols = 9,

        /// <summary>
        /// The qualification levels of the test ressults files is mixed. 
        /// For example, some are "Designed for" and some are "Designed for Windows Vista"
        /// </summary>
        QualificationLevelsMix = 10,

        /// <summary>
        /// cpk file path is not in submissionInfo.xml file
        /// </summary>
        MissingCpkFilePath = 11,

        /// <summary>
        /// Missing cpk file in the path from xml
        /// </summary>
        MissingCpkFile = 12,

        /// <summary>
        /// Wrong cpk file
        /// </summary>
        WrongCpkFile = 13,

        /// <summary>
        /// Problem with reading from cpk file.
        /// cpk file isn't correct or corruputed
        /// </summary>
        CorruptCpkFile = 14,

        /// <summary>
        /// Version of the DTM used to generate the test results is too old.
        /// </summary>
        OldDtmBuild = 15,
        
        /// <summary>
        /// Required input is missing from .cpk, local schema file or DTM
        /// </summary>
        MissingFields = 16,

        /// <summary>
        /// SignabilityValidator failed in processing the driver package.
        /// </summary>
        SignabilityFailed = 17,

        /// <summary>
        /// List of driver packages is incomplete
        /// </summary>
        IncompleteList = 18,

        /// <summary>
        /// Driver package path missing
        /// </summary>
        MissingDriverPackagePath = 19,

        /// <summary>
        /// One or more CPK pacakges appear to be created using an old .XML namespace
        /// </summary>
        OldXml = 20,

        /// <summary>
        /// Driver package is missing readme file in Microsoft format
        /// </summary>
        MissingReadmeFile = 21,

        /// <summary>
        /// The numeric values are explicit, so reordering members does not change them.
        /// IntegratedErrorWin7 sits out of numeric order at 31.
        /// </summary>
        ServerR2Device_x64NotPresentError = 22,         // 2008 R2 driver submission is missing the x64 CPK

        /// <summary>
        /// These four are grouped with no doc comments. Their meaning comes only from where they
        /// are thrown.
        /// </summary>
        Not5SvvpCpks = 23,
        InconsistentSvvpCpks = 24,
        InconsistentSvvpOS = 25,
        DuplicateSvvpCpk = 26,

        /// <summary>
        /// 31 is used above by IntegratedErrorWin7. 34 and 37 are not assigned in this enum.
        /// </summary>
        ServerSubmissionsNotSupportedInVersion = 27,

        /// <summary>
        /// Kept only to hold the value 28. Any use produces a compiler warning.
        /// </summary>
        [Obsolete("Not used after Checkver18XXXXX")]
        CPK_FilesNotAllowedInDriverPackageFolders = 28,

        WindowsFileProtectionDataFileLoadException = 29,
        WindowsFileProtectionDataFileIntegrityException = 30,

        /// <summary>
        /// Numbered after 31, which IntegratedErrorWin7 already takes.
        /// </summary>
        Win7SubmissionsOnlySupportedInVersion = 32,
        
        ServerSystemSubmissionNotAllSameDTMVersion = 33,
        ServerSystem_x64NotPresentError = 35,           // Server System submission is missing the x64 CPK

        ServerR2System_x64NotPresentError = 36,         // 2008 R2 System submission is missing the x64 CPK

        /// <summary>
        /// The values jump from 36 to 38 here.
        /// </summary>
        InfNotInboxDriverInf = 38, // used in WST/Backend

        /// <summary>
        /// Despite the attribute, TestResultsInfo still throws this code for Systems submissions on
        /// Server 2003, so that use compiles with an obsolete warning.
        /// </summary>
        [Obsolete("Not used after Checkver19XXXXX")]
        Server2003SystemSubmissionsNoLongerAccepted = 39,
    }

    #endregion
    
}
