/*
 * Loads pages of a comparison session's query results into Results, reuses the row view models
 * already on screen, and runs filtering, sorting, selection and bulk proposal actions against the
 * session. LoadPageAsync is the central path: filter, sort, search, paging and bulk commands
 * reload through it. Each load and bulk apply cancels the previous _queryCancellation and
 * increments _requestVersion, and a response is applied only when its version and session are
 * still current, so late results are dropped. Selection is held either as explicit row ids in
 * _selectedIds or as an all-matching query in _allMatchingQuery, which makes every page load
 * re-select its rows. IsApplyingPage marks programmatic page updates so that SetSelectedRows and
 * OnRowActionChanged ignore the events those updates raise.
 */
using System.Runtime.CompilerServices;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Loads the zero-based page of the current query. restoredSelection re-selects rows by mapping
    /// id and relative key, and resetPresentation asks MutableResults to reset its presentation
    /// after the rows are placed.
    /// </summary>
    public async Task LoadPageAsync(
        long page = 0,
        bool clearSelection = true,
        IReadOnlySet<(Guid MappingId, string RelativeKey)>? restoredSelection = null,
        bool resetPresentation = false)
    {
        var session = _session;
        // Nothing loads without a session, for another comparison, or after disposal.
        if (session == null || session.Id != ComparisonId || _disposed)
            return;

        // The page size never drops below 1. When it differs from the size of the displayed page,
        // the old index points at different row offsets, so loading restarts at page 0.
        var size = Math.Max(1, _pageSize());
        if (size != _displayedPageSize)
            page = 0;
        _queryCancellation?.Cancel();
        _queryCancellation?.Dispose();
        _queryCancellation = new CancellationTokenSource();
        var token = _queryCancellation.Token;
        // Every earlier call still awaiting its query now sees a version mismatch and discards its
        // result.
        var version = ++_requestVersion;
        IsBusy = true;
        PageError = "";
        LoadingText = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Text.Comparison_Workbench.Paging_LoadPageAsync_LoadingUpToFiles_LoadingText, size);
        if (clearSelection)
            ClearSelection();
        // Gives the UI a chance to render the busy state before the query starts.
        await YieldRenderAsync();
        try
        {
            var query = CurrentQuery();
            // The offset is page times size; for example, page 3 with size 50 skips 150 rows.
            var data = await session.ReadPageAsync(query, Math.Max(0, page) * size, size, token);
            if (_disposed || version != _requestVersion || session != _session)
                return;
            // A page past the end, for example after a filter shrank the results, reloads the last
            // page instead: with 120 matches and size 50 that is (120 - 1) / 50 = 2. The nested
            // call increments the version again, so this call's finally block leaves IsBusy to it.
            if (data.Rows.Count == 0 && data.MatchingCount > 0 && page > 0)
            {
                await LoadPageAsync((data.MatchingCount - 1) / size, clearSelection, restoredSelection,
                    resetPresentation);
                return;
            }

            _pageIndex = Math.Max(0, page);
            _displayedPageSize = size;
            _matchingCount = data.MatchingCount;
            var previous = SelectedResult;
            var selected = previous?.Row;
            IsApplyingPage = true;
            try
            {
                // In all-matching mode the ids are rebuilt from this page's rows, so ids from the
                // previous page are dropped.
                if (_allMatchingQuery != null)
                    _selectedIds.Clear();
                // Every row is unsubscribed first and resubscribed below, so a reused row is never
                // wired twice and a removed row is left unwired.
                foreach (var row in Results)
                    row.SyncActionChanged -= OnRowActionChanged;
                // ToDictionary throws on duplicate keys, so Results must hold each comparison key
                // only once.
                var existing = Results.ToDictionary(row => ComparisonKey(row.Row));
                var replacement = new List<ComparisonRowViewModel>(data.Rows.Count);
                var reused = new HashSet<ComparisonRowViewModel>();
                var canPropose = CanProposeManifestFileRemoval;
                foreach (var item in data.Rows)
                {
                    var key = ComparisonKey(item.Comparison);
                    ComparisonRowViewModel row;
                    // A row already on screen keeps its view model instance, and only its
                    // comparison data is updated.
                    if (existing.TryGetValue(key, out var current))
                    {
                        row = current;
                        reused.Add(row);
                        row.UpdateComparison(item.Comparison);
                    }
                    else
                    {
                        row = new ComparisonRowViewModel(item.Comparison);
                    }

                    // The id comes from the page data on every load, for reused and new rows
                    // alike, because selection is tracked by these ids.
                    row.Id = item.Id;
                    row.ConfigureSyncPreview(
                        _previewMode,
                        PeerComparisonSideKind.Left,
                        item.Action,
                        _previewArchiveData,
                        canPropose);
                    row.SyncActionChanged += OnRowActionChanged;
                    replacement.Add(row);
                    if (restoredSelection?.Contains(key) == true)
                        _selectedIds.Add(row.Id);
                    // In all-matching mode every row is selected, unless the selection is frozen;
                    // then only rows that the session flags as retained are selected.
                    if (_allMatchingQuery != null && (!_allMatchingQuery.FrozenSelection || item.IsRetainedSelection))
                        _selectedIds.Add(row.Id);
                }
                // Walks backwards so that RemoveAt does not shift indices that are still to be
                // visited.
                for (var index = Results.Count - 1; index >= 0; index--)
                {
                    if (!reused.Contains(Results[index]))
                        Results.RemoveAt(index);
                }
                // Puts rows into place with Move and Insert instead of clearing, so a row already
                // in place is not touched. For example, Results [A,B] and replacement [B,C]: A is
                // removed, B stays at 0, and C is inserted at 1.
                for (var index = 0; index < replacement.Count; index++)
                {
                    var row = replacement[index];
                    if (index < Results.Count && ReferenceEquals(Results[index], row))
                        continue;
                    if (reused.Contains(row))
                        Results.Move(Results.IndexOf(row), index);
                    else
                        Results.Insert(index, row);
                }
                if (resetPresentation)
                    MutableResults.NotifyPresentationReset();
                // Keeps the previously focused row when it is still selected and has the same
                // mapping and relative key (compared case-insensitively). Otherwise the first
                // selected row becomes focused, or none.
                SelectedResult = Results.FirstOrDefault(r => _selectedIds.Contains(r.Id) &&
                                                             selected != null &&
                                                             r.Row.MappingId == selected.MappingId &&
                                                             string.Equals(r.Row.RelativeKey, selected.RelativeKey,
                                                                 StringComparison.OrdinalIgnoreCase))
                                 ?? Results.FirstOrDefault(row => _selectedIds.Contains(row.Id));
                // The focus did not change instance, but UpdateComparison may have changed its
                // data, so the details are notified explicitly.
                if (ReferenceEquals(previous, SelectedResult))
                    NotifyComparisonDetails();
            }
            finally
            {
                // PageApplied fires while IsApplyingPage is still true, so selection changes the
                // view makes in response are ignored by SetSelectedRows.
                PageApplied?.Invoke(this, EventArgs.Empty);
                IsApplyingPage = false;
            }

            // The jump box shows the one-based record number of the page's first row: page 2 with
            // size 50 gives 101.
            var number = _pageIndex * size + 1;
            JumpTargetText = number.ToString(System.Globalization.CultureInfo.CurrentCulture);
            SummaryText = PageStatus;
            StatusMessage = IsManifestImport
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text.Comparison_Workbench.Paging_LoadPageAsync_FilesComparedReviewThe_Text, data.TotalCount)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text.Comparison_Workbench.Paging_LoadPageAsync_FilesComparedReviewThe_Text_Variant2, data.TotalCount);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only the latest request may replace the page with an error.
            if (version == _requestVersion)
                FailPage(exception.Message);
        }
        finally
        {
            // Only the latest request ends the busy state. When IsBusy is already false, the
            // paging properties are notified directly instead.
            if (version == _requestVersion)
            {
                if (IsBusy)
                    IsBusy = false;
                else
                    NotifyPaging();
            }
        }
    }

    private static async Task YieldRenderAsync()
    {
        // Without a running Avalonia application there is no UI dispatcher, so a plain yield is
        // used.
        if (Avalonia.Application.Current == null)
        {
            await Task.Yield();
            return;
        }
        // Awaiting an empty Background-priority job lets higher-priority dispatcher work, such as
        // rendering, run first.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            static () => { }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Empties the page, selection and counters, and shows the message as the page error.
    /// </summary>
    private void FailPage(string message)
    {
        foreach (var row in Results)
            row.SyncActionChanged -= OnRowActionChanged;
        Results.Clear();
        SelectedResult = null;
        ClearSelection();
        _matchingCount = 0;
        _pageIndex = 0;
        PageError = message;
        StatusMessage = "";
    }

    /// <summary>
    /// Debounces typing: after 180 ms a page loads only if SearchText has not changed meanwhile, so
    /// a burst of keystrokes triggers a single load.
    /// </summary>
    private async Task SearchAfterDelayAsync()
    {
        _queryCancellation?.Cancel();
        var search = SearchText;
        await Task.Delay(180);
        if (!_disposed && search == SearchText)
            await LoadPageAsync();
    }

    private ComparisonQuery CurrentQuery()
    {
        // Backslashes in the search text become forward slashes. The filters are copied, so later
        // edits to _filters do not change a query already built.
        return new ComparisonQuery(
            SearchText.Replace('\\', '/'),
            _filters.ToDictionary(item => item.Key, item => item.Value),
            _sort,
            _descending,
            CaptureFolderScope(),
            false,
            SortLabels(),
            System.Globalization.CultureInfo.CurrentCulture.Name);
    }

    private IReadOnlyDictionary<string, string>? SortLabels()
    {
        // For enumerated sort columns, maps each raw value to its display label, and the result
        // travels in the query together with the culture name. Action values are integer strings,
        // matching the int.TryParse branch of ColumnLabel. The left checksum has labels only
        // outside manifest imports, and other columns get null.
        IEnumerable<string>? labels = _sort switch
        {
            ComparisonColumn.Action =>
                Enum.GetValues<ComparisonAction>().Select(action => ((int)action).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ComparisonColumn.Comparison =>
                IsManifestImport
                    ? ManifestComparisonPolicy.Statuses(ManifestMode)
                    : Enum.GetNames<PeerComparisonStatus>(),
            ComparisonColumn.LeftProtection or ComparisonColumn.RightProtection => Enum.GetNames<FileScopeTreatment>(),
            ComparisonColumn.LeftLocation or ComparisonColumn.RightLocation => Enum.GetNames<LocationRole>(),
            ComparisonColumn.LeftChecksum when !IsManifestImport => Enum.GetNames<ChecksumState>(),
            ComparisonColumn.RightChecksum => Enum.GetNames<ChecksumState>(),
            _ => null
        };
        // Distinct prevents ToDictionary from throwing on repeated values, and leading decoration
        // characters are trimmed from each label.
        return labels?.Distinct()
            .ToDictionary(value => value,
                value => ColumnLabel(_sort, value).TrimStart('—', '!', '→', '←', ' '));
    }

    /// <summary>
    /// An empty value gets the blank label. An unparsable peer status falls back to the raw value.
    /// </summary>
    public string ColumnLabel(ComparisonColumn column, string value)
    {
        if (value.Length == 0)
            return Text.Comparison_Workbench.Paging_ColumnLabel_Blank_Text;
        if (column == ComparisonColumn.Action && int.TryParse(value, out var action))
            return ComparisonRowViewModel.ActionLabel((ComparisonAction)action, IsManifestImport);
        if (column != ComparisonColumn.Comparison)
            return ComparisonRowViewModel.StateLabel(value);
        if (!IsManifestImport)
            return Enum.TryParse<PeerComparisonStatus>(value, out var status)
                ? ComparisonRowViewModel.StatusLabel(status)
                : value;
        return ComparisonRowViewModel.ManifestStatusLabel(value);
    }

    /// <summary>
    /// Resets filters, search text, paging and selection without loading a page.
    /// </summary>
    private void ClearQuery()
    {
        _filters.Clear();
        SearchText = "";
        _pageIndex = 0;
        _matchingCount = 0;
        ClearSelection();
        OnPropertyChanged(nameof(HasFilters));
    }

    public ComparisonColumnFilter? GetFilter(ComparisonColumn column)
    {
        return _filters.GetValueOrDefault(column);
    }

    public Task<IReadOnlyList<string>> GetFilterChoicesAsync(ComparisonColumn column, CancellationToken token)
    {
        // Without a session the choices are an empty list.
        return _session?.GetChoicesAsync(column, CurrentQuery(), token) ?? Task.FromResult<IReadOnlyList<string>>([]);
    }

    public Task SetFilterAsync(ComparisonColumn column, ComparisonColumnFilter? filter)
    {
        // A filter is kept only when it has non-blank text, values or extensions. An empty filter
        // removes the column's entry, the same as clearing it.
        if (filter is { } value && (!string.IsNullOrWhiteSpace(value.Text) || value.Values is { Count: > 0 } ||
                                    value.Extensions is { Count: > 0 }))
            _filters[column] = value;
        else
            _filters.Remove(column);
        OnPropertyChanged(nameof(HasFilters));
        return LoadPageAsync();
    }

    public Task SortAsync(ComparisonColumn column, bool descending)
    {
        _sort = column;
        _descending = descending;
        return LoadPageAsync(resetPresentation: true);
    }

    [RelayCommand]
    private Task ClearFiltersAsync()
    {
        _filters.Clear();
        _changingQuery = true;
        SearchText = "";
        _changingQuery = false;
        OnPropertyChanged(nameof(HasFilters));
        return LoadPageAsync();
    }

    public void SetSelectedRows(IEnumerable<ComparisonRowViewModel> rows)
    {
        // Ignores selection events raised while a page is applied programmatically.
        if (IsApplyingPage) return;
        // An explicit user selection ends all-matching mode.
        _allMatchingQuery = null;
        var selectedRows = rows.ToArray();
        _selectedIds.Clear();
        _selectedIds.UnionWith(selectedRows.Select(r => r.Id));
        if (SelectedResult == null || !_selectedIds.Contains(SelectedResult.Id))
            SelectedResult = selectedRows.FirstOrDefault();
        NotifySelection();
    }

    private void ClearSelection()
    {
        _allMatchingQuery = null;
        _selectedIds.Clear();
        NotifySelection();
    }

    [RelayCommand]
    private void SelectAllMatching()
    {
        if (!CanSelectAllMatching) return;
        // With more than one match the query is stored, so the selection reaches beyond this page.
        // With exactly one match, the row on the page covers it and plain ids are enough.
        _allMatchingQuery = _matchingCount > 1 ? CurrentQuery() : null;
        _allMatchingCount = _matchingCount;
        _selectedIds.Clear();
        _selectedIds.UnionWith(Results.Select(row => row.Id));
        if (_matchingCount == 1)
            SelectedResult = Results.SingleOrDefault();
        // Lets the view sync its selection to the new ids without that sync coming back through
        // SetSelectedRows.
        IsApplyingPage = true;
        try { PageApplied?.Invoke(this, EventArgs.Empty); }
        finally { IsApplyingPage = false; }
        NotifySelection();
    }

    [RelayCommand]
    private async Task ApplyBulkAsync()
    {
        if (!CanApplyBulk || _session is not { } session || BulkAction == null) return;
        _queryCancellation?.Cancel();
        _queryCancellation = new CancellationTokenSource();
        var token = _queryCancellation.Token;
        var version = ++_requestVersion;
        var action = BulkAction.Action;
        // In all-matching mode the action targets every match of the stored query and ids is null.
        // Otherwise it targets the explicit ids within the current query.
        var query = _allMatchingQuery ?? CurrentQuery();
        var ids = _allMatchingQuery == null ? _selectedIds.ToArray() : null;
        IsBusy = true;
        LoadingText = Text.Comparison_Workbench.Paging_ApplyBulkAsync_UpdatingSelectedProposals_LoadingText;
        await YieldRenderAsync();
        try
        {
            var result = await session.ApplyActionAsync(query, ids, action, token);
            if (_disposed || version != _requestVersion || session != _session)
                return;
            // After an all-matching apply, a new query object replaces the selection, so the
            // reload below stays in all-matching mode and selects rows according to its
            // FrozenSelection and each row's IsRetainedSelection.
            if (ids == null)
                _allMatchingQuery = new ComparisonQuery("", null, default, false, null, true);
            await RefreshFolderSummariesAsync(false);
            // Reloads the same page after the folder summaries, keeping the selection.
            await LoadPageAsync(_pageIndex, false);
            if (session == _session)
                StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text.Comparison_Workbench.Paging_ApplyBulkAsync_UpdatedFilesLeftUnchanged_StatusMessage,
                    result.Updated, result.Unchanged);
            await ExplainUnavailableProposalsAsync(result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (version == _requestVersion)
                StatusMessage = exception.Message;
        }
        finally
        {
            if (version == _requestVersion)
                IsBusy = false;
        }
    }

    private Task ExplainUnavailableProposalsAsync(ComparisonBulkResult result)
    {
        // Shows nothing when every proposal changed. Without reported reasons, a single generic
        // reason carries the whole unchanged count.
        if (result.Unchanged == 0)
            return Task.CompletedTask;
        var reasons = result.UnavailableReasons ??
                      new Dictionary<string, long>
                      {
                          [Text.Comparison_Workbench.Paging_ExplainUnavailableProposalsAsync_ThisProposalIsUnavailable_Text] = result.Unchanged
                      };
        // Each reason becomes one line with its count formatted N0 in the current culture, for
        // example "1,234 — reason".
        return GetPeerInteraction().ShowMessageAsync(
            Text.Comparison_Workbench.Paging_ExplainUnavailableProposalsAsync_SomeProposalsWereNot_Text,
            $"{string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_Workbench.Paging_ExplainUnavailableProposalsAsync_FilesLeftUnchanged_Text, result.Unchanged)}{Environment.NewLine}" +
            string.Join(Environment.NewLine,
                reasons.Select(reason => $"{reason.Value:N0} — {reason.Key}")));
    }

    /// <summary>
    /// Handles a user's action change on one row. The guards skip changes made during page
    /// application or busy states, with pending configuration changes, for rows no longer shown,
    /// for another comparison, or for manifest file removal when it is not allowed.
    /// </summary>
    private async void OnRowActionChanged(object? sender, EventArgs args)
    {
        if (sender is not ComparisonRowViewModel row ||
            row.SelectedSyncAction is not { } selected ||
            _session is not { } session ||
            IsApplyingPage ||
            IsBusy ||
            HasPendingConfigurationChanges ||
            !Results.Contains(row) ||
            session.Id != ComparisonId ||
            IsManifestImport && selected.Action == ComparisonAction.RemoveRight &&
            !CanProposeManifestFileRemoval)
            return;
        // The reload below happens only if no other request started during the apply, and only
        // under an Action filter, because the new action may move the row out of the filtered
        // results.
        var version = _requestVersion;
        try
        {
            // Applies to this single row id with an empty query. CancellationToken.None keeps page
            // loads from cancelling it.
            await session.ApplyActionAsync(new ComparisonQuery(""), [row.Id], selected.Action, CancellationToken.None);
            if (session != _session)
                return;
            await RefreshFolderSummariesAsync(false);
            if (session != _session)
                return;
            NotifySelection();
            if (session != _session || version != _requestVersion || !_filters.ContainsKey(ComparisonColumn.Action))
                return;
            await LoadPageAsync(_pageIndex, false);
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    [RelayCommand]
    private Task FirstPageAsync() => IsBusy ? Task.CompletedTask : LoadPageAsync(0, _allMatchingQuery == null);

    [RelayCommand]
    private Task PreviousPageAsync() =>
        !CanPrevious ? Task.CompletedTask : LoadPageAsync(_pageIndex - 1, _allMatchingQuery == null);

    [RelayCommand]
    private Task NextPageAsync() => !CanNext ? Task.CompletedTask : LoadPageAsync(_pageIndex + 1, _allMatchingQuery == null);

    [RelayCommand]
    private Task LastPageAsync() =>
        IsBusy ? Task.CompletedTask : LoadPageAsync(Math.Max(0, (_matchingCount - 1) / PageSize), _allMatchingQuery == null);

    [RelayCommand]
    private Task JumpAsync()
    {
        // TryGetRecord must accept the text as a one-based record within the match count. Record
        // 101 with page size 50 lands on page 2.
        return IsBusy || !TablePresentation.TryGetRecord(JumpTargetText, _matchingCount, out var record)
            ? Task.CompletedTask
            : LoadPageAsync((record - 1) / PageSize, _allMatchingQuery == null);
    }

    private void NotifySelection()
    {
        // Starts a refresh of the sync selection and stores its task before the dependent
        // properties are raised.
        WriteAccessSelectionTask = RefreshSyncSelectionAsync();
        foreach (var name in new[]
                 {
                     nameof(HasMultipleSelection), nameof(ShowSelectionSummary), nameof(ShowSingleFileDetails),
                     nameof(SelectionSummary), nameof(CanFindMissingCounterpart), nameof(ShowFindMissingCounterpart)
                 })
            OnPropertyChanged(name);
        NotifyDesiredVersionAvailability();
        foreach (var name in new[]
                 {
                     nameof(SelectionStatus), nameof(ComparisonSummaryHeading), nameof(CanSelectAllMatching),
                     nameof(SelectAllMatchingText), nameof(CanApplyBulk), nameof(CanCopyAdditions)
                 })
            OnPropertyChanged(name);
    }

    private void NotifyPaging()
    {
        foreach (var name in new[]
                 {
                     nameof(CanPrevious), nameof(CanNext), nameof(CanJump), nameof(JumpMaximum),
                     nameof(PageStatus)
                 })
            OnPropertyChanged(name);
        NotifySelection();
    }

    /// <summary>
    /// Folds each refresh into _completionRefreshes, so awaiting that task waits for every
    /// outstanding refresh. A completed task is simply replaced.
    /// </summary>
    private Task RefreshAfterCompletedActionAsync()
    {
        if (_disposed || _disposing)
            return Task.CompletedTask;
        var refresh = RefreshComparisonForDisplayAsync(true);
        _completionRefreshes = _completionRefreshes.IsCompleted
            ? refresh
            : Task.WhenAll(_completionRefreshes, refresh);
        return refresh;
    }

    /// <summary>
    /// Uses the _isArchiveOnline callback when one is set, otherwise the archive's own flag. The
    /// left side is never checked for manifest imports.
    /// </summary>
    private bool LeftCheckOnline => !IsManifestImport && LeftArchive is { } left &&
                                    (_isArchiveOnline?.Invoke(left.Id) ?? left.IsOnline);

    private bool RightCheckOnline => IsManifestImport
        ? IsManifestArchiveOnline
        : RightArchive is { } right && (_isArchiveOnline?.Invoke(right.Id) ?? right.IsOnline);

    /// <summary>
    /// Counts the checkable files only on sides that are online.
    /// </summary>
    private long CheckFileCount => (LeftCheckOnline ? _leftCheckable : 0) +
                                   (RightCheckOnline ? _rightCheckable : 0);
    /// <summary>
    /// Shows zero until the sync selection is known. Manifest imports count only the right side.
    /// </summary>
    public string CheckFilesText => TablePresentation.ActionLabel(Text.Comparison_ManifestImport.Manifest_CheckManifestFilesText_CheckFiles_Text, _syncSelectionKnown ? IsManifestImport ? _rightCheckable : CheckFileCount : 0);
    /// <summary>
    /// Needs the matching executor, a session, an idle and error-free page with no pending
    /// configuration changes, a known sync selection, and at least one checkable file.
    /// </summary>
    public bool CanCheckFiles => (IsManifestImport ? _executeManifest != null : _checkSyncFiles != null) && _session != null &&
                                 !IsBusy && !HasPageError && !HasPendingConfigurationChanges &&
                                 _syncSelectionKnown && CheckFileCount > 0;
}
