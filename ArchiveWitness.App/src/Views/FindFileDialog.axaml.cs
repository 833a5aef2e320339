/*
 * A modal window for locating a file within an archive's saved records. It offers three routes:
 * checksum lookup, similar-name lookup, or picking a file from the archive folder on disk. The
 * window closes with the chosen candidate as its result, or null on cancel. Both searches go
 * through RunSearchAsync, which owns one cancellation source so that a newer search supersedes a
 * running one, and refills the row collection bound to the grid. SetBusy and UpdateUseButton keep
 * the buttons in step with busy state and grid selection.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using FileFinderText = ArchiveWitness.App.Text.Tools_FileFinder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ArchiveWitness.App.Views;

public sealed partial class FindFileDialog : Window
{
    private readonly FileFinderService _finder;
    private readonly FileFinderInteractionRequest _request;
    /// <summary>
    /// Bound once as the grid's ItemsSource; every search or browse clears and refills it, so the
    /// grid shows only the latest results.
    /// </summary>
    private readonly ObservableCollection<FileFinderCandidateRowViewModel> _rows = new();
    /// <summary>
    /// Null until the first search, replaced on each run, and cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;

    /// <summary>
    /// Builds the dialog over a store that answers every lookup with an empty list or null, with
    /// the current directory as the archive root and a request carrying no checksums.
    /// </summary>
    public FindFileDialog()
        : this(
            new FileFinderService(new EmptyFileFinderStore()),
            new FileFinderInteractionRequest(
                FileFinderText.FindFileDialog_Archive_Text,
                Environment.CurrentDirectory,
                new FileFinderRequest(
                    Guid.CreateVersion7(),
                    "file.bin",
                    Array.Empty<ArchiveWitness.Core.Services.FileDigestValue>())))
    {
    }

    public FindFileDialog(FileFinderService finder, FileFinderInteractionRequest request)
    {
        InitializeComponent();
        _finder = finder ?? throw new ArgumentNullException(nameof(finder));
        _request = request ?? throw new ArgumentNullException(nameof(request));
        // The request is normalized once and written back into _request, so both searches, the
        // browse lookup and SetBusy all see the normalized values; only ArchiveName is read from
        // the caller's request.
        var normalized = request.FinderRequest.Normalize();
        _request = request with { FinderRequest = normalized };
        Title = string.Format(CultureInfo.CurrentCulture, FileFinderText.FindFileDialog_FindFile_Title, request.ArchiveName);
        ContextText.Text = string.Format(CultureInfo.CurrentCulture, FileFinderText.FindFileDialog_SourceSearchArchive_Text, normalized.SourceRelativePath, request.ArchiveName);
        ResultsGrid.ItemsSource = _rows;
        ResultsGrid.SelectionChanged += (_, _) => UpdateUseButton();
        ChecksumButton.Click += async (_, _) => await SearchChecksumAsync();
        SimilarNamesButton.Click += async (_, _) => await SearchSimilarNamesAsync();
        BrowseButton.Click += async (_, _) => await BrowseAsync();
        CancelButton.Click += (_, _) => Close(null);
        UseButton.Click += (_, _) => UseSelected();
        // The opening hint depends on whether the normalized request carries any checksums.
        Opened += (_, _) => StatusText.Text = normalized.Checksums.Count > 0
            ? FileFinderText.FindFileDialog_SearchByChecksumOr_Text
            : FileFinderText.FindFileDialog_SearchByNameOr_Text;
        // Cancelling here makes a search that finishes after close return before it touches the
        // rows or status.
        Closed += (_, _) => _searchCancellation?.Cancel();
        UpdateUseButton();
    }

    private async Task SearchChecksumAsync()
    {
        await RunSearchAsync(
            FileFinderText.SearchChecksumAsync_SearchingRetainedChecksumEvidence_Text,
            token => _finder.FindByChecksumAsync(_request.FinderRequest, token),
            FileFinderText.SearchChecksumAsync_Checksum_Text);
    }

    private async Task SearchSimilarNamesAsync()
    {
        await RunSearchAsync(
            FileFinderText.SearchSimilarNamesAsync_FindingSimilarSavedPaths_Text,
            token => _finder.FindSimilarNamesAsync(_request.FinderRequest, token),
            FileFinderText.SearchSimilarNamesAsync_Name_Text);
    }

    private async Task RunSearchAsync(
        string progressText,
        Func<CancellationToken, Task<IReadOnlyList<FileFinderCandidate>>> search,
        string method)
    {
        // The previous run's token becomes cancelled, so when it resumes it returns early and its
        // finally skips SetBusy, leaving the controls to this newer run.
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        var token = _searchCancellation.Token;
        SetBusy(true, progressText);
        try
        {
            var candidates = await search(token);
            // A result that arrives after cancellation is dropped rather than replacing newer
            // rows.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _rows.Clear();
            foreach (var candidate in candidates)
            {
                _rows.Add(new FileFinderCandidateRowViewModel(candidate));
            }

            // With no candidates, the message is chosen by comparing method to the literal
            // "checksum". Otherwise the count, method and a plural suffix are formatted in: 3
            // candidates pass RunSearchAsync_Es_Text as the suffix, while 1 passes an empty
            // string.
            StatusText.Text = candidates.Count == 0
                ? method == "checksum"
                    ? FileFinderText.RunSearchAsync_NoSavedChecksumWith_Text
                    : FileFinderText.RunSearchAsync_NoSimilarSavedPaths_Text
                : string.Format(
                    CultureInfo.CurrentCulture,
                    FileFinderText.RunSearchAsync_ShowingPossibleMatchChoose_Text,
                    candidates.Count,
                    method,
                    candidates.Count == 1 ? string.Empty : FileFinderText.RunSearchAsync_Es_Text);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation errors become a status message; any other
            // exception propagates out of the click handler.
            StatusText.Text = string.Format(CultureInfo.CurrentCulture, FileFinderText.RunSearchAsync_CandidateSearchFailed_Text, error.Message);
        }
        finally
        {
            // Controls are restored only for a run that is still current; a cancellation of this
            // run's own token is swallowed silently above.
            if (!token.IsCancellationRequested)
            {
                // Passes the status just set, so the result or error message stays visible while
                // the controls are re-enabled.
                SetBusy(false, StatusText.Text ?? string.Empty);
            }
        }
    }

    private async Task BrowseAsync()
    {
        if (!StorageProvider.CanOpen)
        {
            StatusText.Text = FileFinderText.BrowseAsync_ThisPlatformDoesNot_Text;
            return;
        }

        // The root is made absolute so that the relative-path check below compares like with like;
        // the picker is also suggested to open there.
        var root = Path.GetFullPath(_request.ArchiveRootPath);
        var start = await StorageProvider.TryGetFolderFromPathAsync(new Uri(root));
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = string.Format(
                CultureInfo.CurrentCulture,
                FileFinderText.BrowseAsync_ChooseAListedFile_Title,
                _request.ArchiveName),
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.All],
            SuggestedStartLocation = start,
        });
        // A dismissed picker gives no files, and a file with no local path gives null; both end
        // the browse without a message.
        var selected = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selected))
        {
            return;
        }

        var fullPath = Path.GetFullPath(selected);
        var relativePath = Path.GetRelativePath(root, fullPath);
        // Rejects files outside the root. For example, root /data/arch and selection /data/other/x
        // give "../other/x", and a different drive on Windows gives a rooted path. Choosing the
        // root itself gives ".", which passes on to the lookup.
        if (Path.IsPathRooted(relativePath) ||
            relativePath == ".." ||
            relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            StatusText.Text = FileFinderText.BrowseAsync_TheSelectedFileIs_Text;
            var warning = new MessageDialog(
                FileFinderText.BrowseAsync_FileIsOutsideThis_Text,
                string.Format(CultureInfo.CurrentCulture, FileFinderText.BrowseAsync_ChooseAFileInside_Text, root),
                FileFinderText.BrowseAsync_Ok_Text,
                string.Empty);
            await warning.ShowDialog<bool>(this);
            return;
        }

        // Looks the path up in the archive's saved catalog; null means the file exists on disk but
        // has no saved record. It runs with CancellationToken.None, so closing the window does not
        // stop it.
        var candidate = await _finder.ResolveBrowsedPathAsync(_request.FinderRequest.ArchiveId, relativePath, CancellationToken.None);
        if (candidate is null)
        {
            StatusText.Text = FileFinderText.BrowseAsync_ThatFileIsInside_Text;
            await new MessageDialog(
                FileFinderText.BrowseAsync_FileIsNotIn_Text,
                FileFinderText.BrowseAsync_ThatFileIsInside_Text_Variant2,
                FileFinderText.BrowseAsync_Ok_Text,
                string.Empty).ShowDialog<bool>(this);
            return;
        }

        // The browsed file replaces all rows and is preselected, which raises SelectionChanged and
        // enables the Use button.
        _rows.Clear();
        var row = new FileFinderCandidateRowViewModel(candidate);
        _rows.Add(row);
        ResultsGrid.SelectedItem = row;
        StatusText.Text = FileFinderText.BrowseAsync_FileSelectedItsLocation_Text;
    }

    private void SetBusy(bool busy, string text)
    {
        StatusText.Text = text;
        // Checksum search stays disabled whenever the request has no checksums, even when idle.
        ChecksumButton.IsEnabled = !busy && _request.FinderRequest.Checksums.Count > 0;
        SimilarNamesButton.IsEnabled = !busy;
        BrowseButton.IsEnabled = !busy;
        ResultsGrid.IsEnabled = !busy;
        // Must run after the grid's IsEnabled is set, because UpdateUseButton reads it.
        UpdateUseButton();
    }

    private void UpdateUseButton()
    {
        // Use requires an enabled grid and a selected candidate row, so it is off during a search.
        UseButton.IsEnabled = ResultsGrid.IsEnabled && ResultsGrid.SelectedItem is FileFinderCandidateRowViewModel;
    }

    private void UseSelected()
    {
        if (ResultsGrid.SelectedItem is FileFinderCandidateRowViewModel row)
        {
            // The candidate becomes the dialog's result; the Cancel button closes with null.
            Close(row.Candidate);
        }
    }

    /// <summary>
    /// A double-tap acts like the Use button and does nothing without a selected row.
    /// </summary>
    private void ResultsGrid_DoubleTapped(object? sender, TappedEventArgs e) => UseSelected();

    /// <summary>
    /// Answers every query with an empty list or null, so searches in the parameterless dialog find
    /// nothing.
    /// </summary>
    private sealed class EmptyFileFinderStore : IFileFinderStore
    {
        public Task<IReadOnlyList<FileFinderChecksumMatch>> FindChecksumMatchesAsync(Guid archiveId, IReadOnlyList<FileDigestValue> checksums, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<FileFinderChecksumMatch>>(Array.Empty<FileFinderChecksumMatch>());

        public Task<IReadOnlyList<FileFinderCatalogFile>> GetFileFinderCatalogAsync(Guid archiveId, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<FileFinderCatalogFile>>(Array.Empty<FileFinderCatalogFile>());

        public Task<FileFinderCatalogFile?> GetFileFinderCatalogFileAsync(
            Guid archiveId,
            string relativePath,
            CancellationToken cancellationToken) => Task.FromResult<FileFinderCatalogFile?>(null);
    }
}
