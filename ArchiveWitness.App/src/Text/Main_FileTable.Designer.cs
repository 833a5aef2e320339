namespace ArchiveWitness.App.Text {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Main_FileTable {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Main_FileTable() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("ArchiveWitness.App.Text.Main_FileTable", typeof(Main_FileTable).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Apply_AFilePresentationCannot_Text {
            get {
                return ResourceManager.GetString("Apply_AFilePresentationCannot_Text", resourceCulture);
            }
        }
        
        public static string Apply_ARetainedFileRow_Text {
            get {
                return ResourceManager.GetString("Apply_ARetainedFileRow_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Action_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Action_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Archive_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Archive_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Blake3_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Blake3_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Checksum_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Checksum_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Duplicate_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Duplicate_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_File_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_File_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Folder_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Folder_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Integrity_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Integrity_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Md5_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Md5_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Media_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Media_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Protection_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Protection_Text", resourceCulture);
            }
        }
        
        public static string ApplyDisplayPreferences_Size_Text {
            get {
                return ResourceManager.GetString("ApplyDisplayPreferences_Size_Text", resourceCulture);
            }
        }
        
        public static string BuildDigestFilter_Contains_PlaceholderText {
            get {
                return ResourceManager.GetString("BuildDigestFilter_Contains_PlaceholderText", resourceCulture);
            }
        }
        
        public static string BuildFileFilter_FilenameContains_PlaceholderText {
            get {
                return ResourceManager.GetString("BuildFileFilter_FilenameContains_PlaceholderText", resourceCulture);
            }
        }
        
        public static string BuildFileFilter_LoadingExtensions_Text {
            get {
                return ResourceManager.GetString("BuildFileFilter_LoadingExtensions_Text", resourceCulture);
            }
        }
        
        public static string BuildFolderFilter_FolderPathContains_PlaceholderText {
            get {
                return ResourceManager.GetString("BuildFolderFilter_FolderPathContains_PlaceholderText", resourceCulture);
            }
        }
        
        public static string BuildFolderFilter_LoadingFolders_Text {
            get {
                return ResourceManager.GetString("BuildFolderFilter_LoadingFolders_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_CheckNeeded_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_CheckNeeded_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_DaysSinceLastVerification_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_DaysSinceLastVerification_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_EvidenceStatus_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_EvidenceStatus_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_IncludeFilesWithNo_Content {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_IncludeFilesWithNo_Content", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_Match_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_Match_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_Maximum_PlaceholderText {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_Maximum_PlaceholderText", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_MaximumVerificationAge_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_MaximumVerificationAge_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_Minimum_PlaceholderText {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_Minimum_PlaceholderText", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_MinimumVerificationAge_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_MinimumVerificationAge_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_Mismatch_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_Mismatch_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_Missing_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_Missing_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_NotEstablished_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_NotEstablished_Text", resourceCulture);
            }
        }
        
        public static string BuildIntegrityFilter_UnreadableFailedRead_Text {
            get {
                return ResourceManager.GetString("BuildIntegrityFilter_UnreadableFailedRead_Text", resourceCulture);
            }
        }
        
        public static string BuildSizeFilter_Maximum_Text {
            get {
                return ResourceManager.GetString("BuildSizeFilter_Maximum_Text", resourceCulture);
            }
        }
        
        public static string BuildSizeFilter_MaximumSize_Text {
            get {
                return ResourceManager.GetString("BuildSizeFilter_MaximumSize_Text", resourceCulture);
            }
        }
        
        public static string BuildSizeFilter_Minimum_Text {
            get {
                return ResourceManager.GetString("BuildSizeFilter_Minimum_Text", resourceCulture);
            }
        }
        
        public static string BuildSizeFilter_MinimumSize_Text {
            get {
                return ResourceManager.GetString("BuildSizeFilter_MinimumSize_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_AcceptCurrentVersion_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_AcceptCurrentVersion_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Accepted_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Accepted_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_AcceptLocation_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_AcceptLocation_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_AddMissingChecksums_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_AddMissingChecksums_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Blank_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Blank_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_CalculatedNotAccepted_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_CalculatedNotAccepted_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_ChangedDuringRead_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_ChangedDuringRead_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_CheckIntegrity_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_CheckIntegrity_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_ChecksumMismatch_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_ChecksumMismatch_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_CheckUnexpectedFile_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_CheckUnexpectedFile_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Failed_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Failed_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Incomplete_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Incomplete_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Invalid_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Invalid_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_InventoryOnly_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_InventoryOnly_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Match_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Match_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_MediaProblem_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_MediaProblem_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Mismatch_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Mismatch_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Missing_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Missing_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_NoDuplicateFinding_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_NoDuplicateFinding_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_NoFilterIsAvailable_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_NoFilterIsAvailable_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_NotCompared_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_NotCompared_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_NotTested_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_NotTested_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Passed_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Passed_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Protected_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Protected_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_RecoverOrRetry_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_RecoverOrRetry_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_RemovedCopy_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_RemovedCopy_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Review_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Review_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_ReviewDuplicate_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_ReviewDuplicate_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_ReviewMoveOrRename_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_ReviewMoveOrRename_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_SaveChecksum_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_SaveChecksum_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_SearchActions_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_SearchActions_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_TestFailed_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_TestFailed_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_TimedOut_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_TimedOut_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Unreadable_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Unreadable_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Unsupported_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Unsupported_Text", resourceCulture);
            }
        }
        
        public static string BuildStaticContent_Warning_Text {
            get {
                return ResourceManager.GetString("BuildStaticContent_Warning_Text", resourceCulture);
            }
        }
        
        public static string Columns_Action_Label {
            get {
                return ResourceManager.GetString("Columns_Action_Label", resourceCulture);
            }
        }
        
        public static string Columns_Archive_Label {
            get {
                return ResourceManager.GetString("Columns_Archive_Label", resourceCulture);
            }
        }
        
        public static string Columns_Blake3_Label {
            get {
                return ResourceManager.GetString("Columns_Blake3_Label", resourceCulture);
            }
        }
        
        public static string Columns_Checksum_Label {
            get {
                return ResourceManager.GetString("Columns_Checksum_Label", resourceCulture);
            }
        }
        
        public static string Columns_Duplicate_Label {
            get {
                return ResourceManager.GetString("Columns_Duplicate_Label", resourceCulture);
            }
        }
        
        public static string Columns_File_Label {
            get {
                return ResourceManager.GetString("Columns_File_Label", resourceCulture);
            }
        }
        
        public static string Columns_Folder_Label {
            get {
                return ResourceManager.GetString("Columns_Folder_Label", resourceCulture);
            }
        }
        
        public static string Columns_Integrity_Label {
            get {
                return ResourceManager.GetString("Columns_Integrity_Label", resourceCulture);
            }
        }
        
        public static string Columns_Md5_Label {
            get {
                return ResourceManager.GetString("Columns_Md5_Label", resourceCulture);
            }
        }
        
        public static string Columns_Media_Label {
            get {
                return ResourceManager.GetString("Columns_Media_Label", resourceCulture);
            }
        }
        
        public static string Columns_Protection_Label {
            get {
                return ResourceManager.GetString("Columns_Protection_Label", resourceCulture);
            }
        }
        
        public static string Columns_Sha1_Label {
            get {
                return ResourceManager.GetString("Columns_Sha1_Label", resourceCulture);
            }
        }
        
        public static string Columns_Sha256_Label {
            get {
                return ResourceManager.GetString("Columns_Sha256_Label", resourceCulture);
            }
        }
        
        public static string Columns_Sha512_Label {
            get {
                return ResourceManager.GetString("Columns_Sha512_Label", resourceCulture);
            }
        }
        
        public static string Columns_Size_Label {
            get {
                return ResourceManager.GetString("Columns_Size_Label", resourceCulture);
            }
        }
        
        public static string FileColumnFilterFlyout_Apply_Content {
            get {
                return ResourceManager.GetString("FileColumnFilterFlyout_Apply_Content", resourceCulture);
            }
        }
        
        public static string FileColumnFilterFlyout_ClearFilter_Content {
            get {
                return ResourceManager.GetString("FileColumnFilterFlyout_ClearFilter_Content", resourceCulture);
            }
        }
        
        public static string FileNavigation_CopySelectedFullPathAsync_QuotedFullFilePath_StatusMessage {
            get {
                return ResourceManager.GetString("FileNavigation_CopySelectedFullPathAsync_QuotedFullFilePath_StatusMessage", resourceCulture);
            }
        }
        
        public static string FileNavigation_RevealSelectedFileAsync_LocationUnavailable_Text {
            get {
                return ResourceManager.GetString("FileNavigation_RevealSelectedFileAsync_LocationUnavailable_Text", resourceCulture);
            }
        }
        
        public static string FileNavigation_RevealSelectedFileAsync_RevealedInTheSystem_Text {
            get {
                return ResourceManager.GetString("FileNavigation_RevealSelectedFileAsync_RevealedInTheSystem_Text", resourceCulture);
            }
        }
        
        public static string FileNavigation_RevealSelectedFileAsync_TheFileIsNot_Text {
            get {
                return ResourceManager.GetString("FileNavigation_RevealSelectedFileAsync_TheFileIsNot_Text", resourceCulture);
            }
        }
        
        public static string FilePageStatusText_Files_Text {
            get {
                return ResourceManager.GetString("FilePageStatusText_Files_Text", resourceCulture);
            }
        }
        
        public static string FormatSizeInput_B_Text {
            get {
                return ResourceManager.GetString("FormatSizeInput_B_Text", resourceCulture);
            }
        }
        
        public static string FormatSizeInput_Mb_Text {
            get {
                return ResourceManager.GetString("FormatSizeInput_Mb_Text", resourceCulture);
            }
        }
        
        public static string LoadExtensionChoicesAsync_FileExtensions_Text {
            get {
                return ResourceManager.GetString("LoadExtensionChoicesAsync_FileExtensions_Text", resourceCulture);
            }
        }
        
        public static string LoadExtensionChoicesAsync_NoExtensionsMatchThe_Text {
            get {
                return ResourceManager.GetString("LoadExtensionChoicesAsync_NoExtensionsMatchThe_Text", resourceCulture);
            }
        }
        
        public static string LoadExtensionChoicesAsync_SearchExtensions_Text {
            get {
                return ResourceManager.GetString("LoadExtensionChoicesAsync_SearchExtensions_Text", resourceCulture);
            }
        }
        
        public static string LoadFolderChoicesAsync_NoFoldersMatchThe_Text {
            get {
                return ResourceManager.GetString("LoadFolderChoicesAsync_NoFoldersMatchThe_Text", resourceCulture);
            }
        }
        
        public static string LoadingFilePageText_LoadingFiles_Text {
            get {
                return ResourceManager.GetString("LoadingFilePageText_LoadingFiles_Text", resourceCulture);
            }
        }
        
        public static string LoadingFilePageText_LoadingUpToFiles_Text {
            get {
                return ResourceManager.GetString("LoadingFilePageText_LoadingUpToFiles_Text", resourceCulture);
            }
        }
        
        public static string OnFileGridContextRequested_CopyFullPath_Header {
            get {
                return ResourceManager.GetString("OnFileGridContextRequested_CopyFullPath_Header", resourceCulture);
            }
        }
        
        public static string OnFileGridContextRequested_CopyLatestChecksum_Header {
            get {
                return ResourceManager.GetString("OnFileGridContextRequested_CopyLatestChecksum_Header", resourceCulture);
            }
        }
        
        public static string OnFileGridContextRequested_CopySavedChecksum_Header {
            get {
                return ResourceManager.GetString("OnFileGridContextRequested_CopySavedChecksum_Header", resourceCulture);
            }
        }
        
        public static string OnFileGridContextRequested_CopyValue_Header {
            get {
                return ResourceManager.GetString("OnFileGridContextRequested_CopyValue_Header", resourceCulture);
            }
        }
        
        public static string OnFileGridContextRequested_RevealInSystemFile_Header {
            get {
                return ResourceManager.GetString("OnFileGridContextRequested_RevealInSystemFile_Header", resourceCulture);
            }
        }
        
        public static string ParseNonNegativeInt_TheMustBeA_Text {
            get {
                return ResourceManager.GetString("ParseNonNegativeInt_TheMustBeA_Text", resourceCulture);
            }
        }
        
        public static string ParseSize_B_Text {
            get {
                return ResourceManager.GetString("ParseSize_B_Text", resourceCulture);
            }
        }
        
        public static string ParseSize_SizesMustBeNon_Text {
            get {
                return ResourceManager.GetString("ParseSize_SizesMustBeNon_Text", resourceCulture);
            }
        }
        
        public static string RefreshFilesCoreAsync_AllArchives_Text {
            get {
                return ResourceManager.GetString("RefreshFilesCoreAsync_AllArchives_Text", resourceCulture);
            }
        }
        
        public static string RefreshFilesCoreAsync_FilesForCouldNot_FilePageLoadError {
            get {
                return ResourceManager.GetString("RefreshFilesCoreAsync_FilesForCouldNot_FilePageLoadError", resourceCulture);
            }
        }
        
        public static string RefreshFilesCoreAsync_Loading_Text {
            get {
                return ResourceManager.GetString("RefreshFilesCoreAsync_Loading_Text", resourceCulture);
            }
        }
        
        public static string RefreshFilesCoreAsync_Never_Text {
            get {
                return ResourceManager.GetString("RefreshFilesCoreAsync_Never_Text", resourceCulture);
            }
        }
        
        public static string RetryLoadingFiles_Content {
            get {
                return ResourceManager.GetString("RetryLoadingFiles_Content", resourceCulture);
            }
        }
        
        public static string SelectAllMatchingFilesAsync_SelectingAllMatchingFiles__fileLoadingMessageOverride {
            get {
                return ResourceManager.GetString("SelectAllMatchingFilesAsync_SelectingAllMatchingFiles__fileLoadingMessageOverride", resourceCulture);
            }
        }
        
        public static string SelectAllMatchingFilesText_SelectAllMatchingFiles_Text {
            get {
                return ResourceManager.GetString("SelectAllMatchingFilesText_SelectAllMatchingFiles_Text", resourceCulture);
            }
        }
        
        public static string Settings_SaveFileTableDisplayPreferencesAsync_ArchiveWitnessLeftThe_Text {
            get {
                return ResourceManager.GetString("Settings_SaveFileTableDisplayPreferencesAsync_ArchiveWitnessLeftThe_Text", resourceCulture);
            }
        }
        
        public static string Settings_SaveFileTableDisplayPreferencesAsync_ColumnPreferenceCouldNot_Text {
            get {
                return ResourceManager.GetString("Settings_SaveFileTableDisplayPreferencesAsync_ColumnPreferenceCouldNot_Text", resourceCulture);
            }
        }
        
        public static string Settings_SetFileTableColumnVisibilityAsync_UnknownFileTableColumn_Text {
            get {
                return ResourceManager.GetString("Settings_SetFileTableColumnVisibilityAsync_UnknownFileTableColumn_Text", resourceCulture);
            }
        }
        
        public static string ValidateRanges_MinimumSizeCannotBe_Text {
            get {
                return ResourceManager.GetString("ValidateRanges_MinimumSizeCannotBe_Text", resourceCulture);
            }
        }
        
        public static string ValidateRanges_MinimumVerificationAgeCannot_Text {
            get {
                return ResourceManager.GetString("ValidateRanges_MinimumVerificationAgeCannot_Text", resourceCulture);
            }
        }
    }
}
