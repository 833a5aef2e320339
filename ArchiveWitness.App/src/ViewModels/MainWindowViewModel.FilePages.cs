/*
 * Pages the main window's file table: a query is built from the search text, sort, column filters
 * and selected archive, one page is loaded off the UI thread, projected into rows and merged into
 * Files, and the selection is restored. Every refresh goes through RefreshFilesAsync, which tracks
 * the pending task. RefreshFilesCoreAsync bumps _searchGeneration and swaps in a new cancellation
 * source, so an older request drops its results at its next currency check. Loads pass through
 * _fileResultsLoadGate one request at a time, and navigation commands set the page index before
 * refreshing. NotifyFilePageNavigationChanged then raises the property and CanExecute changes the
 * pager depends on.
 */
using System.Collections.ObjectModel;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Call after any column filter edit so the per-column indicators, the any-filter flag and the
    /// clear-all command's enabled state are all re-read by bindings together.
    /// </summary>
    private void NotifyColumnFilterBindings()
    {
        OnPropertyChanged(nameof(ColumnFilters));
        OnPropertyChanged(nameof(HasArchiveColumnFilter));
        OnPropertyChanged(nameof(HasFolderColumnFilter));
        OnPropertyChanged(nameof(HasFileColumnFilter));
        OnPropertyChanged(nameof(HasProtectionColumnFilter));
        OnPropertyChanged(nameof(HasSizeColumnFilter));
        OnPropertyChanged(nameof(HasIntegrityColumnFilter));
        OnPropertyChanged(nameof(HasActionColumnFilter));
        OnPropertyChanged(nameof(HasChecksumColumnFilter));
        OnPropertyChanged(nameof(HasMediaColumnFilter));
        OnPropertyChanged(nameof(HasDuplicateColumnFilter));
        OnPropertyChanged(nameof(HasBlake3ColumnFilter));
        OnPropertyChanged(nameof(HasSha256ColumnFilter));
        OnPropertyChanged(nameof(HasSha512ColumnFilter));
        OnPropertyChanged(nameof(HasSha1ColumnFilter));
        OnPropertyChanged(nameof(HasMd5ColumnFilter));
        OnPropertyChanged(nameof(HasAnyColumnFilter));
        ClearAllColumnFiltersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Null and empty lists both count as having no values.
    /// </summary>
    private static bool HasValues<T>(IReadOnlyList<T>? values) => values is { Count: > 0 };

    /// <summary>
    /// Whitespace-only text counts as no text.
    /// </summary>
    private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Counts every RefreshFilesCoreAsync start, including requests that are later superseded.
    /// </summary>
    internal int FileRefreshRequestCount { get; private set; }
    public ObservableCollection<FileRowViewModel> Files => MutableFiles;

    /// <summary>
    /// Incremented when a page starts being applied; FileSelectionRestoreVersion receives the same
    /// number once selection is restored, so a listener can pair the two events.
    /// </summary>
    public int FilePresentationRefreshStartingVersion { get; private set; }
    internal bool IsApplyingFilePage { get; private set; }

    public int FileSelectionRestoreVersion { get; private set; }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);
    public int FileTablePageSize => _settings.FileTablePageSize;
    public bool HasFilePageLoadError => !string.IsNullOrWhiteSpace(FilePageLoadError);
    public bool CanGoToPreviousFilePage => _fileResultPageIndex > 0 && !IsLoadingFilePage;
    /// <summary>
    /// The long arithmetic keeps the multiplication from overflowing; with page size 100 and 250
    /// results, index 1 gives 200 &lt; 250 so Next is allowed, and index 2 gives 300, which is not.
    /// </summary>
    public bool CanGoToNextFilePage => (_fileResultPageIndex + 1L) * FileTablePageSize < _fileResultTotalCount && !IsLoadingFilePage;
    public bool CanJumpToFileRecord => !IsLoadingFilePage && TryGetFileJumpTarget(out _);
    /// <summary>
    /// Formatted with current-culture group separators, e.g. 12,345.
    /// </summary>
    public string FileJumpMaximumText => _fileResultTotalCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Passes the zero-based offset of the first row, the number of rows shown and the total.
    /// </summary>
    public string FilePageStatusText => TablePresentation.PageStatus((long)_fileResultPageIndex * FileTablePageSize, Files.Count, _fileResultTotalCount, Text.Main_FileTable.FilePageStatusText_Files_Text);
    /// <summary>
    /// An override message wins; the first page shows only "up to page size", and later pages show
    /// a 1-based range, e.g. index 2, size 100, total 250 gives 201 to 250.
    /// </summary>
    public string LoadingFilePageText => _fileLoadingMessageOverride
        ?? (_fileResultPageIndex == 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Main_FileTable.LoadingFilePageText_LoadingUpToFiles_Text, FileTablePageSize)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Main_FileTable.LoadingFilePageText_LoadingFiles_Text, (long)_fileResultPageIndex * FileTablePageSize + 1L, Math.Min((_fileResultPageIndex + 1L) * FileTablePageSize, _fileResultTotalCount)));

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Does nothing before initialization. Going back to page 0 and passing an empty ID list means
    /// no earlier selection carries over; the in-flight search is cancelled before the new one
    /// starts.
    /// </summary>
    private void ResetFileQueryAndRefresh(bool resetCompletePagePresentation = false)
    {
        if (!_initialized)
        {
            return;
        }
        _fileResultPageIndex = 0;
        ClearAllMatchingSelection();
        // Volatile.Read pairs with the Interlocked.Exchange in RefreshFilesCoreAsync that swaps
        // this field.
        Volatile.Read(ref _fileSearchCancellation)?.Cancel();
        _ = RefreshFilesAsync(preserveSelectedFileIds: Array.Empty<Guid>(), resetCompletePagePresentation: resetCompletePagePresentation);
    }

    public bool ToggleFileSort(string memberPath)
    {
        // Any member path not listed, including the path column, sorts by Path.
        var column = memberPath switch
        {
            nameof(FileRowViewModel.ArchiveName) => FileSortColumn.Archive,
            nameof(FileRowViewModel.FolderPath) => FileSortColumn.Folder,
            nameof(FileRowViewModel.FileName) => FileSortColumn.FileName,
            nameof(FileRowViewModel.Protection) => FileSortColumn.Protection,
            nameof(FileRowViewModel.SizeBytes) => FileSortColumn.Size,
            nameof(FileRowViewModel.VerificationSortKey) => FileSortColumn.Integrity,
            nameof(FileRowViewModel.Action) => FileSortColumn.Action,
            nameof(FileRowViewModel.Checksum) => FileSortColumn.Checksum,
            nameof(FileRowViewModel.Media) => FileSortColumn.Media,
            nameof(FileRowViewModel.Duplicate) => FileSortColumn.Duplicate,
            nameof(FileRowViewModel.Blake3Digest) => FileSortColumn.Blake3,
            nameof(FileRowViewModel.Sha256Digest) => FileSortColumn.Sha256,
            nameof(FileRowViewModel.Sha512Digest) => FileSortColumn.Sha512,
            nameof(FileRowViewModel.Sha1Digest) => FileSortColumn.Sha1,
            nameof(FileRowViewModel.Md5Digest) => FileSortColumn.Md5,
            _ => FileSortColumn.Path
        };
        // Clicking the active ascending column turns it descending, clicking again turns it
        // ascending, and a different column always starts ascending.
        bool descending = _fileSortColumn == column && !_fileSortDescending;
        _fileSortColumn = column;
        _fileSortDescending = descending;
        // Sorting changes row order across pages, so the view returns to the first page.
        ResetFileQueryAndRefresh(resetCompletePagePresentation: true);
        return descending;
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousFilePage))]
    private Task PreviousFilePageAsync() => NavigateFilePageAsync(_fileResultPageIndex - 1);

    [RelayCommand(CanExecute = nameof(CanGoToNextFilePage))]
    private Task NextFilePageAsync() => NavigateFilePageAsync(_fileResultPageIndex + 1);

    [RelayCommand(CanExecute = nameof(CanGoToPreviousFilePage))]
    private Task FirstFilePageAsync() => NavigateFilePageAsync(0);

    [RelayCommand(CanExecute = nameof(CanGoToNextFilePage))]
    private Task LastFilePageAsync()
    {
        // Last zero-based page by ceiling logic, e.g. 250 results at 100 per page gives 249 / 100
        // = 2; an empty result gives page 0; the value is clamped to int.
        long last = _fileResultTotalCount <= 0 ? 0 : (_fileResultTotalCount - 1) / FileTablePageSize;
        return NavigateFilePageAsync((int)Math.Min(last, int.MaxValue));
    }

    [RelayCommand(CanExecute = nameof(CanJumpToFileRecord))]
    private Task JumpToFileRecordAsync()
    {
        // Re-checked because the text can change between CanExecute and execution.
        if (!TryGetFileJumpTarget(out long target))
        {
            return Task.CompletedTask;
        }
        // Record numbers are 1-based, so record 100 at page size 100 is on page 0 and record 101
        // is on page 1.
        long targetPage = (target - 1) / FileTablePageSize;
        return NavigateFilePageAsync((int)Math.Min(targetPage, int.MaxValue));
    }

    private bool TryGetFileJumpTarget(out long recordNumber)
        => TablePresentation.TryGetRecord(FileJumpTargetText, _fileResultTotalCount, out recordNumber);

    private async Task NavigateFilePageAsync(int pageIndex)
    {
        // Negative indexes and clicks while a page is loading are ignored.
        if (pageIndex < 0 || IsLoadingFilePage)
        {
            return;
        }
        _fileResultPageIndex = pageIndex;
        IsLoadingFilePage = true;
        OnPropertyChanged(nameof(LoadingFilePageText));
        // Yielding lets the loading text render before the refresh begins.
        await YieldToUiRenderAsync();
        // The known total is passed for reuse only while _activeOperations is empty.
        await RefreshFilesAsync(preserveSelectedFileIds: Array.Empty<Guid>(), reuseKnownTotalCount: _activeOperations.Count == 0);
    }

    /// <summary>
    /// Debounce: the caller's generation is compared after 250 ms, and because every refresh
    /// increments _searchGeneration, any refresh started during the wait cancels this one.
    /// </summary>
    private async Task RefreshAfterSearchDelayAsync(int generation)
    {
        await Task.Delay(250);
        if (generation == _searchGeneration)
        {
            // Keeps the current file selected if it is still on the refreshed page.
            await RefreshFilesAsync(preserveSelectedFileId: SelectedFile?.Id);
        }
    }

    private Task RefreshFilesAsync(
        Guid? preserveSelectedFileId = null,
        IReadOnlyCollection<Guid>? preserveSelectedFileIds = null,
        bool updateStatusMessage = true,
        bool reuseKnownTotalCount = false,
        bool resetCompletePagePresentation = false)
    {
        Task refresh;
        // Holding the lock while the core call starts, records the latest task and registers it
        // keeps the registration ordered against the removal in the continuation.
        lock (_presentationTaskSync)
        {
            refresh = RefreshFilesCoreAsync(
                preserveSelectedFileId,
                preserveSelectedFileIds,
                updateStatusMessage,
                reuseKnownTotalCount,
                resetCompletePagePresentation);
            _latestFileRefreshTask = refresh;
            // Only pending tasks are tracked; a task that already finished synchronously needs no
            // entry.
            if (!refresh.IsCompleted)
            {
                _fileRefreshTasks.Add(refresh);
            }
        }
        // Removal runs on the default scheduler whether the refresh succeeded, failed or was
        // cancelled, so the tracked set does not keep finished tasks.
        _ = refresh.ContinueWith(
            completed =>
            {
                lock (_presentationTaskSync)
                {
                    _fileRefreshTasks.Remove(completed);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return refresh;
    }

    private async Task RefreshFilesCoreAsync(
        Guid? preserveSelectedFileId,
        IReadOnlyCollection<Guid>? preserveSelectedFileIds,
        bool updateStatusMessage,
        bool reuseKnownTotalCount,
        bool resetCompletePagePresentation)
    {
        FileRefreshRequestCount++;
        // The generation and archive captured here identify this request; later checks compare
        // them with current state.
        int generation = ++_searchGeneration;
        var archive = SelectedArchive;
        // The accepted-deletions entry is not a real archive, so the query gets no archive ID and
        // filters by accepted-missing presence instead.
        var archiveId = archive?.IsAcceptedDeletions == true ? null : archive?.Id;
        bool acceptedDeletions = archive?.IsAcceptedDeletions == true;
        var cancellation = new CancellationTokenSource();
        // IsSearchRequestCurrent checks the captured generation, cancellation source, archive and
        // mode.
        bool IsCurrentFileRequest() => IsSearchRequestCurrent(generation, cancellation, archive, acceptedDeletions);
        // Publishes this request's source and cancels the previous one so an older load stops
        // early.
        Interlocked.Exchange(ref _fileSearchCancellation, cancellation)?.Cancel();
        FilePageLoadError = null;
        // A silent refresh (updateStatusMessage false) leaves the loading flag and status text
        // untouched.
        if (updateStatusMessage)
        {
            IsLoadingFilePage = true;
            OnPropertyChanged(nameof(LoadingFilePageText));
        }
        // Set only after the gate is acquired, so a cancellation while waiting does not release a
        // gate this request never held.
        bool enteredLoad = false;
        try
        {
            if (updateStatusMessage)
            {
                await YieldToUiRenderAsync();
            }
            await EnterFileResultsLoadAsync(cancellation.Token);
            enteredLoad = true;
            // A newer request may have started while this one waited at the gate.
            if (!IsCurrentFileRequest())
            {
                return;
            }

            // Remembered so that, if the selected row vanishes, selection lands at the same
            // position.
            int previousSelectedIndex = SelectedFile is null ? -1 : Files.IndexOf(SelectedFile);
            // An explicit ID list wins over the current multi-selection; an empty array means
            // nothing carries over, and Distinct drops repeated IDs.
            var selectedIds = (preserveSelectedFileIds ?? _selectedFiles.Select(file => file.Id).ToArray()).Distinct().ToArray();
            // The all-matching selection state is captured before rows change and written back
            // after SetSelectedFiles.
            var preservedAllMatchingQuery = _allMatchingSelectionQuery;
            long preservedAllMatchingCount = _allMatchingSelectionCount;
            var preservedAllMatchingSummary = _allMatchingSelectionSummary;
            var query = CreateCurrentFileSearchQuery(
                archiveId,
                acceptedDeletions,
                FileTablePageSize,
                (long)_fileResultPageIndex * FileTablePageSize);
            // The load runs on the thread pool; ConfigureAwait(true) resumes on the UI context,
            // which is needed to touch Files.
            var (page, records, digestDisplayValues, digestPolicies, selectionSummary) = await Task.Run(
                () => LoadFileSearchDataAsync(query, preservedAllMatchingQuery, reuseKnownTotalCount, cancellation),
                cancellation.Token).ConfigureAwait(true);
            if (!IsCurrentFileRequest())
            {
                return;
            }

            var rows = ProjectFileRows(records, digestDisplayValues, digestPolicies);
            _fileResultTotalCount = page.TotalCount;
            // Ceiling division with a floor of one page, e.g. 250 results at 100 per page gives 3
            // pages, and 0 results gives 1.
            long totalPages = Math.Max(1, (_fileResultTotalCount + FileTablePageSize - 1) / FileTablePageSize);
            // If the result shrank beneath the current page, e.g. index 3 with 250 results, the
            // index is clamped to 2 and a new refresh replaces this one, which applies nothing.
            if (_fileResultPageIndex >= totalPages)
            {
                _fileResultPageIndex = checked((int)(totalPages - 1));
                _ = RefreshFilesAsync(preserveSelectedFileIds: Array.Empty<Guid>(), updateStatusMessage: updateStatusMessage);
                return;
            }

            int fileRefreshVersion = ++FilePresentationRefreshStartingVersion;
            OnPropertyChanged(nameof(FilePresentationRefreshStartingVersion));
            IsApplyingFilePage = true;
            try
            {
            // Merges the new rows into the existing collection keyed by file ID.
            KeyedFileRowCollection.Apply(Files, rows);
            // A reset notification is sent only when the whole result fits on one page.
            if (resetCompletePagePresentation && page.TotalCount <= FileTablePageSize)
            {
                MutableFiles.NotifyPresentationReset();
            }
            var availableRows = Files.ToDictionary(item => item.Id);
            var preservedFile = preserveSelectedFileId is { } preservedId && availableRows.TryGetValue(preservedId, out var preserved) ? preserved : null;
            var selectedFile = selectedIds.Select(id => availableRows.GetValueOrDefault(id)).Where(item => item is not null).Cast<FileRowViewModel>().ToArray();
            // Fallback order: the explicitly preserved file, then the first surviving selected ID,
            // then the row at the old index clamped to the new count, then the first row.
            SelectedFile = preservedFile ?? selectedFile.FirstOrDefault() ?? (previousSelectedIndex >= 0 && Files.Count > 0 ? Files[Math.Min(previousSelectedIndex, Files.Count - 1)] : Files.FirstOrDefault());
            // When none of the earlier IDs survive, the single selected file becomes the whole
            // selection.
            SetSelectedFiles(selectedFile.Length > 0 ? selectedFile : SelectedFile is null ? [] : [SelectedFile]);
            if (preservedAllMatchingQuery is not null)
            {
                _allMatchingSelectionQuery = preservedAllMatchingQuery;
                // A fresh summary from this load is preferred over the one captured before it.
                _allMatchingSelectionSummary = selectionSummary ?? preservedAllMatchingSummary;
                _allMatchingSelectionCount = selectionSummary?.TotalCount ?? preservedAllMatchingCount;
                RefreshSelectionContext();
                NotifyLogicalSelectionChanged();
            }
            // Bumping this generation gives earlier selection-detail loads an older number than
            // the one started here.
            int selectionDetailsGeneration = ++_selectedInspectorDetailsGeneration;
            SelectedFileLastMediaTest = SelectedFile is null
                ? Text.Main_FileTable.RefreshFilesCoreAsync_Never_Text
                : Text.Main_FileTable.RefreshFilesCoreAsync_Loading_Text;
            StartSelectedFileMediaRefresh(SelectedFile, selectionDetailsGeneration);
            // Set to the same version raised at the start of this apply, signalling that selection
            // restore has finished.
            FileSelectionRestoreVersion = fileRefreshVersion;
            OnPropertyChanged(nameof(FileSelectionRestoreVersion));
            if (updateStatusMessage)
            {
                UpdateFileResultStatusMessage();
            }
            NotifyFilePageNavigationChanged();
            NotifyLogicalSelectionChanged();
            }
            finally
            {
                IsApplyingFilePage = false;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failure is shown only while this request is still current; superseded requests
            // fail silently.
            if (IsCurrentFileRequest())
            {
                ClearFilePresentation();
                FilePageLoadError = string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Main_FileTable.RefreshFilesCoreAsync_FilesForCouldNot_FilePageLoadError, archive?.Name ?? Text.Main_FileTable.RefreshFilesCoreAsync_AllArchives_Text, ex.Message);
                StatusMessage = FilePageLoadError;
            }
        }
        finally
        {
            // Releases the gate only if this request acquired it.
            if (enteredLoad) ExitFileResultsLoad();
            // Only the newest request clears the loading flag, so a superseded one cannot hide the
            // indicator of the load that replaced it.
            if (generation == _searchGeneration)
            {
                IsLoadingFilePage = false;
            }
            // Clears the shared field only if it still holds this source, leaving a newer
            // request's source intact, and then disposes this one.
            _ = Interlocked.CompareExchange(ref _fileSearchCancellation, null, cancellation);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Clears selection, the all-matching state, rows and the total, then refreshes the pager so it
    /// shows an empty table.
    /// </summary>
    private void ClearFilePresentation()
    {
        SelectedFile = null;
        SetSelectedFiles([]);
        ClearAllMatchingSelection();
        Files.Clear();
        _fileResultTotalCount = 0;
        NotifyFilePageNavigationChanged();
    }

    [RelayCommand]
    private Task RetryFilePageAsync() => RefreshFilesAsync();

    /// <summary>
    /// For example, offset 200 and limit 100 with a full first read give 300; a read at offset 300
    /// returning 40 rows makes 340 and ends the loop. A first read shorter than the limit skips the
    /// loop.
    /// </summary>
    private async Task<FileSearchPage> LoadFallbackPageAsync(FileSearchQuery query, CancellationToken cancellationToken)
    {
        var records = await _catalogStore.SearchFilesAsync(query, cancellationToken).ConfigureAwait(false);
        // This path has no count query, so after a full page the later rows are read page by page
        // until one comes back short; the total is the rows before this page, on it and after it.
        long total = Math.Max(query.Offset, 0L) + records.Count;
        for (var next = records; next.Count > 0 && next.Count >= query.Limit; total += next.Count)
        {
            next = await _catalogStore.SearchFilesAsync(query with { Offset = total }, cancellationToken).ConfigureAwait(false);
        }
        return new FileSearchPage(records, total);
    }

    /// <summary>
    /// Counters change only after the gate is acquired; a cancelled wait throws before touching
    /// them.
    /// </summary>
    private async Task EnterFileResultsLoadAsync(CancellationToken cancellationToken)
    {
        await _fileResultsLoadGate.WaitAsync(cancellationToken);
        // The activity version changes on every enter and exit, so a reader can tell that activity
        // happened even if the loading count looks unchanged.
        _ = Interlocked.Increment(ref _fileResultsLoadingCount);
        _ = Interlocked.Increment(ref _fileResultsActivityVersion);
    }

    private void ExitFileResultsLoad()
    {
        _ = Interlocked.Decrement(ref _fileResultsLoadingCount);
        _ = Interlocked.Increment(ref _fileResultsActivityVersion);
        _fileResultsLoadGate.Release();
    }

    private bool IsFileResultsLoading => Volatile.Read(ref _fileResultsLoadingCount) > 0;
    private long FileResultsActivityVersion => Interlocked.Read(ref _fileResultsActivityVersion);

    /// <summary>
    /// In accepted-deletions mode, the presence filter becomes AcceptedMissing and the
    /// acceptedDeletions argument is set, while the later !acceptedDeletions argument is cleared;
    /// in normal mode these three are reversed.
    /// </summary>
    private FileSearchQuery CreateCurrentFileSearchQuery(Guid? archiveId, bool acceptedDeletions, int Limit, long Offset)
    {
        return new FileSearchQuery(
            SearchText,
            archiveId,
            null,
            null,
            null,
            Limit,
            Offset,
            acceptedDeletions ? PresenceState.AcceptedMissing : null,
            null,
            acceptedDeletions,
            null,
            null,
            false,
            _fileSortColumn,
            _fileSortDescending,
            null,
            !acceptedDeletions,
            null,
            false,
            ColumnFilters,
            _archiveSettingsResolver.CreateDigestPolicySearchContext(),
            false,
            default(FileAcceptanceFilter));
    }

    private void NotifyFilePageNavigationChanged()
    {
        // 1-based record range on screen, e.g. index 2, size 100, 50 rows and 250 results give 201
        // to 250; an empty result gives 0.
        long firstVisible = _fileResultTotalCount == 0
            ? 0
            : (long)_fileResultPageIndex * FileTablePageSize + 1;
        long lastVisible = Math.Min(
            firstVisible + Math.Max(Files.Count - 1L, 0),
            _fileResultTotalCount);
        // The jump box keeps its text only if it parses (thousands separators allowed) within the
        // visible range; otherwise it shows the first visible record, or empty when there are no
        // results.
        if (!long.TryParse(
                FileJumpTargetText?.Trim(),
                System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture,
                out long enteredRecord) ||
            enteredRecord < firstVisible || enteredRecord > lastVisible)
        {
            FileJumpTargetText = firstVisible == 0
                ? string.Empty
                : firstVisible.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
        OnPropertyChanged(nameof(FileTablePageSize));
        OnPropertyChanged(nameof(CanGoToPreviousFilePage));
        OnPropertyChanged(nameof(CanGoToNextFilePage));
        OnPropertyChanged(nameof(CanJumpToFileRecord));
        OnPropertyChanged(nameof(FilePageStatusText));
        OnPropertyChanged(nameof(FileJumpMaximumText));
        OnPropertyChanged(nameof(LoadingFilePageText));
        // Command states are re-queried after the property changes so buttons follow the new page
        // and loading state.
        PreviousFilePageCommand.NotifyCanExecuteChanged();
        NextFilePageCommand.NotifyCanExecuteChanged();
        FirstFilePageCommand.NotifyCanExecuteChanged();
        LastFilePageCommand.NotifyCanExecuteChanged();
        JumpToFileRecordCommand.NotifyCanExecuteChanged();
    }

    private FileRowViewModel[] ProjectFileRows(
        IReadOnlyList<FileIntegrityRecord> records,
        IReadOnlyList<ArchiveWitness.Core.Services.FileDigestDisplayValue> digestDisplayValues,
        IReadOnlyDictionary<Guid, DigestAlgorithmPolicy> digestPolicies)
    {
        // Archives with no ID or an empty ID are left out of the lookup.
        var archivesById = Archives.Where(archive => archive.Id is { } id && id != Guid.Empty).ToDictionary(archive => archive.Id!.Value);
        var digestsByFile = digestDisplayValues.ToLookup(value => value.FileId);
        var rows = new List<FileRowViewModel>(records.Count);
        foreach (var record in records)
        {
            // Records whose archive is not in Archives are dropped, so a page can show fewer rows
            // than the records loaded.
            if (!archivesById.TryGetValue(record.ArchiveId, out var archive))
            {
                continue;
            }
            var row = new FileRowViewModel(record, archive.Name, archive.RootPath);
            // The lookup yields an empty sequence for files with no digest values.
            row.SetDigestDisplayValues(digestsByFile[record.Id]);
            // Archives without a policy entry keep the row's default digest algorithm set.
            if (digestPolicies.TryGetValue(record.ArchiveId, out var policy))
            {
                row.SetConfiguredDigestAlgorithms(policy.AllAlgorithms);
            }
            rows.Add(row);
        }
        return rows.ToArray();
    }

    private void UpdateFileResultStatusMessage()
    {
        StatusMessage = FilePageStatusText;
    }

    /// <summary>
    /// Test hook that calls the page step directly, bypassing the command's CanExecute check.
    /// </summary>
    internal Task NextFilePageForTestsAsync() => NextFilePageAsync();
}
