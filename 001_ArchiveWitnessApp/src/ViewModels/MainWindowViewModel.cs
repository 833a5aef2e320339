using System.ComponentModel;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel(
    ICatalogStore catalogStore,
    IArchiveScanService archiveScanService,
    IFileHasher fileHasher,
    IMediaValidator mediaValidator,
    IUserInteractionService interaction,
    IClock? clock = null,
    IPersistentJobStore? jobStore = null,
    IArchiveManagementService? archiveManagement = null,
    IApplicationSettingsStore? settingsStore = null,
    IControlledArchiveWriteService? controlledWrites = null,
    ArchiveSettingsResolver? archiveSettingsResolver = null,
    IApplicationRestartService? applicationRestart = null,
    IPeerComparisonStore? peerComparisonStore = null,
    IDuplicateDecisionService? duplicateDecisions = null,
    IUpdateFeedService? updateFeed = null,
    IUpdateArtifactDownloader? updateDownloader = null,
    ICatalogWorkspaceService? workspaces = null,
    WorkspaceKeyringStartup? workspaceMasterKey = null) : ViewModelBase, ArchiveWitness.App.Services.IUsageTipsHost
{
    /// <summary>
    /// Operation kinds are stored as strings with persisted jobs, so changing a value leaves
    /// earlier records under the old kind.
    /// </summary>
    private const string RemovalOperationKind = "archive.reviewed-removal";
    private const string SyncCopyOperationKind = "archive.sync-add";
    private const string PeerDesiredVersionOperationKind = "peer.desired-version-authority";
    private const string ManifestReconcileOperationKind = "checksum.manifest-reconcile";
    private ArchiveWitness.Core.Licensing.LicenseManager _licenseManager;
    private ArchiveWitness.Core.Licensing.LicenseOptions _licenseOptions;
    private string _licensingStartupWarning;
    private bool _offerLicensingAtStartup;
    private int _perpetualStatusCheckRunning;
    private const string CloneOperationKind = "archive.clone";
    private const string SelectionDecisionOperationKind = "catalog.selection-decision";
    /// <summary>
    /// Copy-current candidates are fetched 100 at a time, and the offset advances by this amount
    /// per page.
    /// </summary>
    private const int RestoreCandidatePageSize = 100;
    private CancellationTokenSource? _restoreCandidateCancellation;
    private FileIntegrityRecord? _restoreInspectorTarget;
    private int _restoreCandidateOffset;
    private bool _restoreSearchAllArchives;
    /// <summary>Whether the Find and copy current archive-file candidates command is running.</summary>
    [ObservableProperty]
    private bool _isFindingRestoreCandidates;
    /// <summary>The archive file selected for copy-current planning.</summary>
    [ObservableProperty]
    private ArchiveRestoreCandidateChoice? _selectedRestoreCandidate;
    /// <summary>
    /// Holds the query and its count and summary for an all-matching selection, so the selection
    /// can cover matching rows beyond the loaded page.
    /// </summary>
    private FileSearchQuery _allMatchingSelectionQuery;
    private long _allMatchingSelectionCount;
    private FileSelectionSummary _allMatchingSelectionSummary;
    /// <summary>
    /// Marks which inspector-details request is current, so details for a file no longer selected
    /// can be told apart.
    /// </summary>
    private int _selectedInspectorDetailsGeneration;
    /// <summary>Maximum catalog rows materialized for one archive-file search result page.</summary>
    internal const int FileResultPageSize = 5000;
    /// <summary>
    /// Searches stamp this counter, so a result that arrives after a newer search has started can
    /// be told apart and dropped.
    /// </summary>
    private int _searchGeneration;
    private int _fileResultPageIndex;
    private long _fileResultTotalCount;
    private FileSortColumn _fileSortColumn = FileSortColumn.ArchivePath;
    private bool _fileSortDescending;
    private string? _fileLoadingMessageOverride;
    private CancellationTokenSource? _fileSearchCancellation;
    /// <summary>
    /// Versions result activity, so a loading state from an older request can be told apart from
    /// the current one.
    /// </summary>
    private long _fileResultsActivityVersion;
    /// <summary>
    /// Counts overlapping loads of rows, totals and filter options, so the loading flag can stay on
    /// until the last one ends.
    /// </summary>
    private int _fileResultsLoadingCount;
    /// <summary>Whether file-result rows, total count, or hierarchical filter options are loading.</summary>
    [ObservableProperty]
    private bool isLoadingFilePage;
    /// <summary>Load error for the requested archive-file result page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilePageLoadError))]
    private string? filePageLoadError;
    /// <summary>
    /// At most two queued operations run at the same time; further ones wait in the queue.
    /// </summary>
    private const int MaxConcurrentOperations = 2;
    private Task? _jobPersistencePump;
    private CancellationTokenSource? _databaseMaintenanceCancellation;
    private Task? _databaseMaintenanceTask;
    private bool _operationQueueRunnerActive;
    private bool _applicationExitRequested;
    private int _operationPreparationCount;
    /// <summary>
    /// Caps how many finished jobs the main jobs pane shows.
    /// </summary>
    private const int MainJobsPaneHistoryLimit = 50;
    private readonly ICatalogStore _catalogStore = catalogStore;
    private readonly IArchiveScanService _archiveScanService = archiveScanService;
    private readonly IFileHasher _fileHasher = fileHasher;
    private readonly IMediaValidator _mediaValidator = mediaValidator;
    private readonly IUserInteractionService _interaction = interaction;
    /// <summary>
    /// Falls back to the system clock when none is injected, so time-based behaviour needs no clock
    /// wiring.
    /// </summary>
    private readonly IClock _clock = clock ?? ArchiveWitness.Core.Time.Clock.System;
    /// <summary>
    /// Without an injected store, jobs are kept in memory and do not survive a restart.
    /// </summary>
    private readonly IPersistentJobStore _jobStore = jobStore ?? new InMemoryPersistentJobStore();
    private readonly IApplicationSettingsStore _settingsStore = settingsStore ?? new ApplicationSettingsStore();
    private readonly ArchiveSettingsResolver _archiveSettingsResolver = archiveSettingsResolver ?? new ArchiveSettingsResolver();
    private readonly IApplicationRestartService? _applicationRestart = applicationRestart;
    private readonly IPeerComparisonStore? _peerComparisonStore = peerComparisonStore;
    private readonly string _jobLogDirectory = Core.ApplicationStoragePaths.UserDataDirectory;
    /// <summary>
    /// Catalog presentation refreshes are spaced at least 150 ms apart.
    /// </summary>
    private readonly TimeSpan _catalogPresentationRefreshInterval = TimeSpan.FromMilliseconds(150);
    private bool _initialized;
    private int _archiveAvailabilityCheckRunning;
    private bool _suppressSelectedArchiveRefresh;
    /// <summary>
    /// When no management service is supplied, one is composed over the same catalog store given to
    /// this view model, so both see the same catalog.
    /// </summary>
    private IArchiveManagementService _archiveManagement = archiveManagement
        ?? ArchiveWitness.Core.Composition.CatalogServiceComposition.CreateArchiveManagement(catalogStore);
    /// <summary>
    /// Starts with no archives and changes as archives are loaded.
    /// </summary>
    private ArchiveSessionAccessState _writeAccess = ArchiveSessionAccessState.NoArchives;
    private IControlledArchiveWriteService? _controlledWrites = controlledWrites;
    private IDuplicateDecisionService? _duplicateDecisions = duplicateDecisions;
    /// <summary>
    /// The confirmed archive selection.
    /// </summary>
    [ObservableProperty]
    private ArchiveListItemViewModel? selectedArchive;

    /// <summary>
    /// The file selected in the results list.
    /// </summary>
    [ObservableProperty]
    private FileRowViewModel? selectedFile;
    /// <summary>Whether a user-initiated operation is running.</summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>Whether an operation is being prepared.</summary>
    [ObservableProperty]
    private bool isPreparingOperation;

    [ObservableProperty]
    private bool hideCompletedJobs;

    [ObservableProperty]
    private bool showOnlyActiveArchiveJobs;

    /// <summary>Whether the lower supplementary details region is expanded.</summary>
    [ObservableProperty]
    private bool isAdditionalFileDetailsExpanded;
}
