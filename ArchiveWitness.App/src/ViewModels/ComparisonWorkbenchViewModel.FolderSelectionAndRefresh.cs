/*
 * Drives the comparison workbench's folder tree, folder selection, session refresh and paging
 * state. Folder children load lazily in pages of 500, and the folder selection becomes rules that
 * each new query uses as its scope. Opening a comparison replaces _session and then reloads
 * folders and a page. Async work captures _session, FolderSideIndex and _requestVersion before
 * awaiting and drops its result if any of them changed meanwhile, so an older request cannot
 * overwrite a newer one. CancelComparison and ChangeFolderSideAsync increment _requestVersion and
 * cancel the shared cancellation sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    public event EventHandler? PageApplied;

    public IReadOnlySet<long> SelectedRowIds => _selectedIds;
    /// <summary>
    /// True while an all-matching query is active, even if _selectedIds holds one or no Ids.
    /// </summary>
    public bool HasMultipleSelection => _allMatchingQuery is not null || _selectedIds.Count > 1;
    public bool ShowSelectionSummary => !ShowSingleFileDetails;
    /// <summary>
    /// A selected result shown in the table is not enough; its Id must also be in _selectedIds.
    /// </summary>
    public bool ShowSingleFileDetails => !HasMultipleSelection && SelectedResult is not null && _selectedIds.Contains(SelectedResult.Id);

    public string ComparisonSummaryHeading => _selectedIds.Count > 0 || _allMatchingQuery is not null ? SelectionStatus :
        _session is not null && !HasPageError ? string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Summary_MatchingRows, _matchingCount) : Comparison_Workbench.Summary_Unavailable;

    /// <summary>
    /// Selected Ids with no SelectedResult mean the selection lies outside the current view, so a
    /// notice is placed above the summary. Empty lines are dropped so an empty summary adds no
    /// blank line.
    /// </summary>
    public string SelectionSummary => _allMatchingQuery is null && _selectedIds.Count > 0 && SelectedResult is null ?
        string.Join('\n', new[] { Comparison_Workbench.Summary_SelectionOutsideView, _comparisonSummary }.Where(line => line.Length > 0)) : _comparisonSummary;

    public int PageSize => _displayedPageSize;
    public bool IsApplyingPage { get; private set; }
    public bool HasPageError => PageError.Length > 0;

    public async Task LoadFolderChildrenAsync(SyncFolderNode node, bool more = false)
    {
        var session = _session;
        // Returns early while a load is running, and after a full load unless more is set, which
        // pages on from LoadedCount.
        if (session is null || node.IsLoading || node.Loaded && !more) return;
        var token = _folderCancellation?.Token ?? CancellationToken.None;
        var side = FolderSideIndex;
        node.IsLoading = true;
        try
        {
            // Asks for 501 folders so that a 501st result shows whether more remain without a
            // separate count query.
            var folders = await session.ReadFoldersAsync((PeerComparisonSideKind)side, node.Path, more ? node.LoadedCount : 0, 501, token, node.OtherSideOnly);
            // Drops the result if the view model was disposed, the session was replaced, the side
            // switched or the load was cancelled while awaiting.
            if (_disposed || !ReferenceEquals(session, _session) || side != FolderSideIndex || token.IsCancellationRequested) return;
            // A first load replaces the placeholder child added by CreateFolderNode; a further
            // load appends after the existing children.
            if (!more) { node.Children.Clear(); node.LoadedCount = 0; }
            foreach (var folder in folders.Take(500)) { node.Children.Add(CreateFolderNode(node, folder, side)); node.LoadedCount++; }
            // For example, 501 returned folders add 500 children and set HasMore, so the next call
            // with more reads from offset 500.
            node.HasMore = folders.Count > 500; node.Loaded = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { if (ReferenceEquals(session, _session)) StatusMessage = exception.Message; }
        finally
        {
            // The event still fires after a failure, so listeners can redraw the tree, but not
            // after a side switch or cancellation.
            node.IsLoading = false;
            if (side == FolderSideIndex && !token.IsCancellationRequested) FolderSelectionApplied?.Invoke(this, EventArgs.Empty);
        }
    }

    private SyncFolderNode CreateFolderNode(SyncFolderNode parent, ComparisonFolder folder, int side)
    {
        // An other-side-only folder gets a label that depends on the side (side 0 uses the archive
        // label), root files get their own label, and any other folder takes its last path
        // segment, for example "a/b/c" becomes "c".
        var name = folder.OtherSideOnly ? side == 0 ? Comparison_Workbench.Folders_CreateFolderNode_OnlyInArchive_Text : Comparison_Workbench.Folders_CreateFolderNode_OnlyInChecksumFile_Text
            : folder.RootFilesOnly ? Comparison_Workbench.Folders_CreateFolderNode_FilesInRoot_Text
                : folder.RelativePath.Split('/').Last();
        // OtherSideOnly is inherited from the parent, so every node under such a folder reads with
        // that flag.
        var node = new SyncFolderNode(folder.RelativePath, name, folder.FileCount, false, folder.RootFilesOnly, folder.OtherSideOnly || parent.OtherSideOnly, parent);
        // The placeholder child makes the node expandable until LoadFolderChildrenAsync replaces
        // it. A leaf is marked Loaded so that no read is made for it.
        if (folder.HasChildren || folder.OtherSideOnly) node.Children.Add(new SyncFolderNode("", Comparison_Workbench.Folders_CreateFolderNode_Loading_Text, 0, true, false, false, null));
        else node.Loaded = true;
        ApplyFolderSummary(node, folder);
        return node;
    }

    private async Task ChangeFolderSideAsync()
    {
        var side = FolderSideIndex; var session = _session;
        // Cancels reads for the old side and creates a new token for the new side.
        _folderCancellation?.Cancel(); _folderCancellation?.Dispose(); _folderCancellation = new();
        _queryCancellation?.Cancel(); _requestVersion++; IsBusy = true; LoadingText = Comparison_Workbench.Folders_ChangeFolderSideAsync_LoadingFolders_LoadingText; await YieldRenderAsync();
        // Page 0 is loaded only if the user has not switched side or session during the folder
        // load.
        try { await LoadFolderSideAsync(); if (side == FolderSideIndex && ReferenceEquals(session, _session)) await LoadPageAsync(0); }
        finally { if (side == FolderSideIndex && ReferenceEquals(session, _session)) IsBusy = false; }
    }

    /// <summary>
    /// Null means nothing is selected. Otherwise each rule becomes a scope on the current side and
    /// keeps its Include flag.
    /// </summary>
    private ComparisonFolderScope[]? CaptureFolderScope() => ActiveFolderView.Selection.Count == 0 ? null :
        [.. ActiveFolderView.Selection.Select(rule => new ComparisonFolderScope((PeerComparisonSideKind)FolderSideIndex, rule.Node.Path,
            rule.Node.RootFilesOnly, rule.Node.OtherSideOnly, rule.Include))];

    private bool IsFolderHighlighted(SyncFolderNode node)
    {
        // Finds the last rule in list order that covers the node or one of its ancestors; a
        // default tuple has a null Node.
        var rule = ActiveFolderView.Selection.LastOrDefault(rule => IsWithin(node, rule.Node));
        // Highlighted when that rule has Include false and no Include true rule sits on the node
        // or below it.
        return rule.Node is not null && !rule.Include && !ActiveFolderView.Selection.Any(rule => rule.Include && IsWithin(rule.Node, node));
    }
    private static bool IsWithin(SyncFolderNode node, SyncFolderNode ancestor)
    {
        // A node counts as within itself.
        for (var item = node; item is not null; item = item.Parent) if (ReferenceEquals(item, ancestor)) return true;
        return false;
    }
    /// <summary>
    /// Depth-first, parent before children. It goes only into expanded nodes and skips
    /// placeholders, so it gives the rows in screen order.
    /// </summary>
    private static IEnumerable<SyncFolderNode> BrowseFolders(IEnumerable<SyncFolderNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.IsPlaceholder) continue;
            yield return node;
            if (node.IsExpanded) foreach (var child in BrowseFolders(node.Children)) yield return child;
        }
    }

    public void SetSelectedFolders(IEnumerable<SyncFolderNode> nodes, bool loadPage = true)
    {
        // Placeholders and duplicates are dropped first.
        var selected = nodes.Where(node => !node.IsPlaceholder).Distinct().ToArray();
        ActiveFolderView.Selection.Clear();
        foreach (var node in selected)
            if (!selected.Any(parent => !ReferenceEquals(parent, node) && IsWithin(node, parent))) ActiveFolderView.Selection.Add((node, false));
        ActiveFolderView.Anchor = selected.FirstOrDefault();
        PublishFolderSelection(ActiveFolderView.Anchor, loadPage);
    }

    public void SelectFolder(SyncFolderNode node, bool extend, bool toggle)
    {
        var state = ActiveFolderView;
        if (extend && state.Anchor is { } anchor)
        {
            var visible = VisibleFolders.ToArray();
            var from = Array.IndexOf(visible, anchor); var to = Array.IndexOf(visible, node);
            // Selects the visible range between anchor and node inclusive; anchor at 5 and node at
            // 2 takes indices 2 to 5. The anchor is restored because SetSelectedFolders resets it
            // to the first node of the range.
            if (from >= 0 && to >= 0) { SetSelectedFolders(visible.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1)); state.Anchor = anchor; return; }
        }
        // A plain click on the folder that is the only selected rule clears the selection; any
        // other plain click selects just that folder.
        if (!toggle) { SetSelectedFolders(state.Selection is [var rule] && ReferenceEquals(rule.Node, node) && !rule.Include ? [] : [node]); return; }
        var wasIncluded = IsFolderHighlighted(node);
        // Rules on this node and its descendants are removed before the node's state is decided
        // again.
        state.Selection.RemoveAll(rule => IsWithin(rule.Node, node));
        var inherited = state.Selection.LastOrDefault(rule => IsWithin(node, rule.Node));
        // A rule is added only where the inherited state would not already give the flipped state.
        // A highlighted node under an inherited highlight gets an Include true rule, while one
        // highlighted only by its own removed rule needs none.
        if (wasIncluded == (inherited.Node is not null && !inherited.Include)) state.Selection.Add((node, wasIncluded));
        state.Anchor = state.Selection.Count > 0 ? node : null;
        PublishFolderSelection(state.Anchor, true);
    }

    private void PublishFolderSelection(SyncFolderNode? primary, bool loadPage)
    {
        // _resettingFolders is true only while SelectedFolder is assigned here.
        _resettingFolders = true; SelectedFolder = primary; _resettingFolders = false;
        OnPropertyChanged(nameof(FolderForPaging));
        FolderSelectionApplied?.Invoke(this, EventArgs.Empty); NotifyFolderScope();
        // The reload task is kept in FolderSelectionTask; no page is loaded without an open
        // session.
        if (_session is not null && loadPage) FolderSelectionTask = LoadPageAsync(0);
    }
    private void NotifyFolderScope()
    {
        OnPropertyChanged(nameof(CanRemoveFolder));
        OnPropertyChanged(nameof(FolderRemovalTooltip));
        OnPropertyChanged(nameof(FolderSelectionText));
        DeleteWholeFolderCommand.NotifyCanExecuteChanged();
    }

    public IReadOnlyList<string> SyncModes => IsManifestImport
        ? [Comparison_ArchiveSync.Sync_SyncModes_ImportAsExternalCheck_Text, Comparison_ArchiveSync.Sync_SyncModes_ImportAsSavedReference_Text, Comparison_ArchiveSync.Sync_SyncModes_CompareOnly_Text]
        : [Comparison_ArchiveSync.Sync_SyncModes_MirrorMaster_Text, Comparison_ArchiveSync.Sync_SyncModes_AddUpdateOnly_Text];

    public string SyncModeTooltip => IsManifestImport ? Comparison_ArchiveSync.Sync_SyncModeTooltip_ImportAsSavedReference_Text :
        Comparison_ArchiveSync.Sync_SyncModeTooltip_MirrorMakesRightFollow_Text;

    public async Task RefreshComparisonForDisplayAsync(bool preserveView = false)
    {
        if (IsManifestImport)
        {
            await RefreshManifestComparisonAsync(preserveView);
            return;
        }
        var link = SelectedLink; if (link is null || _disposed) return;
        // preserveView keeps the page index and the selected rows, as keys, so they can be
        // restored after the rebuild.
        var page = preserveView ? _pageIndex : 0;
        var selection = preserveView ? CaptureVisibleSelection() : null;
        CancelComparison();
        // Read after CancelComparison has incremented _requestVersion, so any later request makes
        // this one stale.
        var version = _requestVersion;
        _buildCancellation = new(); var token = _buildCancellation.Token;
        IsBusy = true; PageError = ""; LoadingText = Comparison_Workbench.Paging_RefreshComparisonForDisplayAsync_PreparingCatalogComparison_LoadingText; await YieldRenderAsync();
        IComparisonSession? opened = null;
        try
        {
            // The old session is disposed before the new one is opened, so two comparisons are
            // never open at the same time.
            await DisposeCurrentComparisonAsync();
            // A store without IArchiveSyncComparisonStore throws here, and the catch below reports
            // the message through FailPage.
            if (_store is not IArchiveSyncComparisonStore archiveSyncStore)
                throw new NotSupportedException(Comparison_Workbench.Paging_RefreshComparisonForDisplayAsync_BoundedArchiveSyncComparison_Text);
            opened = await archiveSyncStore.OpenComparisonAsync(link.Id, token);
            // On a stale return opened is still set, so the finally block disposes it.
            if (_disposed || version != _requestVersion || SelectedLink?.Id != link.Id) return;
            _session = opened;
            _previewMode = link.Link.SyncMode; _previewArchiveData = link.Link.SyncArchiveStatus;
            await opened.SetDefaultsAsync(_previewMode, PeerComparisonSideKind.Left, _previewArchiveData, token);
            // From here _session owns the session. If SetDefaultsAsync throws, opened is still set
            // and the finally block clears _session and disposes it.
            opened = null;
            await LoadSnapshotPageAsync(page, selection, preserveView);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { if (version == _requestVersion) FailPage(exception.Message); }
        finally
        {
            if (opened is not null)
            {
                if (ReferenceEquals(_session, opened)) _session = null;
                await opened.DisposeAsync();
            }
            // Leaves IsBusy to a newer request if one has started.
            if (version == _requestVersion) IsBusy = false;
        }
    }

    /// <summary>
    /// Upper-invariant paths make the key match regardless of case.
    /// </summary>
    private static (Guid Mapping, string Path) ComparisonKey(ComparisonRow row) =>
        (row.MappingId, row.RelativeKey.ToUpperInvariant());

    /// <summary>
    /// Only selected rows on the current page are captured; Ids selected on other pages are not
    /// kept.
    /// </summary>
    private HashSet<(Guid Mapping, string Path)> CaptureVisibleSelection() =>
        Results.Where(row => _selectedIds.Contains(row.Id)).Select(row => ComparisonKey(row.Row)).ToHashSet();

    private ValueTask DisposeCurrentComparisonAsync()
    {
        // The field is cleared before disposal so that no code reaches a session that is being
        // disposed.
        var session = (IAsyncDisposable?)_session; _session = null;
        return session?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    private async Task LoadSnapshotPageAsync(long page, IReadOnlySet<(Guid Mapping, string Path)>? selection, bool keepFolders)
    {
        if (keepFolders)
        {
            // The old source was already cancelled by CancelComparison; a new one gives the folder
            // refresh a live token.
            _folderCancellation?.Dispose();
            _folderCancellation = new();
            await RefreshFolderSummariesAsync(refreshStructure: true);
        }
        else await ResetFoldersAsync();
        ClearSelection();
        await LoadPageAsync(page, false, selection);
    }
    private void CancelComparison() { _requestVersion++; _buildCancellation?.Cancel(); _queryCancellation?.Cancel(); _folderCancellation?.Cancel(); }
    public bool CanPrevious => !IsBusy && _pageIndex > 0;
    /// <summary>
    /// For example, page 1 of 250 rows at size 100 gives 200 &lt; 250, so Next is enabled; page 0
    /// of exactly 100 rows gives 100 &lt; 100, so it is not.
    /// </summary>
    public bool CanNext => !IsBusy && (_pageIndex + 1) * PageSize < _matchingCount;
    public bool CanJump => !IsBusy && TablePresentation.TryGetRecord(JumpTargetText, _matchingCount, out _);
    public string JumpMaximum => _matchingCount.ToString("N0", CultureInfo.CurrentCulture);
    public string PageStatus => HasPageError ? Comparison_Workbench.Paging_PageStatus_ResultsUnavailableRetryThe_Text :
        TablePresentation.PageStatus(_pageIndex * PageSize, Results.Count, _matchingCount, Comparison_Workbench.Paging_PageStatus_Files_Text);
    public string SelectionStatus => TablePresentation.SelectionStatus(_selectedIds.Count, _allMatchingQuery is null ? _matchingCount : _allMatchingCount, _allMatchingQuery is not null);
    /// <summary>
    /// The last argument is true when everything matching is already selected, through the
    /// all-matching query or every row of a full selection.
    /// </summary>
    public bool CanSelectAllMatching => !HasPageError && TablePresentation.CanSelectAllMatching(Results.Count, _matchingCount, IsBusy,
        _allMatchingQuery is not null || _selectedIds.Count == _matchingCount && Results.All(row => _selectedIds.Contains(row.Id)));
    public string SelectAllMatchingText => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Paging_SelectAllMatchingText_SelectAllMatchingFiles_Text, _matchingCount);
    /// <summary>
    /// In a manifest import, RemoveRight can be applied only when CanProposeManifestFileRemoval
    /// allows it.
    /// </summary>
    public bool CanApplyBulk => ShowProposedActions && !IsBusy && !HasPendingConfigurationChanges && BulkAction is not null && (_selectedIds.Count > 0 || _allMatchingQuery is not null)
        && (!IsManifestImport || BulkAction.Action is not ComparisonAction.RemoveRight || CanProposeManifestFileRemoval);
    public bool HasFilters => _filters.Count > 0 || SearchText.Length > 0;
    /// <summary>
    /// Outside manifest import the list is the recommended choice (a null action) plus actions
    /// numbered up to 11, leaving out renames. Evidence updates appear only with SyncArchiveStatus,
    /// removals only when SyncModeIndex is 0, and the list is sorted by ProposalOrder.
    /// </summary>
    public IReadOnlyList<ComparisonProposalChoice> BulkActions => IsManifestImport ? ManifestBulkActions : new[] { new ComparisonProposalChoice(null, Comparison_Workbench.Paging_BulkActions_RecommendedAction_Text) }.Concat(Enum.GetValues<ComparisonAction>().Where(a =>
        (int)a <= 11 && a is not (ComparisonAction.RenameLeft or ComparisonAction.RenameRight)
        && (SyncArchiveStatus || a is not (ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight))
        && (SyncModeIndex == 0 || a is not (ComparisonAction.RemoveLeft or ComparisonAction.RemoveRight))).Select(a => new ComparisonProposalChoice(a, ActionLabel(a)))).OrderBy(choice => ComparisonRowViewModel.ProposalOrder(choice.Action)).ToArray();
}
