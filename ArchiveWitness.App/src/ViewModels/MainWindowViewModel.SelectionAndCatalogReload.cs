/*
 * Keeps track of which file rows are selected, rebuilds the archive list from the catalog, shows
 * when the inspected file's media was last tested, and applies column filters. Selection has two
 * modes: a list of chosen rows, or "all matching", which keeps a search query and its summary from
 * the paged store instead of rows. Choosing rows clears the all-matching state. Applying filters
 * or moving to a different archive entry also clears it. Background refreshes are registered under
 * _presentationTaskSync so WaitForCatalogPresentationIdleAsync can wait for them. Results from
 * slow lookups are discarded when a generation counter or the selection has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// In all-matching mode this returns only the ids of the rows currently loaded in Files, not
    /// every matching file in the catalog.
    /// </summary>
    public IReadOnlyList<Guid> SelectedFileIds =>
        HasAllMatchingSelection
            ? Files.Select(static file => file.Id).ToArray()
            : _selectedFiles.Select(static file => file.Id).ToArray();

    /// <summary>
    /// All-matching mode is defined only by whether a query is stored; the count and summary fields
    /// are set and cleared together with it.
    /// </summary>
    public bool HasAllMatchingSelection => _allMatchingSelectionQuery is not null;

    /// <summary>
    /// Example: 3 rows loaded and all 3 selected gives true; in all-matching mode it is always
    /// false, even though the loaded rows are covered.
    /// </summary>
    public bool IsCurrentFilePageFullySelected =>
        !HasAllMatchingSelection && Files.Count > 0 && _selectedFiles.Count == Files.Count;

    /// <summary>
    /// The last argument tells the helper whether everything is already selected, either through
    /// all-matching mode or because the chosen rows equal the total count.
    /// </summary>
    public bool CanSelectAllMatchingFiles =>
        _catalogStore is IPagedFileSearchStore &&
        !HasFilePageLoadError &&
        TablePresentation.CanSelectAllMatching(
            Files.Count,
            _fileResultTotalCount,
            IsLoadingFilePage,
            HasAllMatchingSelection || _selectedFiles.Count == _fileResultTotalCount);

    public string SelectAllMatchingFilesText =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Main_FileTable.SelectAllMatchingFilesText_SelectAllMatchingFiles_Text,
            _fileResultTotalCount);

    public int SelectedApprovableCount => SelectionSnapshot.ApprovableCount;

    public bool CanApproveSelection => SelectedApprovableCount > 0;

    /// <summary>
    /// The singular label is used only when exactly one selected file is approvable; the count
    /// itself goes into the label as well.
    /// </summary>
    public string ApprovalButtonText =>
        TablePresentation.ActionLabel(
            SelectedApprovableCount == 1
                ? Main_FileInspector.ApprovalButtonText_AcceptCurrentVersion_Text
                : Main_FileInspector.ApprovalButtonText_AcceptCurrentVersions_Text,
            SelectedApprovableCount);

    public string MediaButtonText =>
        TablePresentation.ActionLabel(
            Main_FileInspector.MediaButtonText_TestMedia_Text,
            SelectionSnapshot.MediaEligibleCount);

    /// <summary>
    /// Choosing rows always ends all-matching mode, so the two modes are never active at once.
    /// </summary>
    public void SetSelectedFiles(IEnumerable<FileRowViewModel> selectedFiles)
    {
        ArgumentNullException.ThrowIfNull(selectedFiles);
        _allMatchingSelectionQuery = null;
        _allMatchingSelectionCount = 0;
        _allMatchingSelectionSummary = null;
        // Duplicate rows are dropped by Id and the first occurrence is kept; rows A, B, A become
        // A, B.
        _selectedFiles = selectedFiles.DistinctBy(static file => file.Id).ToArray();
        // The focused file is kept if it is among the chosen rows; otherwise the first chosen row
        // takes focus. An empty selection leaves SelectedFile as it was.
        if (_selectedFiles.Count > 0
            && (SelectedFile is null || !_selectedFiles.Any(file => file.Id == SelectedFile.Id)))
        {
            SelectedFile = _selectedFiles[0];
        }
        RefreshSelectionContext();
        NotifyLogicalSelectionChanged();
    }

    /// <summary>
    /// The command's enabled state follows CanSelectAllMatchingFiles and is re-queried in
    /// NotifyLogicalSelectionChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectAllMatchingFiles))]
    private async Task SelectAllMatchingFilesAsync()
    {
        // Guards against stores without paged search and against starting while a page load is
        // running.
        if (_catalogStore is not IPagedFileSearchStore pagedStore
            || IsLoadingFilePage)
        {
            return;
        }

        // When every result is already loaded (for example 40 of 40), choosing the loaded rows is
        // enough and no store call is made.
        if (_fileResultTotalCount <= Files.Count)
        {
            SetSelectedFiles(Files);
            return;
        }

        // Archive, generation and query inputs are captured now so the result can be checked for
        // staleness after the await.
        var selectionArchive = SelectedArchive;
        bool acceptedDeletions = SelectedArchive?.IsAcceptedDeletions ?? false;
        long selectionGeneration = _searchGeneration;
        // The accepted-deletions view spans all archives, so it searches with no archive id.
        Guid? archiveId = acceptedDeletions ? null : SelectedArchive?.Id;
        // The query is built with offset 0 and the table's page size, and it is rebuilt the same
        // way after the await for comparison.
        var query = CreateCurrentFileSearchQuery(archiveId, acceptedDeletions, FileTablePageSize, 0);
        _fileLoadingMessageOverride = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Main_FileTable.SelectAllMatchingFilesAsync_SelectingAllMatchingFiles__fileLoadingMessageOverride, _fileResultTotalCount);
        // The override message makes the loading text read as "selecting N files".
        // LoadingFilePageText is raised explicitly because it depends on that override.
        IsLoadingFilePage = true;
        OnPropertyChanged(nameof(LoadingFilePageText));
        // Lets the UI render the loading state before the summary work begins.
        await YieldToUiRenderAsync();
        try
        {
            // The summary runs off the UI thread with no cancellation token; stale results are
            // dropped by the check below instead.
            var summary = await Task.Run(() =>
                pagedStore.SummarizeFileSelectionAsync(query, CancellationToken.None));
            // The summary is thrown away if a newer search started, the archive entry was
            // replaced, or the query built from the current filters no longer equals the captured
            // one.
            if (selectionGeneration != _searchGeneration
                || !ReferenceEquals(SelectedArchive, selectionArchive)
                || query != CreateCurrentFileSearchQuery(archiveId, acceptedDeletions, FileTablePageSize, 0))
            {
                return;
            }

            // The selection count comes from the store's summary, not from the earlier
            // _fileResultTotalCount.
            _allMatchingSelectionQuery = query;
            _allMatchingSelectionSummary = summary;
            _allMatchingSelectionCount = summary.TotalCount;
            RefreshSelectionContext();
            NotifyLogicalSelectionChanged();
        }
        finally
        {
            // Loading state is reset only if no newer search began; otherwise that search owns the
            // flag and its message.
            if (selectionGeneration == _searchGeneration)
            {
                _fileLoadingMessageOverride = null;
                IsLoadingFilePage = false;
                OnPropertyChanged(nameof(LoadingFilePageText));
            }
        }
    }

    /// <summary>
    /// Returns early when not in all-matching mode, so no refresh or change notifications are
    /// raised needlessly.
    /// </summary>
    private void ClearAllMatchingSelection()
    {
        if (!HasAllMatchingSelection)
        {
            return;
        }

        _allMatchingSelectionQuery = null;
        _allMatchingSelectionCount = 0;
        _allMatchingSelectionSummary = null;
        RefreshSelectionContext();
        NotifyLogicalSelectionChanged();
    }

    /// <summary>
    /// Raises change notifications for the computed selection properties and re-queries the
    /// select-all command, which all depend on the fields changed by the callers.
    /// </summary>
    private void NotifyLogicalSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedFileIds));
        OnPropertyChanged(nameof(HasAllMatchingSelection));
        OnPropertyChanged(nameof(IsCurrentFilePageFullySelected));
        OnPropertyChanged(nameof(CanSelectAllMatchingFiles));
        OnPropertyChanged(nameof(SelectAllMatchingFilesText));
        SelectAllMatchingFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns an empty list in all-matching mode. Otherwise it returns the chosen rows, or failing
    /// that the focused file alone.
    /// </summary>
    private IReadOnlyList<FileRowViewModel> GetActionSelection()
    {
        if (HasAllMatchingSelection)
        {
            return [];
        }
        if (_selectedFiles.Count > 0)
        {
            return _selectedFiles;
        }
        return SelectedFile is null ? [] : [SelectedFile];
    }

    /// <summary>
    /// Loops until no new "latest" refresh task appears while waiting. Task lists are copied under
    /// the lock and awaited outside it. Only the three latest-task fields are compared afterwards.
    /// A fault in any awaited task is rethrown from Task.WhenAll.
    /// </summary>
    public async Task WaitForCatalogPresentationIdleAsync()
    {
        while (true)
        {
            Task fileRefresh, inspectorRefresh, restoreCandidates;
            Task[] fileRefreshes, inspectorRefreshes, restoreCandidateRefreshes;
            lock (_presentationTaskSync)
            {
                fileRefresh = _latestFileRefreshTask;
                // The lists are copied because continuations remove finished tasks from them while
                // this method waits.
                fileRefreshes = [.. _fileRefreshTasks];
                inspectorRefresh = _latestInspectorRefreshTask;
                inspectorRefreshes = [.. _inspectorRefreshTasks];
                restoreCandidates = _latestRestoreCandidateTask;
                restoreCandidateRefreshes = [.. _restoreCandidateTasks];
            }
            await Task.WhenAll(
                fileRefresh,
                inspectorRefresh,
                restoreCandidates,
                Task.WhenAll(fileRefreshes),
                Task.WhenAll(inspectorRefreshes),
                Task.WhenAll(restoreCandidateRefreshes));
            lock (_presentationTaskSync)
            {
                if (ReferenceEquals(fileRefresh, _latestFileRefreshTask)
                    && ReferenceEquals(inspectorRefresh, _latestInspectorRefreshTask)
                    && ReferenceEquals(restoreCandidates, _latestRestoreCandidateTask))
                {
                    return;
                }
            }
        }
    }

    public Task RefreshCatalogViewAsync(Guid? preserveSelectedFileId = null) =>
        RefreshFilesAsync(
            preserveSelectedFileId,
            null,
            true,
            false,
            false);

    /// <summary>
    /// Reads the archives and their statistics from the catalog again and rebuilds the archive
    /// list: All archives first, the accepted-deletions history when it holds any file, then each
    /// archive. The requested archive is selected when it is listed; otherwise All archives when
    /// resetSelectionWhenMissing is set, or else the archive that was selected before.
    /// </summary>
    private async Task ReloadArchivesAsync(
        Guid? selectedArchiveId = null,
        bool resetSelectionWhenMissing = false,
        Guid? selectedFileId = null,
        bool preserveVisibleRows = false,
        bool refreshSelectedFromDatabase = true)
    {
        // The previous entry is kept so the same archive or list kind can be reselected after the
        // rebuild.
        var previous = SelectedArchive;
        var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
        // A snapshot store gives all statistics in one call. Otherwise only the overall totals are
        // read, with an empty per-archive map, so each archive falls back to its own statistics
        // query in the loop.
        ArchiveStatisticsSnapshot snapshot = _catalogStore is IArchiveStatisticsSnapshotStore snapshots
            ? await snapshots.GetArchiveStatisticsSnapshotAsync(CancellationToken.None)
            : new ArchiveStatisticsSnapshot(
                await _catalogStore.GetArchiveStatisticsAsync(null, CancellationToken.None),
                new Dictionary<Guid, ArchiveStatistics>());
        // The All-archives entry is always first, so items[0] is a valid fallback selection.
        var items = new List<ArchiveListItemViewModel>
        {
            new(null, Text.Main_Archives.ReloadArchivesAsync_AllArchives_Text, Text.Main_Archives.ReloadArchivesAsync_SearchEverySavedArchive_Text, true, snapshot.AllArchives),
        };
        // The accepted-deletions entry is listed only when at least one accepted missing file
        // exists.
        if (snapshot.AllArchives.AcceptedMissingFiles > 0)
        {
            items.Add(new(null, Text.Main_Archives.ReloadArchivesAsync_AcceptedDeletions_Text, Text.Main_Archives.ReloadArchivesAsync_AcceptedRemovals_Text, true, snapshot.AllArchives, ArchiveListItemKind.AcceptedDeletions));
        }
        // Archives are ordered by name, case-insensitively, in the current culture.
        foreach (var archive in archives.OrderBy(archive => archive.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var statistics = snapshot.ByArchive.TryGetValue(archive.Id, out var known)
                ? known
                : await _catalogStore.GetArchiveStatisticsAsync(archive.Id, CancellationToken.None);
            // Effective settings are resolved for each archive so the item can show whether gentle
            // reading applies.
            var effective = await _archiveSettingsResolver.ResolveAsync(archive, false, CancellationToken.None);
            items.Add(new(archive, archive.Name, archive.RootPath, archive.IsOnline, statistics, effectiveReadGently: effective.ReadGently));
        }

        // Selection order: the requested id if listed; else items[0] when a reset is asked for or
        // nothing was selected; else the previous archive by Id, or a special entry by Kind; else
        // items[0]. Example: previous was accepted deletions but none remain, so All archives is
        // chosen.
        var selected = (selectedArchiveId is { } wantedId ? items.FirstOrDefault(item => item.Id == wantedId) : null)
            ?? (resetSelectionWhenMissing || previous is null
                ? items[0]
                : items.FirstOrDefault(item => previous.IsArchive ? item.Id == previous.Id : item.Kind == previous.Kind) ?? items[0]);
        // Suppresses the refresh that changing SelectedArchive would otherwise trigger while the
        // list is cleared and refilled. The finally block restores the flag even if that fails.
        _suppressSelectedArchiveRefresh = true;
        try
        {
            Archives.Clear();
            foreach (var item in items)
            {
                Archives.Add(item);
            }
            SelectedArchive = selected;
        }
        finally
        {
            _suppressSelectedArchiveRefresh = false;
        }

        NotifyDisplayPreferencesChanged();
        // Callers can rebuild the list without reloading files.
        if (!refreshSelectedFromDatabase)
        {
            return;
        }
        // The page index and all-matching selection are reset unless visible rows are kept and the
        // same entry (same Kind and Id) is still selected.
        if (!preserveVisibleRows || previous?.Kind != selected.Kind || previous?.Id != selected.Id)
        {
            _fileResultPageIndex = 0;
            ClearAllMatchingSelection();
        }
        // A requested file id is passed both as the file to keep selected and as a one-element id
        // list.
        await RefreshFilesAsync(selectedFileId, selectedFileId is { } fileId ? [fileId] : null, !preserveVisibleRows);
    }

    private async Task ReloadArchivePresentationAsync(Guid archiveId)
    {
        // The gate serializes these reloads so two rebuilds of Archives cannot interleave.
        await _archivePresentationRefreshGate.WaitAsync();
        try
        {
            await ReloadArchivesAsync(archiveId, false, null, false, true);
        }
        finally
        {
            _archivePresentationRefreshGate.Release();
        }
    }

    /// <summary>
    /// The task is created and recorded under the lock so an idle waiter cannot miss it. Only
    /// unfinished tasks go into the list, and a continuation removes each one when it completes.
    /// </summary>
    private void StartSelectedFileMediaRefresh(FileRowViewModel? file, int generation)
    {
        Task refresh;
        lock (_presentationTaskSync)
        {
            refresh = RefreshSelectedFileMediaTimeAsync(file, generation);
            _latestInspectorRefreshTask = refresh;
            if (!refresh.IsCompleted)
            {
                _inspectorRefreshTasks.Add(refresh);
            }
        }
        _ = refresh.ContinueWith(
            completed =>
            {
                lock (_presentationTaskSync)
                {
                    _inspectorRefreshTasks.Remove(completed);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The gate lets only one media-time lookup run at a time. The display text starts as "never"
    /// and stays that way when there is no file or the store keeps no media evidence.
    /// </summary>
    private async Task RefreshSelectedFileMediaTimeAsync(FileRowViewModel? file, int generation)
    {
        await _inspectorRefreshGate.WaitAsync(CancellationToken.None);
        try
        {
            string display = Main_FileInspector.RefreshSelectedFileMediaTimeAsync_Never_display;
            if (file is not null
                && _catalogStore is IMediaEvidenceStore mediaStore)
            {
                try
                {
                    // History is loaded off the UI thread and also stored on the row before the
                    // latest entry is picked.
                    var history = await Task.Run(() =>
                        mediaStore.GetMediaValidationHistoryAsync(file.Id, CancellationToken.None));
                    file.SetMediaHistory(history);
                    // The latest test is chosen by end time, start plus duration; a test started
                    // at 10:00 lasting 5 minutes ends at 10:05. That end time is shown as local
                    // time in the short "g" format.
                    var latest = history.MaxBy(static item => item.Result.StartedAtUtc + item.Result.Duration);
                    if (latest is not null)
                    {
                        var testedAt = latest.Result.StartedAtUtc + latest.Result.Duration;
                        display = testedAt.ToLocalTime().ToString("g");
                        // A suffix is added when the file is marked not checked and the newest
                        // history entry does not apply to the current file version.
                        if (file.Record.MediaState == MediaState.NotChecked
                            && !file.LatestMediaHistoryAppliesToCurrentFile)
                        {
                            display += Main_FileInspector.RefreshSelectedFileMediaTimeAsync_EarlierFileVersion_display;
                        }
                    }
                }
                catch
                {
                    display = Main_FileInspector.RefreshSelectedFileMediaTimeAsync_Unavailable_display;
                }
            }
            // The text is applied only if no newer inspector refresh started and the same file is
            // still focused, so late results do not overwrite newer ones.
            if (generation == _selectedInspectorDetailsGeneration
                && SelectedFile?.Id == file?.Id)
            {
                SelectedFileLastMediaTest = display;
            }
        }
        finally
        {
            _inspectorRefreshGate.Release();
        }
    }

    /// <summary>
    /// Without an Avalonia application it only yields. Off the UI thread it returns at once. On the
    /// UI thread it waits for a render-priority dispatcher pass and then 20 ms, so the frame can be
    /// drawn.
    /// </summary>
    private static async Task YieldToUiRenderAsync()
    {
        if (Application.Current is null)
        {
            await Task.Yield();
            return;
        }
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
        await Task.Delay(20);
    }

    /// <summary>
    /// Returns an empty list when the store has no digest support or there are no records, so no
    /// store call is made.
    /// </summary>
    private async Task<IReadOnlyList<FileDigestDisplayValue>> LoadDigestDisplayValuesAsync(
        IReadOnlyCollection<FileIntegrityRecord> records,
        CancellationToken cancellationToken)
    {
        if (_catalogStore is IFileDigestStore digestStore && records.Count > 0)
        {
            return await digestStore.GetFileDigestDisplayValuesAsync(
                records.Select(static record => record.Id).ToArray(),
                cancellationToken);
        }
        return [];
    }

    /// <summary>
    /// Archive ids are deduplicated first. Ids the store no longer knows are simply absent from the
    /// result. ConfigureAwait(false) means the code after each await may run off the UI thread.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, DigestAlgorithmPolicy>> LoadEffectiveDigestPoliciesAsync(
        IReadOnlyCollection<FileIntegrityRecord> records,
        CancellationToken cancellationToken)
    {
        var archiveIds = records.Select(static record => record.ArchiveId).ToHashSet();
        if (archiveIds.Count == 0)
        {
            return new Dictionary<Guid, DigestAlgorithmPolicy>();
        }
        var knownArchives = await _catalogStore
            .GetArchivesAsync(cancellationToken)
            .ConfigureAwait(false);
        var policies = new Dictionary<Guid, DigestAlgorithmPolicy>();
        foreach (var archive in knownArchives.Where(archive => archiveIds.Contains(archive.Id)))
        {
            var settings = await _archiveSettingsResolver
                .ResolveAsync(archive, false, cancellationToken)
                .ConfigureAwait(false);
            policies[archive.Id] = settings.DigestPolicy;
        }
        return policies;
    }

    public FileColumnFilterCriteria ColumnFilters => _columnFilters;
    public bool HasArchiveColumnFilter => HasValues(_columnFilters.ArchiveIds);
    public bool HasFolderColumnFilter => HasValues(_columnFilters.FolderPrefixes) || HasText(_columnFilters.FolderText);
    public bool HasFileColumnFilter => HasValues(_columnFilters.FileExtensions) || HasText(_columnFilters.FileNameText);
    public bool HasProtectionColumnFilter => HasValues(_columnFilters.ScopeTreatments);
    public bool HasSizeColumnFilter => _columnFilters.MinimumSizeBytes is not null || _columnFilters.MaximumSizeBytes is not null;
    public bool HasIntegrityColumnFilter => HasValues(_columnFilters.IntegrityStates) || _columnFilters.IncludeUnestablishedIntegrity
        || _columnFilters.MinimumVerificationAgeDays is not null || _columnFilters.MaximumVerificationAgeDays is not null;
    public bool HasActionColumnFilter => HasValues(_columnFilters.ActionStates);
    public bool HasChecksumColumnFilter => HasValues(_columnFilters.ChecksumStates);
    public bool HasMediaColumnFilter => HasValues(_columnFilters.MediaStates);
    public bool HasDuplicateColumnFilter => HasValues(_columnFilters.DuplicateStates);
    public bool HasBlake3ColumnFilter => HasText(_columnFilters.Blake3Text);
    public bool HasSha256ColumnFilter => HasText(_columnFilters.Sha256Text);
    public bool HasSha512ColumnFilter => HasText(_columnFilters.Sha512Text);
    public bool HasSha1ColumnFilter => HasText(_columnFilters.Sha1Text);
    public bool HasMd5ColumnFilter => HasText(_columnFilters.Md5Text);
    /// <summary>
    /// This property also serves as the clear-all-filters command's CanExecute.
    /// </summary>
    public bool HasAnyColumnFilter =>
        HasArchiveColumnFilter || HasFolderColumnFilter || HasFileColumnFilter
        || HasProtectionColumnFilter || HasSizeColumnFilter || HasIntegrityColumnFilter
        || HasActionColumnFilter || HasChecksumColumnFilter || HasMediaColumnFilter
        || HasDuplicateColumnFilter || HasBlake3ColumnFilter || HasSha256ColumnFilter
        || HasSha512ColumnFilter || HasSha1ColumnFilter || HasMd5ColumnFilter;

    /// <summary>
    /// Maps column header keys to their filter flags; an unknown key counts as unfiltered.
    /// </summary>
    public bool IsColumnFilterActive(string column) => column switch
    {
        "Archive" => HasArchiveColumnFilter,
        "Folder" => HasFolderColumnFilter,
        "File" => HasFileColumnFilter,
        "Protection" => HasProtectionColumnFilter,
        "Size" => HasSizeColumnFilter,
        "Integrity" => HasIntegrityColumnFilter,
        "Action" => HasActionColumnFilter,
        "Checksum" => HasChecksumColumnFilter,
        "Media" => HasMediaColumnFilter,
        "Duplicate" => HasDuplicateColumnFilter,
        "BLAKE3" => HasBlake3ColumnFilter,
        "SHA-256" => HasSha256ColumnFilter,
        "SHA-512" => HasSha512ColumnFilter,
        "SHA-1" => HasSha1ColumnFilter,
        "MD5" => HasMd5ColumnFilter,
        _ => false
    };

    /// <summary>
    /// Order matters: the new criteria and bindings come first, then the page reset and clearing
    /// all-matching mode. The in-flight search is cancelled before the fresh search, which keeps no
    /// selected file ids.
    /// </summary>
    public async Task ApplyColumnFiltersAsync(FileColumnFilterCriteria filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        _columnFilters = filters;
        NotifyColumnFilterBindings();
        _fileResultPageIndex = 0;
        ClearAllMatchingSelection();
        Volatile.Read(ref _fileSearchCancellation)?.Cancel();
        await RefreshFilesAsync(null, Array.Empty<Guid>(), true, false, false);
    }

    [RelayCommand(CanExecute = nameof(HasAnyColumnFilter))]
    private Task ClearAllColumnFiltersAsync() =>
        ApplyColumnFiltersAsync(new FileColumnFilterCriteria());

    public Task<IReadOnlyList<string>> LoadFileExtensionFilterOptionsAsync(CancellationToken cancellationToken)
    {
        if (_catalogStore is not IFileFilterFacetStore facetStore)
        {
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
        // The facet query leaves out the column's own extension filter. With .jpg chosen, other
        // extensions such as .png still appear as options, while every other active filter still
        // narrows the list.
        var facetQueryFilters = _columnFilters with { FileExtensions = null };
        var query = CreateColumnFacetQuery(facetQueryFilters);
        return Task.Run(
            () => facetStore.GetFileExtensionsAsync(query, cancellationToken),
            cancellationToken);
    }

    public Task<IReadOnlyList<string>> LoadFolderFilterChildrenAsync(string? parentFolder, CancellationToken cancellationToken)
    {
        if (_catalogStore is not IFileFilterFacetStore facetStore)
        {
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
        // The folder filter is left out for the same reason, so sibling folders stay selectable
        // while other filters apply.
        var facetQueryFilters = _columnFilters with { FolderPrefixes = null };
        var query = CreateColumnFacetQuery(facetQueryFilters);
        return Task.Run(
            () => facetStore.GetFolderChildrenAsync(query, parentFolder, cancellationToken),
            cancellationToken);
    }

    public Task<IReadOnlyList<string>> LoadFolderFilterDescendantsAsync(
        string? parentFolder,
        int levels,
        CancellationToken cancellationToken)
    {
        if (_catalogStore is not IFileFilterFacetStore facetStore)
        {
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
        var facetQueryFilters = _columnFilters with { FolderPrefixes = null };
        var query = CreateColumnFacetQuery(facetQueryFilters);
        return Task.Run(
            () => facetStore.GetFolderDescendantsAsync(query, parentFolder, levels, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Builds the current search with page size 1 and offset 0, replacing its column filters with
    /// the given ones. The accepted-deletions view again searches with no archive id.
    /// </summary>
    private FileSearchQuery CreateColumnFacetQuery(FileColumnFilterCriteria filters)
    {
        bool acceptedDeletions = SelectedArchive?.IsAcceptedDeletions ?? false;
        var archiveId = acceptedDeletions ? null : SelectedArchive?.Id;
        return CreateCurrentFileSearchQuery(archiveId, acceptedDeletions, 1, 0)
            with { ColumnFilters = filters };
    }
}
