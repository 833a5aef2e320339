/*
 * Lets the user review checksum-file entries against one archive, choose an action per row and
 * submit the choices as a ChecksumManifestReviewResult. The request's items are wrapped into rows
 * once, and every later step changes those same row objects in place. Changing the coverage or
 * evidence box calls RebuildRows, which reconfigures every row and refills the grid. Find file and
 * ordered path mappings re-resolve unmatched rows through the request's ResolveTargetAsync. Submit
 * stores the result and closes, so ReviewResult stays null after Cancel or after a close without
 * submitting.
 */
using System.Collections.ObjectModel;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ArchiveWitness.App.Views;

public sealed partial class ChecksumManifestImportDialog : Window
{
    private readonly ChecksumManifestReviewRequest _request;
    private readonly FileFinderService? _fileFinder;
    /// <summary>
    /// Holds the manual pairings and ordered prefix rules for this dialog only; they are not
    /// written into the request.
    /// </summary>
    private readonly SessionFileResolutionState _sessionResolutions = new();
    /// <summary>
    /// Built once in the constructor and never replaced, so actions chosen on a row survive when a
    /// coverage change hides the row and later shows it again.
    /// </summary>
    private readonly ChecksumManifestReviewRow[] _allRows;
    /// <summary>
    /// Bound to the grid, and the only source that Submit and the bulk action read, so it must be
    /// refilled through RebuildRows.
    /// </summary>
    private readonly ObservableCollection<ChecksumManifestReviewRow> _visibleRows = [];
    private readonly ObservableCollection<OrderedPathMappingRowViewModel> _mappingRows = [];
    /// <summary>
    /// The first option in each array is the one selected when the dialog opens, so reordering
    /// these changes the default mode.
    /// </summary>
    private readonly CoverageOption[] _coverageOptions =
    [
        new(ChecksumManifestCoverageMode.AllManifestEntries, "All checksum-file entries"),
        new(ChecksumManifestCoverageMode.OnlyFilesInBoth, "Only files found in both"),
        new(ChecksumManifestCoverageMode.CompleteArchive, "Treat checksum file as complete archive")
    ];
    private readonly EvidenceOption[] _evidenceOptions =
    [
        new(ChecksumManifestEvidenceMode.CompareWithArchive, "Compare with archive evidence"),
        new(ChecksumManifestEvidenceMode.ExternalCurrentRead, "Use as an offline/current read")
    ];

    /// <summary>
    /// Builds an empty review with no file finder, so Find file returns at once and applying
    /// mappings reports that mapping is unavailable.
    /// </summary>
    public ChecksumManifestImportDialog()
        : this(new ChecksumManifestReviewRequest(
            "Archive",
            "manifest.sha256",
            Array.Empty<ChecksumManifestReviewItem>()))
    {
    }

    public ChecksumManifestImportDialog(ChecksumManifestReviewRequest request, FileFinderService? fileFinder = null)
    {
        // Must run before the named controls below are used, since they are created here.
        InitializeComponent();
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _fileFinder = fileFinder;

        _allRows = request
            .Items
            .Select(item => new ChecksumManifestReviewRow(item))
            .ToArray();

        Title = $"Checksum file — {request.ArchiveName}";
        IdentityText.Text = $"Archive: {request.ArchiveName}   •   Checksum file: {request.SourceName}";

        // The SelectedIndex assignments run before the SelectionChanged handlers are attached, so
        // they do not rebuild; the explicit RebuildRows call at the end does the first build.
        CoverageBox.ItemsSource = _coverageOptions;
        CoverageBox.SelectedIndex = 0;
        EvidenceModeBox.ItemsSource = _evidenceOptions;
        EvidenceModeBox.SelectedIndex = 0;

        RowsGrid.ItemsSource = _visibleRows;
        MappingRowsControl.ItemsSource = _mappingRows;

        RowsGrid.SelectionChanged += (_, _) => UpdateBulkTargetLabel();
        CoverageBox.SelectionChanged += (_, _) => RebuildRows();
        EvidenceModeBox.SelectionChanged += (_, _) => RebuildRows();
        ApplyGlobalButton.Click += (_, _) => ApplyGlobalAction();
        AddMappingButton.Click += (_, _) => AddMapping();
        ApplyMappingsButton.Click += async (_, _) => await ApplyMappingsAsync();
        CancelButton.Click += (_, _) => Close();
        SubmitButton.Click += (_, _) => Submit();

        RebuildRows();
    }

