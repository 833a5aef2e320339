/*
 * Holds view-model types for a comparison workbench: a record with one file's details, an
 * observable folder tree node, and a proposal choice that pairs an optional action with its label.
 * A SyncFolderNode tracks total and mapped file counts, and changing either count raises change
 * notifications for the derived mapping text and flags, so bound views refresh.
 */
using System.Collections.ObjectModel;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.ViewModels;

public sealed record ComparisonFileDetails(string Heading, string Name, string FullPath, string Evidence);
public sealed partial class SyncFolderNode : ObservableObject
{
    public SyncFolderNode(string path, string label, long count = 0, bool placeholder = false, bool rootFilesOnly = false, bool otherSideOnly = false, SyncFolderNode? parent = null)
    { Path=path;Label=label;IsPlaceholder=placeholder;RootFilesOnly=rootFilesOnly;OtherSideOnly=otherSideOnly;Parent=parent;FileCount=count;Children=[];ActionSummary=""; }
    public string Path { get; }
    public string Label { get; }
    public bool IsPlaceholder { get; }
    public bool RootFilesOnly { get; }
    public bool OtherSideOnly { get; }
    public SyncFolderNode? Parent { get; }
    [ObservableProperty][NotifyPropertyChangedFor(nameof(MappingCount), nameof(HasNoMappedFiles), nameof(HasPartialMapping))] private long fileCount;
    /// <summary>
    /// Formats the current-culture resource text with MappedCount as the first argument and
    /// FileCount as the second.
    /// </summary>
    public string MappingCount => string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_Workbench.Folders_MappingCount_FilesMapped_Text, MappedCount, FileCount);
    /// <summary>
    /// True only for nodes that have a parent and are not placeholders, so root nodes and
    /// placeholders show no summary.
    /// </summary>
    public bool HasSummary => Parent is not null && !IsPlaceholder;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(MappingCount), nameof(HasNoMappedFiles), nameof(HasPartialMapping))] private long mappedCount;
    /// <summary>
    /// With 10 files, 0 mapped sets HasNoMappedFiles, 4 mapped sets HasPartialMapping, and 10
    /// mapped sets neither; a folder with 0 files sets neither.
    /// </summary>
    public bool HasNoMappedFiles => FileCount > 0 && MappedCount == 0;
    public bool HasPartialMapping => MappedCount > 0 && MappedCount < FileCount;
    public ObservableCollection<SyncFolderNode> Children { get; }
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isExpanded;
    [ObservableProperty] private bool hasMore;
    [ObservableProperty] private string actionSummary;
    public bool Loaded { get; set; }
    public long LoadedCount { get; set; }
}
public sealed record ComparisonProposalChoice(ComparisonAction? Action, string Label)
{
    /// <summary>
    /// Returning Label lets controls that show items through ToString display the label, including
    /// for a choice whose Action is null.
    /// </summary>
    public override string ToString()=>Label;
}
