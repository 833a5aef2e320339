/*
 * Reacts to changes in the workbench's observable properties by raising notifications for the
 * properties that depend on them, clearing a bulk action the new settings no longer offer, and
 * marking peer configuration dirty with the same 300 value for each sync option. Folder selection
 * changes funnel into SetSelectedFolders, unless folders are being reset or the node is already
 * highlighted. Two static helpers serve the rest of the class: one flattens the loaded folder tree
 * into visible nodes, the other filters paged rows lazily down to manifest file-check candidates.
 */
using System.Collections.ObjectModel;
using Avalonia;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ArchiveWitness.App.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Four coverage options, each pairing a ManifestCoverage value with its display text.
    /// </summary>
    private static readonly ManifestCoverageChoice[] CoverageChoices =
    [
        new(Core.Services.ManifestCoverage.ExactMatch, Text.Comparison_ManifestImport.Manifest_CoverageChoices_ManifestShouldExactlyMatch_Text),
        new(Core.Services.ManifestCoverage.ManifestSubset, Text.Comparison_ManifestImport.Manifest_CoverageChoices_ManifestIsASubset_Text),
        new(Core.Services.ManifestCoverage.ArchiveSubset, Text.Comparison_ManifestImport.Manifest_CoverageChoices_ArchiveIsASubset_Text),
        new(Core.Services.ManifestCoverage.IgnoreUnmatched, Text.Comparison_ManifestImport.Manifest_CoverageChoices_DonTWorryAbout_Text),
    ];

    partial void OnHasPendingConfigurationChangesChanged(bool value)
    {
        NotifyAvailability();
        NotifySelection();
        NotifyFolderScope();
    }

    partial void OnSelectedFolderChanged(SyncFolderNode? value)
    {
        // Skipping here keeps a folder reset from rewriting the selection.
        if (_resettingFolders)
        {
            return;
        }

        // Picking a node that is already highlighted keeps the current multi-selection instead of
        // collapsing it to that one node.
        if (value is not null && IsFolderHighlighted(value))
        {
            return;
        }

        // A null selection clears to an empty list.
        SetSelectedFolders(value is null ? [] : [value], true);
    }

    partial void OnFolderSideIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(FolderSideTooltip));
        // The side change is started only once a session exists, and its task is kept in
        // FolderSelectionTask.
        if (_session is not null)
        {
            FolderSelectionTask = ChangeFolderSideAsync();
        }
    }

    partial void OnSyncModeIndexChanged(int value)
    {
        // Manifest import returns early, so the bulk-action clearing below never runs in that
        // mode.
        if (IsManifestImport)
        {
            if (!ShowProposedActions)
            {
                _filters.Remove(ComparisonColumn.Action);
            }
            OnPropertyChanged(nameof(ManifestMode));
            OnPropertyChanged(nameof(ShowManifestAutomation));
            OnPropertyChanged(nameof(ShowProposedActions));
            _manifestDefaultFilter = true;
            MarkPeerConfigurationDirty(300);
            OnPropertyChanged(nameof(BulkActions));
            return;
        }

        OnPropertyChanged(nameof(BulkActions));
        // Removal bulk actions are dropped whenever the mode index is not 0.
        if (value != 0 && BulkAction?.Action is ComparisonAction.RemoveLeft or ComparisonAction.RemoveRight)
        {
            BulkAction = null;
        }
        MarkPeerConfigurationDirty(300);
    }

    partial void OnSyncArchiveStatusChanged(bool value)
    {
        OnPropertyChanged(nameof(BulkActions));
        // Turning archive status sync off drops a pending evidence-update bulk action.
        if (!value && BulkAction?.Action is ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight)
        {
            BulkAction = null;
        }
        MarkPeerConfigurationDirty(300);
    }

    partial void OnDeletePermanentlyChanged(bool value)
    {
        MarkPeerConfigurationDirty(300);
    }

    partial void OnJumpTargetTextChanged(string value)
    {
        OnPropertyChanged(nameof(CanJump));
    }

    partial void OnPageErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasPageError));
        NotifyPaging();
    }

    partial void OnBulkActionChanged(ComparisonProposalChoice? value)
    {
        OnPropertyChanged(nameof(CanApplyBulk));
    }

    /// <summary>
    /// Holds one pane's root nodes, its anchor node and its selected nodes, each with an include
    /// flag.
    /// </summary>
    private sealed class FolderPaneState
    {
        public ObservableCollection<SyncFolderNode> Roots { get; } = new();

        public SyncFolderNode? Anchor { get; set; }

        public List<(SyncFolderNode Node, bool Include)> Selection { get; } = new();
    }

    /// <summary>
    /// Walks the tree depth-first, yielding each parent before its children. A skipped node hides
    /// its whole subtree, because the recursion never reaches it.
    /// </summary>
    internal static IEnumerable<SyncFolderNode> VisibleFolderNodes(IEnumerable<SyncFolderNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (!node.Loaded)
            {
                continue;
            }

            // && binds tighter than ||, so a root node with no children stays visible. Example:
            // root A has children B (no children, not other-side-only) and C (one loaded child D).
            // The walk yields A, C and D, and skips B.
            if (node.RootFilesOnly || node.Parent is not null && node.Children.Count == 0 && !node.OtherSideOnly)
            {
                continue;
            }

            yield return node;
            foreach (var child in VisibleFolderNodes(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Passes on only rows whose manifest policy offers a file check, each rewritten to that action;
    /// rows without the choice are dropped, not passed through unchanged.
    /// </summary>
    internal static async IAsyncEnumerable<ComparisonPageRow> WithManifestRedirectCandidates(IAsyncEnumerable<ComparisonPageRow> selection)
    {
        await foreach (var row in selection)
        {
            // The policy is evaluated per row, only as the caller enumerates.
            if (ManifestComparisonPolicy.Evaluate(row.Comparison).Proposal.Choices.Contains(ComparisonAction.CheckFile))
            {
                yield return row with { Action = ComparisonAction.CheckFile };
            }
        }
    }
}