    public ChecksumManifestReviewResult? ReviewResult { get; private set; }

    /// <summary>
    /// Falls back to AllManifestEntries when nothing, or an item of another type, is selected.
    /// </summary>
    private ChecksumManifestCoverageMode Coverage =>
        (CoverageBox.SelectedItem as CoverageOption)?.Value ?? ChecksumManifestCoverageMode.AllManifestEntries;

    private ChecksumManifestEvidenceMode EvidenceMode =>
        (EvidenceModeBox.SelectedItem as EvidenceOption)?.Value ?? ChecksumManifestEvidenceMode.CompareWithArchive;

    /// <summary>
    /// Every row is reconfigured for the current modes, including rows the policy hides, so a
    /// hidden row is already up to date when a later mode change shows it.
    /// </summary>
    private void RebuildRows()
    {
        _visibleRows.Clear();
        foreach (var row in _allRows)
        {
            if (!ChecksumManifestReviewPolicy.IsVisible(row.Item, Coverage))
            {
                row.Configure(Coverage, EvidenceMode);
                continue;
            }

            row.Configure(Coverage, EvidenceMode);
            _visibleRows.Add(row);
        }

        // Offers the union of the visible rows' actions, sorted by enum value, with Defaults first
        // and listed once. For example, rows offering {Accept, Compare} and {Compare} give
        // Defaults, then Accept and Compare in enum order; with no visible rows only Defaults is
        // offered.
        var actions = _visibleRows
            .SelectMany(row => row.AvailableActions.Select(option => option.Value))
            .Distinct()
            .OrderBy(value => value)
            .ToArray()
            .Prepend(ChecksumManifestRowAction.Defaults)
            .Distinct()
            .Select(ManifestActionOption.From)
            .ToArray();
        GlobalActionBox.ItemsSource = actions;
        // Cannot fail, because Defaults is always prepended to the list.
        GlobalActionBox.SelectedItem = actions.First(option => option.Value == ChecksumManifestRowAction.Defaults);
        // The evidence mode is checked first, so an offline/current read shows its own text
        // whatever the coverage is.
        ModeExplanationText.Text = EvidenceMode == ChecksumManifestEvidenceMode.ExternalCurrentRead
            ? "Use these values as checksums calculated outside Archive Witness. This records where they came from, but does not make them saved checksums."
            : Coverage == ChecksumManifestCoverageMode.CompleteArchive
                ? "Review every path from the checksum file and the archive. You may add a listed-but-missing file to the expected list or mark an unlisted archive file as unexpected. Approving a checksum for a present file requires a matching current calculation."
                : Coverage == ChecksumManifestCoverageMode.AllManifestEntries
                    ? "Every entry in the checksum file is shown, including paths that were not matched. This does not mean the checksum file lists the whole archive. Find file pairs one entry for this review only."
                    : "Only files found in both places are shown. Compare reads the archive file. Accept is available only after Archive Witness has calculated a matching checksum with the same algorithm.";
        // Clears any message from an earlier submit or mapping pass.
        ValidationText.Text = string.Empty;
        UpdateBulkTargetLabel();
    }

