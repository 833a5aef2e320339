using System.Globalization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Threading;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>Start from the conservative unlicensed gate until licensing initialization supplies the visible edition and any valid entitlement.</summary>
    private ArchiveWitness.Core.Licensing.LicenseCapabilityGate _licenseGate = new(
        new ArchiveWitness.Core.Licensing.LicenseState(
            ArchiveWitness.Core.Licensing.LicenseStateKind.InvalidTampered,
            null,
            Text.App_Licensing.Licensing_licenseGate_LicensingNotConfigured_Text,
            Text.App_Licensing.Licensing_licenseGate_ThisCompositionDoesNot_Text));
    /// <summary>
    /// Stays Unlicensed until licensing initialization replaces it.
    /// </summary>
    private ArchiveWitness.Core.Licensing.LicenseState _licenseState = ArchiveWitness.Core.Licensing.LicenseState.Unlicensed;

    private readonly HashSet<Guid> _openingWriteAccessApplied = [];
    private readonly HashSet<Guid> _cloneRetryRequests = [];
    private Task _latestRestoreCandidateTask = Task.CompletedTask;
    private readonly HashSet<Task> _restoreCandidateTasks = [];
    /// <summary>
    /// Starts as an empty page, so readers never see a null before the first candidate load.
    /// </summary>
    private ArchiveRestoreCandidatePage _restoreCandidatePage = new([], [], false);
    private readonly HashSet<Guid> _pendingInspectorRestores = [];
    private string _restoreCandidateMessage = "";
    public ObservableCollection<ArchiveRestoreCandidateChoice> RestoreCandidates { get; } = [];
   /// <summary>
   /// Starts empty, so selection-dependent commands see no rows before the first selection.
   /// </summary>
   private FileSelectionSnapshot _selectionSnapshot = FileSelectionSnapshot.Empty;
    private IReadOnlyList<SelectedDuplicateGroup> _selectedDuplicateGroups = [];
    private IReadOnlyList<FileRowViewModel> _selectedApprovableFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedAcceptableObservedFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedObservedChecksumFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedMissingFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedAuthorizableDuplicateFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedPhysicalDuplicateFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedUnresolvedDuplicateFiles = [];
    private IReadOnlyList<FileRowViewModel> _selectedFiles = [];
    /// <summary>
    /// Each gate admits one holder at a time, so refreshes of the same kind never overlap.
    /// </summary>
    private readonly SemaphoreSlim _archivePresentationRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _inspectorRefreshGate = new(1, 1);
    private readonly object _presentationTaskSync = new();
    private Task _latestFileRefreshTask = Task.CompletedTask;
    private readonly HashSet<Task> _fileRefreshTasks = [];
    private Task _latestInspectorRefreshTask = Task.CompletedTask;
    private readonly HashSet<Task> _inspectorRefreshTasks = [];

    [ObservableProperty]
    private string selectedFileLastMediaTest = Text.Main_FileInspector.selectedFileLastMediaTest_Never_selectedFileLastMediaTest;

    private FileColumnFilterCriteria _columnFilters = new();
    /// <summary>
    /// Allows only one file-results load at a time.
    /// </summary>
    private readonly SemaphoreSlim _fileResultsLoadGate = new(1, 1);
       [ObservableProperty]
    private string searchText = string.Empty;
    [ObservableProperty]
    private string fileJumpTargetText = "1";
      private TableRowCollection<FileRowViewModel> MutableFiles { get; } = [];
    private readonly Dictionary<Guid, Task> _idleCancellationWrites = [];
    private readonly List<QueuedArchiveOperation> _pendingOperations = [];
    private readonly List<QueuedArchiveOperation> _activeOperations = [];
    private readonly Dictionary<Guid, DurableOperationMetadata> _jobMetadata = [];
    /// <summary>
    /// Allows only one job persistence pass at a time. _jobPersistenceSync guards the in-memory job
    /// bookkeeping sets below.
    /// </summary>
    private readonly SemaphoreSlim _jobPersistenceGate = new(1, 1);
    private readonly object _jobPersistenceSync = new();
    private readonly HashSet<Guid> _dirtyJobIds = [];
    private readonly HashSet<Guid> _resumePromptSuppressedJobIds = [];
    private readonly HashSet<Guid> _finalizingJobIds = [];
    private readonly Dictionary<Guid, TaskCompletionSource<bool>> _inFlightJobPersistences = [];
    private readonly Dictionary<Guid, int> _jobPersistenceFailureCounts = [];
    private readonly Dictionary<Guid, IReadOnlyList<ResourceClaimDefinition>> _jobClaimDefinitions = [];
    private readonly Dictionary<Guid, JobRowViewModel> _claimOwners = [];
    private readonly Dictionary<Guid, Dictionary<(ResourceKind Kind, string Path), ResourceClaimDefinition>> _jobClaimIndexes = [];
    private readonly Dictionary<Guid, ResourceClaimDefinition[]> _jobSubtreeClaims = [];
    private readonly Dictionary<Guid, HashSet<Guid>> _jobItemFileClaimIds = [];
    private readonly Dictionary<Guid, ResourceEffect> _jobItemFileClaimEffects = [];
    private readonly HashSet<Guid> _locatePromptedArchiveIds = [];
    private readonly HashSet<Guid> _locatePromptsInProgress = [];
    private ApplicationSettings _settings = ApplicationSettings.Defaults;
    public ObservableCollection<ArchiveListItemViewModel> Archives { get; } = [];

    public ObservableCollection<JobRowViewModel> Jobs { get; } = [];
    public ObservableCollection<JobRowViewModel> VisibleJobs { get; } = [];

