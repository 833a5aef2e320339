/*
 * Holds the comparison workbench's editable state, and loads a saved peer link together with its
 * ordered path mappings into that state. The constructor builds the archive choices, sorted by
 * name. InitializeAsync either runs the checksum-list initialization or loads the saved links once
 * and selects the first link that involves the preferred archive. Selecting a link goes through
 * LoadLinkAsync. It reads the link off the calling thread and drops the result if a newer load
 * began or the selection changed. It then copies the settings into observable properties and
 * leaves IsBusy to the comparison refresh it starts. The derived Can and Show properties gate
 * commands on busy state, pending configuration edits and the current selection.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    private Guid _manifestDraftId = Guid.CreateVersion7();
    public ObservableCollection<ManifestProfileChoice> ManifestProfiles { get; } = [];
    /// <summary>
    /// Stays true until the first checksum-list refresh applies the default coverage filter, which
    /// then clears it.
    /// </summary>
    private bool _manifestDefaultFilter = true;
    [ObservableProperty] private string manifestTimeDescription = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasManifestAlgorithmWarning))] private string manifestAlgorithmWarning = "";
    [ObservableProperty] private string manifestPath = "";
    [ObservableProperty] private string manifestCheckTime = "";
    /// <summary>
    /// The first entry is a prompt rather than an algorithm, followed by SHA-256 and the BLAKE3
    /// label.
    /// </summary>
    public IReadOnlyList<string> ManifestAlgorithmOptions { get; } = [Text.Comparison_ManifestImport.Manifest_ManifestAlgorithmOptions_ChooseChecksumType_Text, "SHA-256", Text.Comparison_ManifestImport.Manifest_ManifestAlgorithmOptions_Blake3_Text];
    /// <summary>
    /// Has an initial and maximum count of one, so only one holder can be inside the gate at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly List<Task> _configurationSaves = [];
    private Guid _draftLinkId = Guid.CreateVersion7();
    /// <summary>
    /// Holds the mappings exactly as LoadLinkAsync last read them from the store.
    /// </summary>
    private IReadOnlyList<PeerSubtreeMapping> _savedMappings = Array.Empty<PeerSubtreeMapping>();
    public ObservableCollection<PeerArchiveChoiceViewModel> Archives { get; } = [];
    public ObservableCollection<PeerLinkChoiceViewModel> Links { get; } = [];
    public ObservableCollection<OrderedPathMappingRowViewModel> Mappings { get; } = [];
    private TableRowCollection<ComparisonRowViewModel> MutableResults { get; } = [];
    [ObservableProperty] private string linkName = "";
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private string summaryText = Text.Comparison_ArchiveSync.summaryText_CreateOrSelectA_summaryText;
    [ObservableProperty] private string statusMessage = Text.Comparison_ArchiveSync.statusMessage_CompareTheArchivesChoose_statusMessage;
    [ObservableProperty] private string configurationStatus = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConfigurationError))] private string configurationError = "";
    /// <summary>
    /// Two pane states are created up front, one per folder pane.
    /// </summary>
    private readonly FolderPaneState[] _folderViews = [new(), new()];
    public Task FolderSelectionTask { get; private set; } = Task.CompletedTask;
    [ObservableProperty] private bool syncArchiveStatus = true;
    /// <summary>
    /// Starts at the same 5000 that the constructor uses when no page size function is given.
    /// </summary>
    private int _displayedPageSize = 5000;
    private readonly HashSet<long> _selectedIds = [];
    private string _comparisonSummary = "";
    private readonly Dictionary<ComparisonColumn, ComparisonColumnFilter> _filters = [];
    private bool _previewArchiveData = true;
    [ObservableProperty] private string jumpTargetText = "1";
    [ObservableProperty] private string loadingText = Text.Comparison_Workbench.Paging_loadingText_LoadingComparison_loadingText;
    [ObservableProperty] private string pageError = "";
    private Task _completionRefreshes = Task.CompletedTask;
    public Task WriteAccessSelectionTask { get; private set; } = Task.CompletedTask;
    [ObservableProperty] private bool inspectorExpanded = true;
    [ObservableProperty] private bool foldersExpanded = true;

    /// <summary>
    /// Throws ArgumentNullException for a null store, clock or interaction service. The pageSize
    /// argument is a function rather than a value, so it can return a different size on each call.
    /// </summary>
    public ComparisonWorkbenchViewModel(
        IPeerComparisonStore store,
        IClock clock,
        IUserInteractionService interaction,
        IReadOnlyList<ArchiveCatalog> archives,
        Guid? preferredArchiveId,
        bool suppressExactMappingConfirmation = false,
        Func<bool, Task>? saveExactMappingConfirmationPreference = null,
        Func<int>? pageSize = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
        _preferredArchiveId = preferredArchiveId;
        _suppressExactMappingConfirmation = suppressExactMappingConfirmation;
        _saveExactMappingConfirmationPreference = saveExactMappingConfirmationPreference;
        _pageSize = pageSize ?? (() => 5_000);
        // Ordinal, case-insensitive sorting places "alpha" before "Beta" before "gamma".
        foreach (var archive in archives.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            Archives.Add(new PeerArchiveChoiceViewModel(archive));
    }

    public ObservableCollection<ComparisonRowViewModel> Results => MutableResults;
    /// <summary>
    /// Editing is allowed when idle, and while busy only if a configuration refresh is being
    /// counted.
    /// </summary>
    public bool CanEditConfiguration => !IsBusy || _configurationRefreshes > 0;
    /// <summary>
    /// In checksum-list mode a profile must be selected; otherwise a link must be selected.
    /// </summary>
    public bool CanDeleteLink => (IsManifestImport ? SelectedManifestProfile is not null : SelectedLink is not null) && !IsBusy;
    /// <summary>
    /// Unsaved configuration edits block comparing, so edits must be saved before a run.
    /// </summary>
    public bool CanCompare => (IsManifestImport ? !string.IsNullOrWhiteSpace(ManifestPath) : SelectedLink is not null) && !HasPendingConfigurationChanges && !IsBusy;
    /// <summary>
    /// The last remaining mapping row cannot be removed.
    /// </summary>
    public bool CanRemoveMapping => SelectedMapping is not null && Mappings.Count > 1;
    public bool CanMoveMappingUp => OrderedPathMappingEditorPolicy.CanMoveUp(Mappings, SelectedMapping);
    public bool CanMoveMappingDown => OrderedPathMappingEditorPolicy.CanMoveDown(Mappings, SelectedMapping);
    public bool CanFindMissingCounterpart => ShowFindMissingCounterpart && !IsBusy && !HasPendingConfigurationChanges;
    /// <summary>
    /// One selected row can look for its counterpart: in checksum-list mode a listed entry with
    /// checksums, otherwise a row missing on exactly one side of the selected link.
    /// </summary>
    public bool ShowFindMissingCounterpart => !HasMultipleSelection && (IsManifestImport
        ? _manifestArchive is not null && SelectedResult?.Row.Manifest is { Entries.Count: > 0 }
        : SelectedLink is not null && GetMissingCounterpartSide(SelectedResult) is not null);
    public bool HasSelectedResult => SelectedResult is not null;
    /// <summary>
    /// In checksum-list mode the left side is labelled as the checksum file and the right side as
    /// the archive file.
    /// </summary>
    public ComparisonFileDetails? LeftFileDetails => SelectedResult is { } result
        ? DescribeFile(result, result.Row.Left, IsManifestImport ? Text.Comparison_ManifestImport.LeftFileDetails_ChecksumFile_Text : Text.Comparison_ArchiveSync.LeftFileDetails_LeftFile_Text)
        : null;
    public ComparisonFileDetails? RightFileDetails => SelectedResult is { } result
        ? DescribeFile(result, result.Row.Right, IsManifestImport ? Text.Comparison_ManifestImport.RightFileDetails_ArchiveFile_Text : Text.Comparison_ArchiveSync.RightFileDetails_RightFile_Text)
        : null;
    public string SelectedMatchDetails => SelectedResult is { } result ? DescribeMatch(result) : "";
    public string SelectedMappingRule => SelectedResult is { } result ? DescribeMapping(result.Row) : "";
    /// <summary>
    /// Stores a window-specific interaction service in _peerWindowInteraction.
    /// </summary>
    public void SetWindowInteraction(IUserInteractionService interaction) => _peerWindowInteraction = interaction;

    /// <summary>
    /// Checksum-list mode returns before the _initialized guard, so every call reaches
    /// InitializeManifestAsync.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsManifestImport)
        {
            await InitializeManifestAsync();
            return;
        }
        if (_initialized)
            return;
        // Setting the flag before the first await means a second call made during the store read
        // returns at once instead of adding the links twice.
        _initialized = true;
        var links = await Task.Run(() => _store.GetLinksAsync(CancellationToken.None));
        _loadingSelection = true;
        foreach (var link in links)
            Links.Add(LinkChoice(link));
        // A link matches when either side is the preferred archive; when no link matches, a new
        // draft link is started instead.
        var selected = Links.FirstOrDefault(l => l.Link.LeftArchiveId == _preferredArchiveId || l.Link.RightArchiveId == _preferredArchiveId);
        if (selected is null)
        {
            BeginNewLink();
            return;
        }
        // The flag is held only around the SelectedLink assignment, and the link is then loaded
        // explicitly.
        _loadingSelection = true;
        SelectedLink = selected;
        _loadingSelection = false;
        await LoadLinkAsync(selected);
    }

    private PeerLinkChoiceViewModel LinkChoice(PeerArchiveLink link)
        => new(
            link,
            Archives.FirstOrDefault(a => a.Id == link.LeftArchiveId)?.Name ?? Text.Comparison_ArchiveSync.LinkChoice_MissingArchive_Text,
            Archives.FirstOrDefault(a => a.Id == link.RightArchiveId)?.Name ?? Text.Comparison_ArchiveSync.LinkChoice_MissingArchive_Text);

    private async Task LoadLinkAsync(PeerLinkChoiceViewModel? selection)
    {
        // Each later check compares against this generation, so only the most recent load may
        // change the view or IsBusy.
        var version = ++_linkGeneration;
        _saveDelay?.Cancel();
        CancelComparison();
        Results.Clear();
        SelectedResult = null;
        ConfigurationError = "";
        // A null selection only clears the previous results.
        if (selection is null)
            return;
        IsBusy = true;
        // Set to true once the comparison refresh starts; from then on the finally block leaves
        // IsBusy for that refresh to clear.
        var handedOffToComparison = false;
        try
        {
            var saved = await Task.Run(async () =>
            {
                var link = await _store.GetLinkAsync(selection.Id, CancellationToken.None) ?? throw new InvalidOperationException(Text.Comparison_ArchiveSync.LoadLinkAsync_ThePeerLinkNo_Text);
                return (link, Mappings: await _store.GetMappingsAsync(selection.Id, CancellationToken.None));
            });
            // Discards the loaded data if the view model was disposed, a newer load started, or
            // the user picked another link while the store was being read.
            if (_disposed || version != _linkGeneration || SelectedLink?.Id != selection.Id)
                return;
            _loadingSelection = true;
            var choice = LinkChoice(saved.link);
            // Replaces the list entry in place so the list shows archive names resolved from the
            // freshly read link.
            var index = Links.ToList().FindIndex(l => l.Id == saved.link.Id);
            if (index >= 0)
                Links[index] = choice;
            SelectedLink = choice;
            LeftArchive = Archives.FirstOrDefault(a => a.Id == saved.link.LeftArchiveId);
            RightArchive = Archives.FirstOrDefault(a => a.Id == saved.link.RightArchiveId);
            LinkName = saved.link.Name;
            // Casts the enum directly to the index, so the enum's numeric order must match the
            // order of the sync mode options.
            SyncModeIndex = (int)saved.link.SyncMode;
            SyncArchiveStatus = saved.link.SyncArchiveStatus;
            // DeletePermanently is true only for the Permanent removal mode.
            DeletePermanently = saved.link.RemovalMode == ArchiveDeleteMode.Permanent;
            ClearMappings();
            foreach (var mapping in saved.Mappings)
                AddMappingRow(new OrderedPathMappingRowViewModel(mapping.Id, mapping.LeftPrefix, mapping.RightPrefix));
            _savedMappings = saved.Mappings;
            HasPendingConfigurationChanges = false;
            ConfigurationStatus = "";
            ClearQuery();
            _loadingSelection = false;
            // A link whose sync master is anything other than the default side is marked dirty
            // immediately after loading.
            if (saved.link.SyncMaster != default(PeerComparisonSideKind))
                MarkPeerConfigurationDirty(300);
            handedOffToComparison = true;
            await RefreshComparisonForDisplayAsync(false);
        }
        catch (Exception error)
        {
            // Only the current load reports its error; a stale load's failure is ignored.
            if (version == _linkGeneration)
                StatusMessage = error.Message;
        }
        finally
        {
            // A newer load owns _loadingSelection and IsBusy, so a stale load leaves both alone.
            if (version == _linkGeneration)
            {
                _loadingSelection = false;
                if (!handedOffToComparison)
                    IsBusy = false;
            }
        }
    }

    /// <summary>
    /// These four properties are computed from SelectedResult and have no backing field, so their
    /// changes must be raised by hand.
    /// </summary>
    private void NotifyComparisonDetails()
    {
        OnPropertyChanged(nameof(LeftFileDetails));
        OnPropertyChanged(nameof(RightFileDetails));
        OnPropertyChanged(nameof(SelectedMatchDetails));
        OnPropertyChanged(nameof(SelectedMappingRule));
    }

    /// <summary>
    /// Uses the archive recorded on the catalog file when there is one, otherwise the link's
    /// archive for that side. For example, root "/data/a" with relative path "x/y.txt" gives
    /// "/data/a/x/y.txt" before native formatting. When no archive is found, the relative path is
    /// returned on its own.
    /// </summary>
    public string GetFileFullPath(PeerComparisonSide side)
    {
        var catalogFile = side.File;
        var archive = catalogFile is null
            ? side.Side == PeerComparisonSideKind.Left ? LeftArchive : RightArchive
            : Archives.FirstOrDefault(candidate => candidate.Id == catalogFile.ArchiveId);
        return DisplayFormatting.NativePath(archive is not null
            ? Path.Combine(archive.Catalog.RootPath, side.DisplayRelativePath)
            : side.DisplayRelativePath);
    }
}
