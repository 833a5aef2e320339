/*
 * Runs the checksum-list comparison. RefreshManifestComparisonAsync reads the checksum file,
 * resolves and shows the check time, and validates the entries. It loads the algorithm policies
 * and warns about unconfigured algorithms when asked. It then opens a session through a store that
 * must implement IManifestComparisonStore, and loads a result page. After each await it stops if
 * the view model was disposed or a newer request began. A session that was opened but never stored
 * is disposed in the finally block. ApplyManifestSelectionAsync passes the selected rows to the
 * execution callback. FindManifestFileAsync lets the user locate the archive file for a listed
 * entry and adds a mapping for it.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel
{
    /// <summary>
    /// With preserveView the current page and visible selection are kept; otherwise the refresh
    /// starts at page 0 with no selection.
    /// </summary>
    private async Task RefreshManifestComparisonAsync(bool preserveView, bool showSelectionWarning = false)
    {
        if (_manifestArchive is null || _disposed || string.IsNullOrWhiteSpace(ManifestPath))
            return;
        ManifestImportProfile profile;
        try
        {
            // Invalid profile settings surface as an ArgumentException, which is reported as a
            // configuration error and ends the refresh without comparing.
            profile = CurrentManifestProfile();
        }
        catch (ArgumentException error)
        {
            ReportConfigurationError(error.Message);
            return;
        }
        // Page and selection are captured before CancelComparison runs.
        var page = preserveView ? _pageIndex : 0;
        var selection = preserveView ? CaptureVisibleSelection() : null;
        CancelComparison();
        // Every later await compares against this value to drop work that a newer request has
        // superseded.
        var version = _requestVersion;
        _buildCancellation = new CancellationTokenSource();
        var token = _buildCancellation.Token;
        IsBusy = true;
        PageError = "";
        LoadingText = Text.Comparison_ManifestImport.Manifest_RefreshManifestComparisonAsync_PreparingChecksumFileComparison_LoadingText;
        // Clears the previous document and its warnings first, so a failed read does not leave
        // stale values on screen.
        _manifestDocument = null;
        ManifestAlgorithmWarning = "";
        RequiresManifestAlgorithm = false;
        ManifestTimeDescription = "";
        ManifestCheckTime = "";
        await YieldRenderAsync();
        // Holds a newly opened session until it is stored in _session; whatever is still held here
        // is disposed in the finally block.
        IComparisonSession? opened = null;
        try
        {
            await DisposeCurrentComparisonAsync();
            var document = await ChecksumManifestDocument.InspectAsync(profile.ManifestPath, profile.AmbiguousAlgorithm, token);
            if (_disposed || version != _requestVersion)
                return;
            _manifestDocument = document;
            // Expands the configuration panel when the file needs an algorithm choice and none has
            // been set.
            if (document.RequiresAlgorithmChoice && profile.AmbiguousAlgorithm is null)
                IsSyncConfigurationExpanded = true;
            RequiresManifestAlgorithm = document.RequiresAlgorithmChoice;
            var (checkTime, source) = document.ResolveTime(profile);
            ManifestCheckTime = checkTime.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            ManifestTimeDescription = " (" + ManifestTimePolicy.SourceLabel(source) + ")";
            // The resolved time is written into a copy of the profile, so the session opens with
            // it.
            profile = profile with { CheckTimeUtc = checkTime };
            // Runs after the time is shown, so the time stays visible even when entry validation
            // throws and the page fails.
            document.RequireValidEntries();
            var policies = await _resolveManifestPolicies(token);
            if (_disposed || version != _requestVersion)
                return;
            ManifestAlgorithmWarning = ManifestComparisonPolicy.AlgorithmWarning(document.Entries.Select(entry => entry.Algorithm), policies.Item2);
            // Shows the warning only when asked, when one is pending and when it is non-empty. The
            // pending flag is cleared in every case, so each pending warning is considered once.
            var warn = showSelectionWarning && _manifestSourceWarningPending && HasManifestAlgorithmWarning;
            _manifestSourceWarningPending = false;
            if (warn)
            {
                await GetPeerInteraction().ShowMessageAsync(Text.Comparison_ManifestImport.Manifest_RefreshManifestComparisonAsync_UnconfiguredChecksumTypes_Text, ManifestAlgorithmWarning, "");
                if (_disposed || version != _requestVersion)
                    return;
            }
            if (_store is not IManifestComparisonStore manifestStore)
                throw new NotSupportedException(Text.Comparison_ManifestImport.Manifest_RefreshManifestComparisonAsync_ManifestComparisonStorageIs_Text);
            opened = await manifestStore.OpenManifestComparisonAsync(profile, document.Entries, token, policies.Item1);
            if (_disposed || version != _requestVersion)
                return;
            // Moves ownership to _session and nulls the local, so the finally block does not
            // dispose the live session.
            _session = opened;
            opened = null;
            _manifestSnapshotProfile = profile;
            // The default coverage filter is applied once. ExactMatch coverage means no filter; any
            // other coverage becomes a column filter.
            if (_manifestDefaultFilter)
            {
                // ExactMatch coverage removes the comparison filter; any other coverage becomes
                // that column's filter.
                if (profile.Coverage == ManifestCoverage.ExactMatch)
                    _filters.Remove(ComparisonColumn.Comparison);
                else
                    _filters[ComparisonColumn.Comparison] = new ComparisonColumnFilter("", DefaultManifestCoverage: profile.Coverage);
                _manifestDefaultFilter = false;
                OnPropertyChanged(nameof(HasFilters));
            }
            // Cached folders are reused only when the view is preserved and folders are already
            // shown; any folder load in progress is cancelled.
            var cacheFolders = preserveView && Folders.Count > 0;
            if (cacheFolders)
                _folderCancellation?.Cancel();
            await LoadSnapshotPageAsync(page, selection, cacheFolders);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (version == _requestVersion)
                FailPage(error.Message);
        }
        finally
        {
            if (opened is not null)
                await opened.DisposeAsync();
            // Only the current request clears IsBusy and refreshes the dependent flags.
            if (version == _requestVersion)
            {
                IsBusy = false;
                OnPropertyChanged(nameof(CanModifyManifestTime));
                OnPropertyChanged(nameof(HasPageError));
                OnPropertyChanged(nameof(CanCompare));
            }
        }
    }

    private async Task ApplyManifestSelectionAsync(bool checkFiles = false)
    {
        // The flag selects which gate applies: CanCheckFiles for file checks, CanCopyAdditions for
        // imports.
        if (checkFiles ? !CanCheckFiles : !CanCopyAdditions)
            return;
        if (_session is not { } session)
            return;
        if (_executeManifest is null)
            return;
        // With an all-matching query the ids stay null and the whole query is used; otherwise a
        // copy of the selected ids limits the rows.
        var query = _allMatchingQuery ?? CurrentQuery();
        var ids = _allMatchingQuery is null ? _selectedIds.ToArray() : null;
        // This throw happens before the try, so it reaches the caller rather than the message
        // dialog.
        var profile = _manifestSnapshotProfile ?? throw new InvalidOperationException(Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_RefreshTheChecksumFile_Text);
        IsBusy = true;
        LoadingText = checkFiles
            ? Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_PreparingSelectedFileChecks_Text
            : Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_PreparingSelectedImportActions_Text;
        await YieldRenderAsync();
        try
        {
            // The result is not awaited here; it is passed on for the executor to read.
            var rows = session.ReadSelectionAsync(query, ids, CancellationToken.None);
            if (checkFiles)
                rows = WithManifestRedirectCandidates(rows);
            await _executeManifest(
                new ManifestExecutionRequest(_manifestArchive!, profile, rows, SelectionStatus, RefreshAfterCompletedActionAsync),
                GetPeerInteraction(),
                CancellationToken.None);
        }
        catch (Exception error)
        {
            await GetPeerInteraction().ShowMessageAsync(
                checkFiles ? Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_FileChecksUnavailable_Text : Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_ImportUnavailable_Text,
                error.Message);
        }
        finally
        {
            // If a refresh replaced the session in the meantime, that refresh owns IsBusy and it
            // is left unchanged.
            if (ReferenceEquals(session, _session))
                IsBusy = false;
        }
    }

    private async Task FindManifestFileAsync()
    {
        // Needs a selected row with at least one listed entry and an idle workbench.
        if (_manifestArchive is null || SelectedResult?.Row.Manifest is not { Entries.Count: > 0 } manifest || IsBusy)
            return;
        // The file search uses the first entry's path and passes the digests of every entry.
        var sourcePath = manifest.Entries[0].SourceRelativePath;
        var match = await GetPeerInteraction().FindCatalogFileAsync(new FileFinderInteractionRequest(
            _manifestArchive.Name,
            _manifestArchive.RootPath,
            new FileFinderRequest(
                _manifestArchive.Id,
                sourcePath,
                [.. manifest.Entries.Select(entry => new FileDigestValue(entry.Algorithm, entry.Digest))])));
        if (match is null)
            return;
        // Inserted first in the ordered list. For example, a listed "pics/a.jpg" found at
        // "raw/a.jpg" maps left "pics/a.jpg" to right "raw/a.jpg".
        AddMappingRow(new OrderedPathMappingRowViewModel(Guid.CreateVersion7(), sourcePath, match.File.RelativePath), 0);
        MarkPeerConfigurationDirty(300);
    }
}