[ObservableProperty]
    private string statusMessage = Text.Main_Window.statusMessage_StartingArchiveWitness_statusMessage;
// Main jobs-expander text while the worker prepares the controlled operation.
    [ObservableProperty]
    private string preparingOperationText = Text.Main_Jobs.preparingOperationText_PreparingJob_preparingOperationText;

       public MainWindowViewModel(
       ICatalogStore catalogStore,
       IArchiveScanService archiveScanService,
       IFileHasher fileHasher,
       IMediaValidator? mediaValidator,
       IUserInteractionService interaction,
       IClock clock,
       IPersistentJobStore? jobStore = null,
       IApplicationSettingsStore? settingsStore = null,
       IApplicationRestartService? applicationRestart = null,
       IPeerComparisonStore? peerComparisonStore = null,
        ArchiveWitness.Core.Licensing.LicenseManager? licenseManager = null,
       ArchiveWitness.Core.Licensing.LicenseCapabilityGate? licenseGate = null,
       string? jobLogDirectory = null,
       TimeSpan? catalogPresentationRefreshInterval = null)
    {
        _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));
        _archiveScanService = archiveScanService ?? throw new ArgumentNullException(nameof(archiveScanService));
        _fileHasher = fileHasher ?? throw new ArgumentNullException(nameof(fileHasher));
        _mediaValidator = mediaValidator;
        _interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _jobStore = jobStore;
        _settingsStore = settingsStore;
        _archiveSettingsResolver = new ArchiveSettingsResolver(_catalogStore, () => _settings);
        _applicationRestart = applicationRestart;
        _peerComparisonStore = peerComparisonStore;
        // A blank or whitespace directory means no job logs. Any other value is made absolute
        // once, so a later change of working directory cannot change where logs go.
        _jobLogDirectory = string.IsNullOrWhiteSpace(jobLogDirectory)
            ? null
            : Path.GetFullPath(jobLogDirectory);
        _catalogPresentationRefreshInterval = catalogPresentationRefreshInterval ?? TimeSpan.FromSeconds(30);
        // A zero or negative interval is rejected, because the catalog refresh needs a positive
        // period. The default is 30 seconds.
        if (_catalogPresentationRefreshInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(catalogPresentationRefreshInterval),
                Text.Main_Window.MainWindowViewModel_TheCatalogPresentationRefresh_Text);
        }
        _licenseManager = licenseManager;
        // A caller-supplied gate replaces the conservative default. Without one, licensing
        // initialization is left to supply the gate.
        if (licenseGate is not null)
        {
            _licenseGate = licenseGate;
        }
        // The handler is subscribed on every job that is added and removed from every job that is
        // removed, so a removed row no longer triggers refreshes. Any change to the collection
        // rebuilds VisibleJobs.
        Jobs.CollectionChanged += (_, eventArguments) =>
        {
            if (eventArguments.OldItems is not null)
            {
                foreach (JobRowViewModel removed in eventArguments.OldItems)
                {
                    removed.PropertyChanged -= OnJobPresentationPropertyChanged;
                }
            }
            if (eventArguments.NewItems is not null)
            {
                foreach (JobRowViewModel added in eventArguments.NewItems)
                {
                    added.PropertyChanged += OnJobPresentationPropertyChanged;
                }
            }
            RefreshVisibleJobs();
        };
    }

    public MainWindowViewModel(
       ICatalogStore catalogStore,
       IArchiveScanService archiveScanService,
       IFileHasher fileHasher,
       IMediaValidator? mediaValidator,
       IUserInteractionService interaction,
       IClock clock,
       ArchiveSessionAccessState writeAccess,
       IControlledArchiveWriteService controlledWrites,
       IDuplicateDecisionService duplicateDecisions,
       IPersistentJobStore? jobStore = null,
       IApplicationSettingsStore? settingsStore = null,
       IApplicationRestartService? applicationRestart = null,
       IPeerComparisonStore? peerComparisonStore = null,
       ArchiveWitness.Core.Licensing.LicenseManager? licenseManager = null,
       ArchiveWitness.Core.Licensing.LicenseCapabilityGate? licenseGate = null,
       string? jobLogDirectory = null,
       TimeSpan? catalogPresentationRefreshInterval = null)
        : this(
            catalogStore,
            archiveScanService,
            fileHasher,
            mediaValidator,
            interaction,
            clock,
            jobStore,
            settingsStore,
            applicationRestart,
            peerComparisonStore,
            licenseManager,
            licenseGate,
            jobLogDirectory,
            catalogPresentationRefreshInterval)
    {
        // These services are required only in the write-capable constructor. The write-access
        // handlers are attached here, after the base constructor has set up the shared state.
        _writeAccess = writeAccess ?? throw new ArgumentNullException(nameof(writeAccess));
        _controlledWrites = controlledWrites ?? throw new ArgumentNullException(nameof(controlledWrites));
        _duplicateDecisions = duplicateDecisions ?? throw new ArgumentNullException(nameof(duplicateDecisions));
        // The write-access handlers are attached only when write services are present, so the
        // read-only construction never reacts to them.
        Archives.CollectionChanged += OnArchivesChangedForWriteAccess;
        PropertyChanged += OnViewModelPropertyChangedForWriteActions;
    }

    public MainWindowViewModel(
       ICatalogStore catalogStore,
       IArchiveScanService archiveScanService,
       IFileHasher fileHasher,
       IMediaValidator? mediaValidator,
       IUserInteractionService interaction,
       IClock clock,
       ArchiveSessionAccessState writeAccess,
       IControlledArchiveWriteService controlledWrites,
       IDuplicateDecisionService duplicateDecisions,
       IArchiveManagementService archiveManagement,
       IPersistentJobStore? jobStore = null,
       IApplicationSettingsStore? settingsStore = null,
       IApplicationRestartService? applicationRestart = null,
       IPeerComparisonStore? peerComparisonStore = null,
       ArchiveWitness.Core.Licensing.LicenseManager? licenseManager = null,
       ArchiveWitness.Core.Licensing.LicenseCapabilityGate? licenseGate = null,
       string? jobLogDirectory = null,
       TimeSpan? catalogPresentationRefreshInterval = null)
        : this(
            catalogStore,
            archiveScanService,
            fileHasher,
            mediaValidator,
            interaction,
            clock,
            writeAccess,
            controlledWrites,
            duplicateDecisions,
            jobStore,
            settingsStore,
            applicationRestart,
            peerComparisonStore,
            licenseManager,
            licenseGate,
            jobLogDirectory,
            catalogPresentationRefreshInterval)
    {
        _archiveManagement = archiveManagement ?? throw new ArgumentNullException(nameof(archiveManagement));
    }
    private void RefreshVisibleJobs()
    {
        // Jobs without recorded metadata stay visible under the active-archive filter, because no
        // archive membership can be checked for them.
        IEnumerable<JobRowViewModel> filtered = ShowOnlyActiveArchiveJobs && SelectedArchive?.Id is { } archiveId
            ? Jobs.Where(job => !_jobMetadata.TryGetValue(job.Id, out DurableOperationMetadata? metadata) ||
                metadata.ArchiveIds.Contains(archiveId))
            : Jobs;
        if (HideCompletedJobs)
        {
            filtered = filtered.Where(job => !job.IsCompletedOrCancelled);
        }

        // Keep the first MainJobsPaneHistoryLimit jobs that pass the filters, then add any older
        // job that still retains execution state, so running or resumable work never drops out of
        // the pane because of the history limit.
        JobRowViewModel[] desired = [.. filtered.Take(MainJobsPaneHistoryLimit)
            .Concat(filtered.Skip(MainJobsPaneHistoryLimit)
                .Where(job => job.RetainsExecutionState))];
        HashSet<JobRowViewModel> desiredSet = [.. desired];
        // Remove rows that are no longer wanted, walking backwards so that removing a row never
        // shifts an index still to be visited.
        for (int index = VisibleJobs.Count - 1; index >= 0; index--)
        {
            if (!desiredSet.Contains(VisibleJobs[index])) VisibleJobs.RemoveAt(index);
        }
        // Move or insert rows in place instead of clearing and refilling, so the bound view keeps
        // its unchanged rows and VisibleJobs ends in the same order as desired.
        for (int index = 0; index < desired.Length; index++)
        {
            if (index >= VisibleJobs.Count || !ReferenceEquals(VisibleJobs[index], desired[index]))
            {
                int current = VisibleJobs.IndexOf(desired[index]);
                if (current < 0) VisibleJobs.Insert(index, desired[index]);
                else VisibleJobs.Move(current, index);
            }
        }
    }
    /// <summary>
    /// Shows the all-archives caption when no archive is selected.
    /// </summary>
    public string SelectedArchiveHeaderText => SelectedArchive?.Name ?? Text.Main_Window.SelectedArchiveHeaderText_AllArchives_Text;


    public async Task InitializeAsync()
    {
        // The flag is set before any await, so a second call made while the first is still running
        // returns at once instead of initializing twice.
        if (_initialized) return;
        _initialized = true;
        try
        {
            // Settings load before licensing and the catalog, because later steps read _settings,
            // for example the last selected archive below.
            await LoadSettingsAsync();
            await InitializeLicensingAsync();
            await _catalogStore.InitializeAsync();
            int restoredJobs = 0;
            if (_jobStore is not null)
            {
                await _jobStore.InitializeAsync();
                // Interrupted jobs are normalized before they are restored, so jobs left over from
                // the previous session come back in a consistent state.
                await _jobStore.NormalizeInterruptedJobsAsync(_clock.UtcNow);
                restoredJobs = await RestorePersistedJobsAsync();
            }
            Guid? selectedId = _settings.Workspace.LastSelectedArchiveId;
            // With no remembered archive, selection resets. A remembered archive that no longer
            // exists is kept as the requested id and is not reset.
            await ReloadArchivesAsync(
                selectedId,
                resetSelectionWhenMissing: selectedId is null,
                selectedFileId: null,
                preserveVisibleRows: false,
                refreshSelectedFromDatabase: true);
            // The restored count fills the message, and the plural suffix is added only when the
            // count is not 1. For example, 2 gives the suffix and 1 gives an empty one.
            StatusMessage = restoredJobs == 0 ? Text.Main_Window.InitializeAsync_Ready_Text : string.Format(CultureInfo.CurrentCulture, Text.Main_Window.InitializeAsync_ReadyRestoredPreviousJob_Text, restoredJobs, restoredJobs == 1 ? string.Empty : Text.Main_Window.InitializeAsync_S_Text);
        }
        catch (Exception exception)
        {
            StatusMessage = Text.Main_Window.InitializeAsync_ArchiveWitnessCouldNot_StatusMessage;
            await _interaction.ShowMessageAsync(Text.Main_Window.InitializeAsync_InitializationFailed_Text, exception.Message);
        }
    }
  private void OnJobPresentationPropertyChanged(object? sender, PropertyChangedEventArgs eventArguments)
    {
        // Only a state change can alter a job's visibility, through the completed and
        // retained-state checks.
        if (eventArguments.PropertyName != nameof(JobRowViewModel.State)) return;
        // PropertyChanged can be raised from a worker thread, so the refresh is posted to the UI
        // thread. With no running Avalonia application the refresh runs inline.
        if (Avalonia.Application.Current is null || Dispatcher.UIThread.CheckAccess()) RefreshVisibleJobs();
        else Dispatcher.UIThread.Post(RefreshVisibleJobs);
    }
    public int InitialUsageTipsSummaryRequestVersion { get; private set; }

    /// <summary>
    /// The prompt is offered only when settings can be persisted, so a completion that cannot be
    /// saved is never asked for.
    /// </summary>
    public bool ShouldOfferChecksumFileAssociationPrompt =>
        _settingsStore is not null && !_settings.ChecksumFileAssociationPromptCompleted;

    /// <summary>
    /// Tips show only when a settings store is present, so a tip dismissed without a store cannot
    /// come back endlessly.
    /// </summary>
    public bool ShouldShowUsageTips(string category) =>
        _settingsStore is not null && _settings.UsageTips.ShouldShow(category);

    public async Task CompleteUsageTipsAsync(string category)
    {
        // Completing a category that is already hidden is a no-op and avoids a needless settings
        // write.
        if (!ShouldShowUsageTips(category))
        {
            return;
        }
        await SaveUsageTipsAsync(_settings.UsageTips.Complete(category));
    }
    public async Task DisableAllUsageTipsAsync()
    {
        if (_settings.UsageTips.NeverShowAgain)
        {
            return;
        }
        await SaveUsageTipsAsync(_settings.UsageTips with
        {
            NeverShowAgain = true
        });
    }

    /// <summary>Request one passive reopening summary using the same durable gate as guided-tip controls.</summary>
    public void RequestInitialUsageTipsSummary()
    {
        // The version number grows by one on each accepted request, so observers see a change
        // event even when the summary is requested more than once.
        if (!ShouldShowUsageTips("initial-archive"))
        {
            return;
        }
        InitialUsageTipsSummaryRequestVersion++;
        OnPropertyChanged(nameof(InitialUsageTipsSummaryRequestVersion));
    }  public async Task CompleteChecksumFileAssociationPromptAsync()
    {
        if (!ShouldOfferChecksumFileAssociationPrompt)
        {
            return;
        }
        // The flag is stored in memory before the save, so a failed save still stops the prompt
        // from appearing again during this session.
        ApplicationSettings settings = (_settings with { ChecksumFileAssociationPromptCompleted = true }).Normalize();
        _settings = settings;
        try
        {
            // ShouldOfferChecksumFileAssociationPrompt returned true above, so _settingsStore is
            // not null here.
            await _settingsStore!.SaveAsync(settings);
        }
        catch (Exception exception) when (IsSettingsStorageException(exception))
        {
            StatusMessage = Text.App_Settings.Settings_CompleteChecksumFileAssociationPromptAsync_DefaultAppPromptPreference_StatusMessage;
            await _interaction.ShowMessageAsync(
                Text.App_Settings.Settings_CompleteChecksumFileAssociationPromptAsync_DefaultAppPromptPreference_Text,
                string.Format(CultureInfo.CurrentCulture, Text.App_Settings.Settings_CompleteChecksumFileAssociationPromptAsync_ArchiveWitnessMayAsk_Text, exception.Message));
        }
    }
    private async Task SaveUsageTipsAsync(UsageTipsPreferences usageTips)
    {
        // The preference is applied in memory even when there is no settings store or the save
        // fails, so the choice holds for the current session.
        ApplicationSettings settings = (_settings with { UsageTips = usageTips }).Normalize();
        _settings = settings;
        if (_settingsStore is null)
        {
            return;
        }
        try
        {
            await _settingsStore.SaveAsync(settings);
        }
        catch (Exception exception) when (IsSettingsStorageException(exception))
        {
            StatusMessage = Text.App_Onboarding.Settings_SaveUsageTipsAsync_UsageTipPreferenceCould_StatusMessage;
            await _interaction.ShowMessageAsync(
                Text.App_Onboarding.Settings_SaveUsageTipsAsync_UsageTipPreferenceCould_Text,
                string.Format(CultureInfo.CurrentCulture, Text.App_Onboarding.Settings_SaveUsageTipsAsync_ArchiveWitnessWillHonor_Text, exception.Message));
        }
    }
      /// <summary>
      /// A selected real archive uses the single-archive display preferences. No selection, or a
      /// selection that is not an archive, uses the general display preferences.
      /// </summary>
      private DisplayPreferences ActiveDisplayPreferences =>
        SelectedArchive?.IsArchive == true
            ? _settings.SingleArchiveDisplay
            : _settings.Display;
    /// <summary>Gets a value indicating whether archive column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowArchiveColumn => ActiveDisplayPreferences.ShowArchiveColumn;
    /// <summary>Gets a value indicating whether folder column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowFolderColumn => ActiveDisplayPreferences.ShowFolderColumn;
    /// <summary>Gets a value indicating whether file column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowFileColumn => ActiveDisplayPreferences.ShowFileColumn;
    /// <summary>Gets a value indicating whether size column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowSizeColumn => ActiveDisplayPreferences.ShowSizeColumn;
    /// <summary>Gets a value indicating whether integrity column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowIntegrityColumn => ActiveDisplayPreferences.ShowIntegrityColumn;
    /// <summary>Gets a value indicating whether action column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowActionColumn => ActiveDisplayPreferences.ShowActionColumn;
    /// <summary>Gets a value indicating whether checksum column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowChecksumColumn => ActiveDisplayPreferences.ShowChecksumColumn;
    /// <summary>Gets a value indicating whether media column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowMediaColumn => ActiveDisplayPreferences.ShowMediaColumn;
    /// <summary>Gets a value indicating whether duplicate column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowDuplicateColumn => ActiveDisplayPreferences.ShowDuplicateColumn;
    /// <summary>Gets a value indicating whether blake3 column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowBlake3Column => ActiveDisplayPreferences.ShowBlake3Column;
    /// <summary>Gets a value indicating whether sha256 column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowSha256Column => ActiveDisplayPreferences.ShowSha256Column;
    /// <summary>Gets a value indicating whether sha512 column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowSha512Column => ActiveDisplayPreferences.ShowSha512Column;
    /// <summary>Gets a value indicating whether sha1 column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowSha1Column => ActiveDisplayPreferences.ShowSha1Column;
    /// <summary>Gets a value indicating whether md5 column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowMd5Column => ActiveDisplayPreferences.ShowMd5Column;
    /// <summary>Gets a value indicating whether protection column is shown; callers use this to apply the surrounding operation, persistence, or display rules.</summary>
    public bool ShowProtectionColumn => ActiveDisplayPreferences.ShowProtectionColumn;
    /// <summary>Gets the persisted section-level main file table column widths keyed by stable column value.</summary>
    public IReadOnlyDictionary<string, double> FileTableColumnWidths => ActiveDisplayPreferences.ColumnWidths;
    /// <summary>Gets a value indicating whether pinned open is available; callers use this to explain and enforce archives pane.</summary>
    public bool ArchivesPanePinnedOpen => _settings.Workspace.ArchivesPanePinnedOpen;
    /// <summary>Gets a value indicating whether pane expanded is available; callers use this to explain and enforce inspector pane.</summary>
    public bool InspectorPaneExpanded => _settings.Workspace.InspectorPaneExpanded;
    /// <summary>Gets archives pane width; the value feeds tables, controls, persistence, or diagnostic behavior.</summary>
    public double ArchivesPaneWidth => _settings.Workspace.ArchivesPaneWidth;
    /// <summary>Gets inspector pane width; the value feeds tables, controls, persistence, or diagnostic behavior.</summary>
    public double InspectorPaneWidth => _settings.Workspace.InspectorPaneWidth;
    /// <summary>Persists the width of the pinned archives pane and file inspector without disturbing their expanded/collapsed choices.</summary>
    public Task SetPaneWidthsAsync(double archivesWidth, double inspectorWidth) =>
        SaveWorkspacePreferencesAsync(_settings.Workspace with { ArchivesPaneWidth = archivesWidth, InspectorPaneWidth = inspectorWidth }, Text.Main_Window.Settings_SetPaneWidthsAsync_PaneSizesSaved_Text);
    [RelayCommand]
    private Task CollapseArchivesPaneAsync() => SetArchivesPanePinnedOpenAsync(false);
}