    private void ApplyGlobalAction()
    {
        if (GlobalActionBox.SelectedItem is not ManifestActionOption option)
        {
            return;
        }

        // Selected rows are targeted only when more than one is selected; a single selected row
        // still applies the action to every visible row, matching the label set in
        // UpdateBulkTargetLabel.
        var targets = RowsGrid.SelectedItems.Count > 1
            ? RowsGrid.SelectedItems.Cast<ChecksumManifestReviewRow>().ToArray()
            : _visibleRows.ToArray();
        foreach (var row in targets)
        {
            if (option.Value == ChecksumManifestRowAction.Defaults)
            {
                row.ApplyDefault();
                continue;
            }

            // A row that does not offer the chosen action keeps its current choice instead of
            // failing.
            var selectedAction = row.AvailableActions.FirstOrDefault(candidate => candidate.Value == option.Value);
            if (selectedAction is not null)
            {
                row.SelectedAction = selectedAction;
            }
        }
    }

    private void UpdateBulkTargetLabel()
    {
        BulkTargetText.Text = RowsGrid.SelectedItems.Count > 1
            ? "Set SELECTED rows"
            : "Set VISIBLE rows";
    }

    private void Submit()
    {
        // Only visible rows are submitted, so rows hidden by the coverage mode are never sent,
        // even if they hold a non-deferred action. Rows left at DoNothing are omitted.
        var decisions = _visibleRows
            .Where(row => row.SelectedAction.Value is not ChecksumManifestRowAction.DoNothing)
            .Select(row => new ChecksumManifestReviewDecision(row.Item, row.SelectedAction.Value))
            .ToArray();
        // With nothing chosen the dialog stays open and ReviewResult remains null.
        if (decisions.Length == 0)
        {
            ValidationText.Text = "Choose at least one row action, or cancel the comparison.";
            return;
        }

        // The result records the modes selected at submit time, which are the same ones the rows
        // were last configured with.
        ReviewResult = new ChecksumManifestReviewResult(
            Coverage,
            EvidenceMode,
            decisions);
        Close();
    }

    private async void FindFile_Click(object? sender, RoutedEventArgs eventArgs)
    {
        // Returns without any message when the row has no checksum entry or when the finder,
        // archive id, root path or resolver is missing.
        if (sender is not Button { DataContext: ChecksumManifestReviewRow row }
            || row.Item.Entry is null
            || _fileFinder is null
            || _request.ArchiveId is not { } archiveId
            || string.IsNullOrWhiteSpace(_request.ArchiveRootPath)
            || _request.ResolveTargetAsync is null)
        {
            return;
        }

        // The search uses the entry's path from the checksum file and its digest, so the finder
        // can match by name or by content.
        var session = new FileFinderRequest(
            archiveId,
            row.Item.SourceRelativePath,
            [new FileDigestValue(row.Item.Entry.Algorithm, row.Item.Entry.Digest)]);
        var dialog = new FindFileDialog(_fileFinder, new FileFinderInteractionRequest(
            _request.ArchiveName,
            _request.ArchiveRootPath,
            session));
        var candidate = await dialog.ShowDialog<FileFinderCandidate?>(this);
        // A null candidate means the find dialog was closed without choosing a file.
        if (candidate is null)
        {
            return;
        }

        try
        {
            var resolvedItem = await _request.ResolveTargetAsync(row.Item.Entry, candidate);
            // When the resolver returns an entry, both the entry and the item are relabelled as a
            // manual session pairing.
            if (resolvedItem.Entry is { } resolvedEntry)
            {
                resolvedItem = resolvedItem with
                {
                    Entry = resolvedEntry with { ResolutionMethod = "Manual session file pairing" },
                    ResolutionMethod = "Manual session file pairing"
                };
            }

            _sessionResolutions.SetManualResolution(row.Item.SourceRelativePath, candidate);
            // The row is reconfigured with the current modes, but its visibility is not re-checked
            // until the next RebuildRows.
            row.ApplyResolution(resolvedItem, Coverage, EvidenceMode);
            ValidationText.Text = string.Empty;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            ValidationText.Text = $"The selected target could not be resolved: {exception.Message}";
        }
    }

    private void AddMapping()
    {
        // A new rule starts with empty prefixes and a time-ordered id; the policy decides where it
        // is inserted.
        var row = new OrderedPathMappingRowViewModel(Guid.CreateVersion7(), string.Empty, string.Empty);
        _mappingRows.Insert(OrderedPathMappingEditorPolicy.GetNewRuleInsertionIndex(_mappingRows), row);
    }

