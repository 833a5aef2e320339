using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace ArchiveWitness.App.Text;

[GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[DebuggerNonUserCode]
public class Main_JobOperations
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Main_JobOperations()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("ArchiveWitness.App.Text.Main_JobOperations", typeof(Main_JobOperations).Assembly);

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string QueueArchiveCloneOperation_ArchiveClone => L("QueueArchiveCloneOperation_ArchiveClone");
    public static string QueueArchiveCloneOperation_ClonedFilesAndEmptyFolders_Text => L("QueueArchiveCloneOperation_ClonedFilesAndEmptyFolders_Text");
    public static string QueueArchiveCloneOperation_ReconnectTheReviewedDestination_Text => L("QueueArchiveCloneOperation_ReconnectTheReviewedDestination_Text");
    public static string QueueArchiveCloneOperation_ResumeTheSavedSourceAnd_Text => L("QueueArchiveCloneOperation_ResumeTheSavedSourceAnd_Text");
    public static string QueueArchiveCloneOperation_TheSavedSourceHasBeen_Text => L("QueueArchiveCloneOperation_TheSavedSourceHasBeen_Text");
    public static string QueueArchiveRemovalOperationAsync_DeleteForeverChoice_Text => L("QueueArchiveRemovalOperationAsync_DeleteForeverChoice_Text");
    public static string QueueArchiveRemovalOperationAsync_ModeTheseSelectedFiles_ArchiveRootFileRemovalFolder_Text => L("QueueArchiveRemovalOperationAsync_ModeTheseSelectedFiles_ArchiveRootFileRemovalFolder_Text");
    public static string QueueArchiveRemovalOperationAsync_ModeThisRemovesDatabaseOwnedOldLocations_Text => L("QueueArchiveRemovalOperationAsync_ModeThisRemovesDatabaseOwnedOldLocations_Text");
    public static string QueueArchiveRemovalOperationAsync_PhysicalRemovalEveryDirectFileInside_note => L("QueueArchiveRemovalOperationAsync_PhysicalRemovalEveryDirectFileInside_note");
    public static string QueueArchiveRemovalOperationAsync_PhysicalRemovalWholeArchiveConfirmed_note => L("QueueArchiveRemovalOperationAsync_PhysicalRemovalWholeArchiveConfirmed_note");
    public static string QueueArchiveRemovalOperationAsync_RemoveAllFiles => L("QueueArchiveRemovalOperationAsync_RemoveAllFiles");
    public static string QueueArchiveRemovalOperationAsync_RemoveEveryDirectFileInsideThisTypedFolder_Text => L("QueueArchiveRemovalOperationAsync_RemoveEveryDirectFileInsideThisTypedFolder_Text");
    public static string QueueArchiveRemovalOperationAsync_RemoveFiles_Title => L("QueueArchiveRemovalOperationAsync_RemoveFiles_Title");
    public static string QueueArchiveRemovalOperationAsync_TypeTheFolderInsideTheArchiveRoot_exception => L("QueueArchiveRemovalOperationAsync_TypeTheFolderInsideTheArchiveRoot_exception");
    public static string QueueArchiveRemovalOperationAsync_UseTheFoldersRecordedTodayChoiceTrash_Text => L("QueueArchiveRemovalOperationAsync_UseTheFoldersRecordedTodayChoiceTrash_Text");
    public static string QueueArchiveRemovalOperationAsync_WholeArchive => L("QueueArchiveRemovalOperationAsync_WholeArchive");

    private static string L(string id) => ResourceManager.GetString(id, resourceCulture);
}
