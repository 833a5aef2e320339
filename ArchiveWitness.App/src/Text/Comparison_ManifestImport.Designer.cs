using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace ArchiveWitness.App.Text;

[GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[DebuggerNonUserCode]
public class Comparison_ManifestImport
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Comparison_ManifestImport()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("ArchiveWitness.App.Text.Comparison_ManifestImport", typeof(Comparison_ManifestImport).Assembly);

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string BuildColumns_ArchiveChecksum_Text => L("BuildColumns_ArchiveChecksum_Text");
    public static string BuildColumns_ArchiveFilePath_Text => L("BuildColumns_ArchiveFilePath_Text");
    public static string BuildColumns_ArchiveLocation_Text => L("BuildColumns_ArchiveLocation_Text");
    public static string BuildColumns_ArchiveProtection_Text => L("BuildColumns_ArchiveProtection_Text");
    public static string BuildColumns_ChecksumFilePath_Text => L("BuildColumns_ChecksumFilePath_Text");
    public static string BuildColumns_ChecksumFileValues_Text => L("BuildColumns_ChecksumFileValues_Text");
    public static string Cancel_Content => L("Cancel_Content");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_AppliedChecksumFileDecisions_message => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_AppliedChecksumFileDecisions_message");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_ChecksumFileDecisionsAre_Text => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_ChecksumFileDecisionsAre_Text");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_DecisionEstablishedANew_message => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_DecisionEstablishedANew_message");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Ies_Text => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Ies_Text");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text");
    public static string ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Y_Text => L("ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Y_Text");
    public static string ComparisonReviewDialog_ApplyActions_Content => L("ComparisonReviewDialog_ApplyActions_Content");
    public static string ComparisonReviewDialog_ArchiveFilePath_Text => L("ComparisonReviewDialog_ArchiveFilePath_Text");
    public static string ComparisonReviewDialog_CheckFilesRecordsFresh_Text => L("ComparisonReviewDialog_CheckFilesRecordsFresh_Text");
    public static string ComparisonReviewDialog_ChecksumFileArchiveExternal_Text => L("ComparisonReviewDialog_ChecksumFileArchiveExternal_Text");
    public static string ComparisonReviewDialog_ChecksumFilePath_Text => L("ComparisonReviewDialog_ChecksumFilePath_Text");
    public static string ComparisonReviewDialog_ChooseAnActionOr_Text => L("ComparisonReviewDialog_ChooseAnActionOr_Text");
    public static string ComparisonReviewDialog_CompareOnly_Text => L("ComparisonReviewDialog_CompareOnly_Text");
    public static string ComparisonReviewDialog_ImportAsExternalCheck_Text => L("ComparisonReviewDialog_ImportAsExternalCheck_Text");
    public static string ComparisonReviewDialog_ImportAsSavedReference_Text => L("ComparisonReviewDialog_ImportAsSavedReference_Text");
    public static string ComparisonReviewDialog_RecordExternalObservationKeeps_Text => L("ComparisonReviewDialog_RecordExternalObservationKeeps_Text");
    public static string ComparisonReviewDialog_ReviewChecksumFileActions_Title => L("ComparisonReviewDialog_ReviewChecksumFileActions_Title");
    public static string DescribeFile_ListedPaths_Text => L("DescribeFile_ListedPaths_Text");
    public static string DescribeFile_StatusConflictingPaths_Text => L("DescribeFile_StatusConflictingPaths_Text");
    public static string DescribeFile_StatusListedListedChecksums_Text => L("DescribeFile_StatusListedListedChecksums_Text");
    public static string DescribeFile_StatusNotListed_Text => L("DescribeFile_StatusNotListed_Text");
    public static string ExternalCheckResultsRecordObservationsAt_Text => L("ExternalCheckResultsRecordObservationsAt_Text");
    public static string Folders_FolderTabs_Archive_Text => L("Folders_FolderTabs_Archive_Text");
    public static string Folders_FolderTabs_ChecksumFile_Text => L("Folders_FolderTabs_ChecksumFile_Text");
    public static string LeftFileDetails_ChecksumFile_Text => L("LeftFileDetails_ChecksumFile_Text");
    public static string LoadManifestGroupsAsync_NoAction_Text => L("LoadManifestGroupsAsync_NoAction_Text");
    public static string LoadManifestGroupsAsync_NoReviewedFilesAre_Text => L("LoadManifestGroupsAsync_NoReviewedFilesAre_Text");
    public static string ManifestImportTimeDialog_CustomTime_Text => L("ManifestImportTimeDialog_CustomTime_Text");
    public static string ManifestImportTimeDialog_EnterAnIsoTimestamp_Text => L("ManifestImportTimeDialog_EnterAnIsoTimestamp_Text");
    public static string ManifestImportTimeDialog_Importtime_GroupName => L("ManifestImportTimeDialog_Importtime_GroupName");
    public static string ManifestImportTimeDialog_TimeStatedExplicitlyIn_Text => L("ManifestImportTimeDialog_TimeStatedExplicitlyIn_Text");
    public static string ManifestImportTimeDialog_TimeTheFileWas_Text => L("ManifestImportTimeDialog_TimeTheFileWas_Text");
    public static string ManifestImportTimeDialog_TimeTheFileWas_Text_Variant2 => L("ManifestImportTimeDialog_TimeTheFileWas_Text_Variant2");
    public static string ManifestImportTimeDialog_TimestampIdentifiedInThe_Text => L("ManifestImportTimeDialog_TimestampIdentifiedInThe_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedChecksumFile_Text => L("ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedChecksumFile_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedSavedChecksum_Text => L("ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedSavedChecksum_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ChecksumFile_Text => L("ManifestWorkbench_QueueManifestReconciliation_ChecksumFile_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_CompletedSkippedErrors_message => L("ManifestWorkbench_QueueManifestReconciliation_CompletedSkippedErrors_message");
    public static string ManifestWorkbench_QueueManifestReconciliation_EnableFileChangesFor_Text => L("ManifestWorkbench_QueueManifestReconciliation_EnableFileChangesFor_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ExternalCheckTime_Text => L("ManifestWorkbench_QueueManifestReconciliation_ExternalCheckTime_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ImportChecksumEvidence_Text => L("ManifestWorkbench_QueueManifestReconciliation_ImportChecksumEvidence_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ManifestExecutionServicesAre_Text => L("ManifestWorkbench_QueueManifestReconciliation_ManifestExecutionServicesAre_Text");
    public static string ManifestWorkbench_QueueManifestReconciliation_ReconnectTheReviewedArchive_Text => L("ManifestWorkbench_QueueManifestReconciliation_ReconnectTheReviewedArchive_Text");
    public static string ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChangesFor_Text => L("ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChangesFor_Text");
    public static string ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChanges_Text => L("ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChanges_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_CheckFilesFromChecksum_Text => L("ManifestWorkbench_ReviewManifestImportAsync_CheckFilesFromChecksum_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_DurableManifestImportsAre_Text => L("ManifestWorkbench_ReviewManifestImportAsync_DurableManifestImportsAre_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_EnableFileChangesFor_Text => L("ManifestWorkbench_ReviewManifestImportAsync_EnableFileChangesFor_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_File_Text => L("ManifestWorkbench_ReviewManifestImportAsync_File_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_Files_Text => L("ManifestWorkbench_ReviewManifestImportAsync_Files_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_IfYouProceedTo_referenceWarning => L("ManifestWorkbench_ReviewManifestImportAsync_IfYouProceedTo_referenceWarning");
    public static string ManifestWorkbench_ReviewManifestImportAsync_ManifestImport_Text => L("ManifestWorkbench_ReviewManifestImportAsync_ManifestImport_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_NoImportActions_Text => L("ManifestWorkbench_ReviewManifestImportAsync_NoImportActions_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_NoneOfTheSelected_Text => L("ManifestWorkbench_ReviewManifestImportAsync_NoneOfTheSelected_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_OnAffectedFilesReferences_referenceWarning => L("ManifestWorkbench_ReviewManifestImportAsync_OnAffectedFilesReferences_referenceWarning");
    public static string ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text => L("ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text");
    public static string ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text_Variant2 => L("ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text_Variant2");
    public static string ManifestWorkbench_ReviewManifestImportAsync_SelectedIn_Text => L("ManifestWorkbench_ReviewManifestImportAsync_SelectedIn_Text");
    public static string Manifest_ApplyManifestSelectionAsync_FileChecksUnavailable_Text => L("Manifest_ApplyManifestSelectionAsync_FileChecksUnavailable_Text");
    public static string Manifest_ApplyManifestSelectionAsync_ImportUnavailable_Text => L("Manifest_ApplyManifestSelectionAsync_ImportUnavailable_Text");
    public static string Manifest_ApplyManifestSelectionAsync_PreparingSelectedFileChecks_Text => L("Manifest_ApplyManifestSelectionAsync_PreparingSelectedFileChecks_Text");
    public static string Manifest_ApplyManifestSelectionAsync_PreparingSelectedImportActions_Text => L("Manifest_ApplyManifestSelectionAsync_PreparingSelectedImportActions_Text");
    public static string Manifest_ApplyManifestSelectionAsync_RefreshTheChecksumFile_Text => L("Manifest_ApplyManifestSelectionAsync_RefreshTheChecksumFile_Text");
    public static string Manifest_BeginManifestProfile_ChooseAChecksumFile_StatusMessage => L("Manifest_BeginManifestProfile_ChooseAChecksumFile_StatusMessage");
    public static string Manifest_BeginManifestProfile_NewImportProfile_LinkName => L("Manifest_BeginManifestProfile_NewImportProfile_LinkName");
    public static string Manifest_BrowseManifestAsync_B3_Text => L("Manifest_BrowseManifestAsync_B3_Text");
    public static string Manifest_BrowseManifestAsync_Blake3_Text => L("Manifest_BrowseManifestAsync_Blake3_Text");
    public static string Manifest_BrowseManifestAsync_ChooseAChecksumFile_Text => L("Manifest_BrowseManifestAsync_ChooseAChecksumFile_Text");
    public static string Manifest_BrowseManifestAsync_Md5_Text => L("Manifest_BrowseManifestAsync_Md5_Text");
    public static string Manifest_BrowseManifestAsync_Sha1_Text => L("Manifest_BrowseManifestAsync_Sha1_Text");
    public static string Manifest_BrowseManifestAsync_Sha256_Text => L("Manifest_BrowseManifestAsync_Sha256_Text");
    public static string Manifest_BrowseManifestAsync_Sha512_Text => L("Manifest_BrowseManifestAsync_Sha512_Text");
    public static string Manifest_BrowseManifestAsync_Txt_Text => L("Manifest_BrowseManifestAsync_Txt_Text");
    public static string Manifest_CheckManifestFilesText_CheckFiles_Text => L("Manifest_CheckManifestFilesText_CheckFiles_Text");
    public static string Manifest_CheckManifestFilesTooltip_ReadAndHashSelected_Text => L("Manifest_CheckManifestFilesTooltip_ReadAndHashSelected_Text");
    public static string Manifest_CheckManifestFilesTooltip_ReconnectTheArchiveTo_Text => L("Manifest_CheckManifestFilesTooltip_ReconnectTheArchiveTo_Text");
    public static string Manifest_CheckManifestFilesTooltip_SelectAPresentProtected_Text => L("Manifest_CheckManifestFilesTooltip_SelectAPresentProtected_Text");
    public static string Manifest_ConfigurationHeading_ImportConfiguration_Text => L("Manifest_ConfigurationHeading_ImportConfiguration_Text");
    public static string Manifest_CoverageChoices_ArchiveIsASubset_Text => L("Manifest_CoverageChoices_ArchiveIsASubset_Text");
    public static string Manifest_CoverageChoices_DonTWorryAbout_Text => L("Manifest_CoverageChoices_DonTWorryAbout_Text");
    public static string Manifest_CoverageChoices_ManifestIsASubset_Text => L("Manifest_CoverageChoices_ManifestIsASubset_Text");
    public static string Manifest_CoverageChoices_ManifestShouldExactlyMatch_Text => L("Manifest_CoverageChoices_ManifestShouldExactlyMatch_Text");
    public static string Manifest_DeleteManifestProfileAsync_Cancel_Text => L("Manifest_DeleteManifestProfileAsync_Cancel_Text");
    public static string Manifest_DeleteManifestProfileAsync_DeleteImportProfile_Text => L("Manifest_DeleteManifestProfileAsync_DeleteImportProfile_Text");
    public static string Manifest_DeleteManifestProfileAsync_DeleteImportedEvidenceAnd_Text => L("Manifest_DeleteManifestProfileAsync_DeleteImportedEvidenceAnd_Text");
    public static string Manifest_DeleteManifestProfileAsync_DeleteProfile_Text => L("Manifest_DeleteManifestProfileAsync_DeleteProfile_Text");
    public static string Manifest_DeleteProfileLabel_DeleteProfile_Text => L("Manifest_DeleteProfileLabel_DeleteProfile_Text");
    public static string Manifest_ManifestAlgorithmOptions_Blake3_Text => L("Manifest_ManifestAlgorithmOptions_Blake3_Text");
    public static string Manifest_ManifestAlgorithmOptions_ChooseChecksumType_Text => L("Manifest_ManifestAlgorithmOptions_ChooseChecksumType_Text");
    public static string Manifest_ManifestBulkActions_RecommendedAction_Text => L("Manifest_ManifestBulkActions_RecommendedAction_Text");
    public static string Manifest_ManifestCoverageTooltip_SetsTheRecommendedTreatment_Text => L("Manifest_ManifestCoverageTooltip_SetsTheRecommendedTreatment_Text");
    public static string Manifest_ModeHeading_ImportMode_Text => L("Manifest_ModeHeading_ImportMode_Text");
    public static string Manifest_NewProfileLabel_NewProfile_Text => L("Manifest_NewProfileLabel_NewProfile_Text");
    public static string Manifest_OnSelectedManifestProfileChanged_Saved_ConfigurationStatus => L("Manifest_OnSelectedManifestProfileChanged_Saved_ConfigurationStatus");
    public static string Manifest_ProfileNameHeading_ProfileName_Text => L("Manifest_ProfileNameHeading_ProfileName_Text");
    public static string Manifest_RefreshManifestComparisonAsync_ManifestComparisonStorageIs_Text => L("Manifest_RefreshManifestComparisonAsync_ManifestComparisonStorageIs_Text");
    public static string Manifest_RefreshManifestComparisonAsync_PreparingChecksumFileComparison_LoadingText => L("Manifest_RefreshManifestComparisonAsync_PreparingChecksumFileComparison_LoadingText");
    public static string Manifest_RefreshManifestComparisonAsync_UnconfiguredChecksumTypes_Text => L("Manifest_RefreshManifestComparisonAsync_UnconfiguredChecksumTypes_Text");
    public static string Manifest_SaveManifestProfileAsync_ProfileCouldNotBe_Text => L("Manifest_SaveManifestProfileAsync_ProfileCouldNotBe_Text");
    public static string Manifest_SaveManifestProfileAsync_Saved_ConfigurationStatus => L("Manifest_SaveManifestProfileAsync_Saved_ConfigurationStatus");
    public static string Manifest_SourceMappingHeading_ChecksumFilePathOr_Text => L("Manifest_SourceMappingHeading_ChecksumFilePathOr_Text");
    public static string Manifest_Status_Match => L("Manifest_Status_Match");
    public static string Manifest_Status_Mismatch => L("Manifest_Status_Mismatch");
    public static string Manifest_Status_Missing => L("Manifest_Status_Missing");
    public static string Manifest_Status_MissingFromArchive => L("Manifest_Status_MissingFromArchive");
    public static string Manifest_Status_MissingFromManifest => L("Manifest_Status_MissingFromManifest");
    public static string Manifest_Status_MissingPreviouslyRemoved => L("Manifest_Status_MissingPreviouslyRemoved");
    public static string Manifest_Status_New => L("Manifest_Status_New");
    public static string Manifest_Status_NotChecked => L("Manifest_Status_NotChecked");
    public static string Manifest_Status_NotEstablished => L("Manifest_Status_NotEstablished");
    public static string Manifest_Status_PartialCurrentOnly => L("Manifest_Status_PartialCurrentOnly");
    public static string Manifest_Status_PartialSavedOnly => L("Manifest_Status_PartialSavedOnly");
    public static string Manifest_Status_Review => L("Manifest_Status_Review");
    public static string Manifest_Status_Unexpected => L("Manifest_Status_Unexpected");
    public static string Manifest_Status_UnexpectedNotFound => L("Manifest_Status_UnexpectedNotFound");
    public static string Manifest_Status_Unprotected => L("Manifest_Status_Unprotected");
    public static string Manifest_TargetMappingHeading_ArchivePathOrPattern_Text => L("Manifest_TargetMappingHeading_ArchivePathOrPattern_Text");
    public static string Manifest_WorkbenchTitle_ImportChecksumFile_Text => L("Manifest_WorkbenchTitle_ImportChecksumFile_Text");
    public static string ModifyImportTime_Text => L("ModifyImportTime_Text");
    public static string ModifyImportTime_Title => L("ModifyImportTime_Title");
    public static string MoreDetails_Text => L("MoreDetails_Text");
    public static string RightFileDetails_ArchiveFile_Text => L("RightFileDetails_ArchiveFile_Text");
    public static string SetTheTimeArchiveWitnessWill_Text => L("SetTheTimeArchiveWitnessWill_Text");
    public static string Sync_ActionLabel_AcceptRemoval_Text => L("Sync_ActionLabel_AcceptRemoval_Text");
    public static string Sync_ActionLabel_CheckFiles_Text => L("Sync_ActionLabel_CheckFiles_Text");
    public static string Sync_ActionLabel_CreateExpectedFileAnd_Text => L("Sync_ActionLabel_CreateExpectedFileAnd_Text");
    public static string Sync_ActionLabel_MarkUnexpected_Text => L("Sync_ActionLabel_MarkUnexpected_Text");
    public static string Sync_ActionLabel_RecordAndSaveAs_Text => L("Sync_ActionLabel_RecordAndSaveAs_Text");
    public static string Sync_ActionLabel_RecordExternalObservation_Text => L("Sync_ActionLabel_RecordExternalObservation_Text");
    public static string Sync_ActionLabel_RecordMissing_Text => L("Sync_ActionLabel_RecordMissing_Text");
    public static string Sync_ActionLabel_RemoveFromArchive_Text => L("Sync_ActionLabel_RemoveFromArchive_Text");
    public static string Sync_ActionLabel_RemoveUnexpectedRecord_Text => L("Sync_ActionLabel_RemoveUnexpectedRecord_Text");
    public static string Sync_ActionLabel_SaveReferenceChecksums_Text => L("Sync_ActionLabel_SaveReferenceChecksums_Text");
    public static string Sync_InspectorNotes_TheListedPathsOr_Text => L("Sync_InspectorNotes_TheListedPathsOr_Text");
    public static string Sync_InspectorNotes_ThereIsNoArchive_Text => L("Sync_InspectorNotes_ThereIsNoArchive_Text");
    public static string Sync_InspectorNotes_ThisArchiveFileIs_Text => L("Sync_InspectorNotes_ThisArchiveFileIs_Text");
    public static string Sync_InspectorNotes_ThisCheckIsOlder_Text => L("Sync_InspectorNotes_ThisCheckIsOlder_Text");
    public static string Sync_InspectorNotes_ThisFileIsOutside_Text => L("Sync_InspectorNotes_ThisFileIsOutside_Text");
    public static string Sync_InspectorNotes_ThisPathIsOutside_Text => L("Sync_InspectorNotes_ThisPathIsOutside_Text");
    public static string UseTime_Content => L("UseTime_Content");
    public static string Validate_EnterAValidDate_Text => L("Validate_EnterAValidDate_Text");
    public static string Validate_InterpretedAs_Text => L("Validate_InterpretedAs_Text");
    public static string YyyyMmDdHhMmSs_PlaceholderText => L("YyyyMmDdHhMmSs_PlaceholderText");

    private static string L(string id) => ResourceManager.GetString(id, resourceCulture);
}