    private void RemoveMapping_Click(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: OrderedPathMappingRowViewModel row })
        {
            _mappingRows.Remove(row);
        }
    }

    private void MoveMappingUp_Click(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: OrderedPathMappingRowViewModel row })
        {
            // Order matters because each rule's position becomes its order index in
            // ApplyMappingsAsync.
            OrderedPathMappingEditorPolicy.MoveUp(_mappingRows, row);
        }
    }

    private void MoveMappingDown_Click(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: OrderedPathMappingRowViewModel row })
        {
            OrderedPathMappingEditorPolicy.MoveDown(_mappingRows, row);
        }
    }

    private async Task ApplyMappingsAsync()
    {
        if (_fileFinder is null || _request.ArchiveId is not { } archiveId || _request.ResolveTargetAsync is null)
        {
            ValidationText.Text = "Checksum-file path mapping is unavailable.";
            return;
        }

        try
        {
            // Each rule's order index is its current position in the editor, so moving a row up or
            // down changes which rule applies first.
            var mappings = _mappingRows
                .Select((row, index) => new OrderedPathMapping(
                    row.Id,
                    index,
                    row.SourcePrefix,
                    row.TargetPrefix))
                .ToArray();
            // Replaces all previously applied rules rather than adding to them.
            _sessionResolutions.ReplaceOrderedMappings(mappings);
            var resolvedCount = 0;
            // Walks all rows, hidden ones included, but only those with a checksum entry and no
            // matched file id.
            foreach (var row in _allRows.Where(row => row.Item.Entry is not null && row.Item.FileId is null))
            {
                var mappedPath = _sessionResolutions.ResolveMappedPath(row.Item.SourceRelativePath);
                // Null means no rule matched this path.
                if (mappedPath is null)
                {
                    continue;
                }

                // Passes CancellationToken.None, so a pass cannot be cancelled once started.
                var candidate = await _fileFinder.ResolveBrowsedPathAsync(
                    archiveId,
                    mappedPath,
                    CancellationToken.None);
                if (candidate is null)
                {
                    continue;
                }

                // The resolver is awaited one row at a time. An ArgumentException or
                // InvalidOperationException stops the whole loop, and rows already resolved in
                // this pass keep their new state, but RebuildRows below is then skipped.
                var resolved = await _request.ResolveTargetAsync(row.Item.Entry!, candidate);
                // Keeps the checksum file's own path as the original path while the entry now
                // points at the mapped file.
                var entry = resolved.Entry! with
                {
                    OriginalRelativePath = row.Item.SourceRelativePath,
                    ResolutionMethod = "OrderedPrefixMapping"
                };
                row.ApplyResolution(resolved with
                {
                    Entry = entry,
                    ManifestRelativePath = row.Item.SourceRelativePath,
                    ResolutionMethod = "Ordered path mapping"
                }, Coverage, EvidenceMode);
                resolvedCount++;
            }

            // Runs before the message is set because RebuildRows clears ValidationText, and it
            // lets newly matched rows appear under "Only files found in both".
            RebuildRows();
            // For example, 1 gives "Matched 1 checksum-file entry" and 1234 gives "Matched 1,234 …
            // entries" under a culture that groups with commas.
            ValidationText.Text = resolvedCount == 0
                ? "The temporary rules did not match any unresolved checksum-file entries."
                : $"Matched {resolvedCount:N0} checksum-file entr{(resolvedCount == 1 ? "y" : "ies")} for this review. Nothing was approved.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            ValidationText.Text = exception.Message;
        }
    }

    private sealed record CoverageOption(ChecksumManifestCoverageMode Value, string Label)
    {
        /// <summary>
        /// The combo boxes show this label as the item text.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record EvidenceOption(ChecksumManifestEvidenceMode Value, string Label)
    {
        public override string ToString() => Label;
    }
}
