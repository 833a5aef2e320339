/*
 * Holds the state of the main window view model: identifiers for operation kinds, licensing state,
 * paging and cancellation state for restore-candidate and archive-file searches, job-queue
 * bookkeeping, and the services it uses. CommunityToolkit.Mvvm turns each [ObservableProperty]
 * field into a generated public property that raises change notifications. For example,
 * selectedArchive becomes SelectedArchive. [NotifyPropertyChangedFor] makes a change to
 * FilePageLoadError also raise a notification for HasFilePageLoadError.
 */
using System.ComponentModel;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, ArchiveWitness.App.Services.IUsageTipsHost
{
    /// <summary>
    /// These constants name operation kinds as dotted category-and-action strings, one per kind of
    /// operation the view model can start.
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
    /// Restore candidates are paged in steps of 100 rows, far smaller than the 5000-row
    /// FileResultPageSize used for archive-file result pages.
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
    private FileSearchQuery _allMatchingSelectionQuery;
    private long _allMatchingSelectionCount;
    private FileSelectionSummary _allMatchingSelectionSummary;
    private int _selectedInspectorDetailsGeneration;
    /// <summary>Maximum catalog rows materialized for one archive-file search result page.</summary>
    internal const int FileResultPageSize = 5000;
    private int _searchGeneration;
    private int _fileResultPageIndex;
    private long _fileResultTotalCount;
    /// <summary>
    /// Sort state starts at Path with _fileSortDescending left at its default of false, so the
    /// first results are ordered by path ascending.
    /// </summary>
    private FileSortColumn _fileSortColumn = FileSortColumn.Path;
    private bool _fileSortDescending;
    private string? _fileLoadingMessageOverride;
    private CancellationTokenSource? _fileSearchCancellation;
    private long _fileResultsActivityVersion;
    private int _fileResultsLoadingCount;
    /// <summary>Whether file-result rows, total count, or hierarchical filter options are loading.</summary>
    [ObservableProperty]
    private bool isLoadingFilePage;
    /// <summary>Load error for the requested archive-file result page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilePageLoadError))]
    private string? filePageLoadError;
    /// <summary>
    /// Limits how many operations may run at the same time to two.
    /// </summary>
    private const int MaxConcurrentOperations = 2;
    private Task? _jobPersistencePump;
    private CancellationTokenSource? _databaseMaintenanceCancellation;
    private Task? _databaseMaintenanceTask;
    private bool _operationQueueRunnerActive;
    private bool _applicationExitRequested;
    private int _operationPreparationCount;
    /// <summary>
    /// Caps the job history kept for the main jobs pane at 50 entries.
    /// </summary>
    private const int MainJobsPaneHistoryLimit = 50;
    /// <summary>
    /// The service fields below are readonly, so they can only be assigned in a constructor or
    /// initializer. The ones typed with ? may be null, which makes those services optional.
    /// </summary>
    private readonly IArchiveScanService _archiveScanService;
    private readonly IFileHasher _fileHasher;
    private readonly IMediaValidator? _mediaValidator;
    private readonly IApplicationSettingsStore? _settingsStore;
    private readonly ArchiveSettingsResolver _archiveSettingsResolver;
    private readonly IApplicationRestartService? _applicationRestart;
    private readonly IPeerComparisonStore? _peerComparisonStore;
    private readonly string? _jobLogDirectory;
    /// <summary>
    /// A fixed 150 millisecond interval for catalog presentation refreshes, set once per instance.
    /// </summary>
    private readonly TimeSpan _catalogPresentationRefreshInterval = TimeSpan.FromMilliseconds(150);
    private bool _initialized;
    private int _archiveAvailabilityCheckRunning;
    private bool _suppressSelectedArchiveRefresh;
    /// <summary>
    /// Unlike the readonly services above, these archive management, write access and decision
    /// services are plain fields, so they can be replaced after construction and may be null.
    /// </summary>
    private IArchiveManagementService? _archiveManagement;
    private ArchiveSessionAccessState? _writeAccess;
    private IControlledArchiveWriteService? _controlledWrites;
    private IDuplicateDecisionService? _duplicateDecisions;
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

    /// <summary>
    /// Generates the observable HideCompletedJobs property, a flag for hiding completed jobs.
    /// </summary>
    [ObservableProperty]
    private bool hideCompletedJobs;

    /// <summary>
    /// Generates the observable ShowOnlyActiveArchiveJobs property.
    /// </summary>
    [ObservableProperty]
    private bool showOnlyActiveArchiveJobs;

    /// <summary>Whether the lower supplementary details region is expanded.</summary>
    [ObservableProperty]
    private bool isAdditionalFileDetailsExpanded;
}
