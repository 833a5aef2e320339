using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace ArchiveWitness.App.Text;

[GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[DebuggerNonUserCode]
public class Main_Window
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Main_Window()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("ArchiveWitness.App.Text.Main_Window", typeof(Main_Window).Assembly);

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string ArchiveWitness_Text => L("ArchiveWitness_Text");
    public static string ArchiveWitness_Title => L("ArchiveWitness_Title");
    public static string AuthorizeDuplicateAsync_AcceptGroup_Text => L("AuthorizeDuplicateAsync_AcceptGroup_Text");
    public static string AuthorizeDuplicateAsync_AcceptThisDuplicateGroup_Text => L("AuthorizeDuplicateAsync_AcceptThisDuplicateGroup_Text");
    public static string AuthorizeDuplicateAsync_AuthorizedFromTheArchive_Text => L("AuthorizeDuplicateAsync_AuthorizedFromTheArchive_Text");
    public static string AuthorizeDuplicateAsync_CautionThisMatchUses_Text => L("AuthorizeDuplicateAsync_CautionThisMatchUses_Text");
    public static string AuthorizeDuplicateAsync_DuplicateDecisionsAreNot_Text => L("AuthorizeDuplicateAsync_DuplicateDecisionsAreNot_Text");
    public static string AuthorizeDuplicateAsync_DuplicateReviewUnavailable_Text => L("AuthorizeDuplicateAsync_DuplicateReviewUnavailable_Text");
    public static string AuthorizeDuplicateAsync_MarkEveryMatchingCopy_Text => L("AuthorizeDuplicateAsync_MarkEveryMatchingCopy_Text");
    public static string AuthorizeDuplicateAsync_TheGroupIsIdentified_Text => L("AuthorizeDuplicateAsync_TheGroupIsIdentified_Text");
    public static string AutoHideArchivesCtrlShiftA_Tooltip => L("AutoHideArchivesCtrlShiftA_Tooltip");
    public static string CalculateChecksumsOrCheckAFile_Tooltip => L("CalculateChecksumsOrCheckAFile_Tooltip");
    public static string ChecksumTools_Content => L("ChecksumTools_Content");
    public static string ClearAllFilters_Content => L("ClearAllFilters_Content");
    public static string ClearAllFilters_Tooltip => L("ClearAllFilters_Tooltip");
    public static string ClearSearch_Tooltip => L("ClearSearch_Tooltip");
    public static string CollapseTheFileInspectorCtrlShift_Tooltip => L("CollapseTheFileInspectorCtrlShift_Tooltip");
    public static string ExpandTheFileInspectorCtrlShift_Tooltip => L("ExpandTheFileInspectorCtrlShift_Tooltip");
    public static string Help_Content => L("Help_Content");
    public static string InitializeAsync_ArchiveWitnessCouldNot_StatusMessage => L("InitializeAsync_ArchiveWitnessCouldNot_StatusMessage");
    public static string InitializeAsync_InitializationFailed_Text => L("InitializeAsync_InitializationFailed_Text");
    public static string InitializeAsync_Ready_Text => L("InitializeAsync_Ready_Text");
    public static string InitializeAsync_ReadyRestoredPreviousJob_Text => L("InitializeAsync_ReadyRestoredPreviousJob_Text");
    public static string InitializeAsync_S_Text => L("InitializeAsync_S_Text");
    public static string Loading_Loading_Text => L("Loading_Loading_Text");
    public static string LoadLazyContentAsync_FilterChoicesCouldNot_Text => L("LoadLazyContentAsync_FilterChoicesCouldNot_Text");
    public static string MainWindowViewModel_TheCatalogPresentationRefresh_Text => L("MainWindowViewModel_TheCatalogPresentationRefresh_Text");
    public static string PinArchivesOpenCtrlShiftA_Tooltip => L("PinArchivesOpenCtrlShiftA_Tooltip");
    public static string RefreshActionText_RefreshAllOnlineFile_Text => L("RefreshActionText_RefreshAllOnlineFile_Text");
    public static string RefreshActionText_RefreshFileList_Text => L("RefreshActionText_RefreshFileList_Text");
    public static string SearchPathsFilenamesChecksumValuesOr_PlaceholderText => L("SearchPathsFilenamesChecksumValuesOr_PlaceholderText");
    public static string SelectedArchiveHeaderText_AllArchives_Text => L("SelectedArchiveHeaderText_AllArchives_Text");
    public static string Settings_Content => L("Settings_Content");
    public static string Settings_PersistSelectedArchiveAsync_ArchiveSelectionCouldNot_Text => L("Settings_PersistSelectedArchiveAsync_ArchiveSelectionCouldNot_Text");
    public static string Settings_PersistSelectedArchiveAsync_ArchiveWitnessWillKeep_Text => L("Settings_PersistSelectedArchiveAsync_ArchiveWitnessWillKeep_Text");
    public static string Settings_SaveWorkspacePreferencesAsync_ArchiveWitnessLeftThe_Text => L("Settings_SaveWorkspacePreferencesAsync_ArchiveWitnessLeftThe_Text");
    public static string Settings_SaveWorkspacePreferencesAsync_WorkspacePreferenceCouldNot_Text => L("Settings_SaveWorkspacePreferencesAsync_WorkspacePreferenceCouldNot_Text");
    public static string Settings_SetArchivesPanePinnedOpenAsync_ArchivesPanePinnedOpen_Text => L("Settings_SetArchivesPanePinnedOpenAsync_ArchivesPanePinnedOpen_Text");
    public static string Settings_SetArchivesPanePinnedOpenAsync_ArchivesPaneWillAuto_Text => L("Settings_SetArchivesPanePinnedOpenAsync_ArchivesPaneWillAuto_Text");
    public static string Settings_SetInspectorPaneExpandedAsync_FileInspectorCollapsedTo_Text => L("Settings_SetInspectorPaneExpandedAsync_FileInspectorCollapsedTo_Text");
    public static string Settings_SetInspectorPaneExpandedAsync_FileInspectorExpanded_Text => L("Settings_SetInspectorPaneExpandedAsync_FileInspectorExpanded_Text");
    public static string Settings_SetPaneWidthsAsync_PaneSizesSaved_Text => L("Settings_SetPaneWidthsAsync_PaneSizesSaved_Text");
    public static string ShowArchivesCtrlShiftA_Tooltip => L("ShowArchivesCtrlShiftA_Tooltip");
    public static string statusMessage_StartingArchiveWitness_statusMessage => L("statusMessage_StartingArchiveWitness_statusMessage");
    public static string TemporarilyShowArchivesPinItTo_Tooltip => L("TemporarilyShowArchivesPinItTo_Tooltip");
    public static string UpdateFrom_AFileRowCan_Text => L("UpdateFrom_AFileRowCan_Text");
    public static string UpdateHeaderLayout_Clear_Text => L("UpdateHeaderLayout_Clear_Text");
    public static string UpdateHeaderLayout_ClearAllFilters_Text => L("UpdateHeaderLayout_ClearAllFilters_Text");
    public static string UpdateHeaderLayout_Search_Text => L("UpdateHeaderLayout_Search_Text");
    public static string UpdateHeaderLayout_SearchPathsFilenamesChecksum_Text => L("UpdateHeaderLayout_SearchPathsFilenamesChecksum_Text");
    public static string Window_Development_Title => L("Window_Development_Title");
    private static string L(string id) => ResourceManager.GetString(id, resourceCulture);
}
