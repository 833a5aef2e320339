/*
 * Lets a user record one side of a differing peer-compared file as the desired version for the
 * other side, and holds the manifest-import properties and the state fields of the comparison
 * workbench. An executor delegate is supplied through ConfigurePeerDesiredVersionAuthority, and
 * until then every adopt check returns false. The two relay commands both route to
 * AdoptDesiredVersionAsync, which checks eligibility again, asks for a typed confirmation listing
 * both sides' archive, path and sorted digests, sends a PeerDesiredVersionRequest to the executor
 * while IsBusy is set, and then refreshes the comparison. The Can and Show properties are
 * computed, so NotifyDesiredVersionAvailability must run whenever the executor, busy state or
 * selection inputs change for bindings and command states to update.
 */
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Stays null until ConfigurePeerDesiredVersionAuthority runs; while it is null,
    /// CanAdoptDesiredVersion returns false and AdoptDesiredVersionAsync returns at once, so both
    /// adopt commands stay disabled and hidden.
    /// </summary>
    private Func<PeerDesiredVersionRequest, Task<PeerDesiredVersionResult>>? _peerDesiredVersionExecutor;

    public void ConfigurePeerDesiredVersionAuthority(
        Func<PeerDesiredVersionRequest, Task<PeerDesiredVersionResult>> executor)
    {
        // A null delegate is rejected instead of stored, because null is the value the rest of the
        // code reads as not configured.
        _peerDesiredVersionExecutor = executor ??
                                      throw new ArgumentNullException(nameof(executor));
        // The computed Can and Show properties raise no change events on their own, so they are
        // raised here for bindings to see the new executor.
        NotifyDesiredVersionAvailability();
    }

    /// <summary>
    /// Keeps the left file and replaces the right one; it is enabled only while
    /// CanMakeLeftDesiredOnRight is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMakeLeftDesiredOnRight))]
    private async Task MakeLeftDesiredOnRightAsync()
    {
        await AdoptDesiredVersionAsync(PeerComparisonSideKind.Left).ConfigureAwait(true);
    }

    /// <summary>
    /// Mirror of the left command: keeps the right file and replaces the left one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMakeRightDesiredOnLeft))]
    private async Task MakeRightDesiredOnLeftAsync()
    {
        await AdoptDesiredVersionAsync(PeerComparisonSideKind.Right).ConfigureAwait(true);
    }

    /// <summary>
    /// Eligibility rule shared by the commands and the Can and Show properties. With requireIdle
    /// false, IsBusy is ignored, so the Show properties keep a button visible during an operation
    /// while the Can properties disable it.
    /// </summary>
    private bool CanAdoptDesiredVersion(
        PeerComparisonSideKind sourceSide,
        bool requireIdle = true)
    {
        // Only a single selected Differing row with a selected link qualifies. Because && binds
        // tighter than ||, busy blocks only when requireIdle is true.
        if (_peerDesiredVersionExecutor is null ||
            HasMultipleSelection ||
            SelectedLink is null ||
            SelectedResult is not { } selected ||
            selected.Row.Status != PeerComparisonStatus.Differing ||
            IsBusy && requireIdle)
        {
            return false;
        }

        // Source and target swap with the side: for Left, the left file is the one kept and the
        // right file the one replaced.
        PeerCatalogFileSnapshot source = sourceSide == PeerComparisonSideKind.Left
            ? selected.Row.Left.File!
            : selected.Row.Right.File!;
        PeerCatalogFileSnapshot target = sourceSide == PeerComparisonSideKind.Left
            ? selected.Row.Right.File!
            : selected.Row.Left.File!;
        // The domain service decides from the two snapshots whether adoption is allowed; only its
        // IsEligible flag is used here.
        return PeerComparisonService.EvaluateDesiredVersionAdoption(
                source,
                target)
            .IsEligible;
    }

    private async Task AdoptDesiredVersionAsync(PeerComparisonSideKind sourceSide)
    {
        // The selection is copied into locals before any await, so the request is built from the
        // row and link selected when the command started even if the selection changes while the
        // dialog is open.
        ComparisonRowViewModel? selected = SelectedResult;
        PeerLinkChoiceViewModel? selectedLink = SelectedLink;
        // Checked again because the command can run after state has changed since CanExecute was
        // last evaluated.
        if (_peerDesiredVersionExecutor is null ||
            selected is null ||
            selectedLink is null ||
            !CanAdoptDesiredVersion(sourceSide))
        {
            return;
        }

        PeerCatalogFileSnapshot source = sourceSide == PeerComparisonSideKind.Left
            ? selected.Row.Left.File!
            : selected.Row.Right.File!;
        PeerCatalogFileSnapshot target = sourceSide == PeerComparisonSideKind.Left
            ? selected.Row.Right.File!
            : selected.Row.Left.File!;
        // Single throws when Archives holds no archive, or more than one, with the snapshot's
        // archive id.
        PeerArchiveChoiceViewModel sourceArchive = Archives.Single(
            archive => archive.Id == source.ArchiveId);
        PeerArchiveChoiceViewModel targetArchive = Archives.Single(
            archive => archive.Id == target.ArchiveId);
        // Each digest set becomes one line per algorithm, ordered by algorithm, for the dialog
        // text.
        string sourceReferences = FormatReferenceSet(source.ActiveReferences);
        string targetReferences = FormatReferenceSet(target.ActiveReferences);
        // The side labels swap the same way as source and target, so the title names the kept side
        // first.
        string sourceLabel = sourceSide == PeerComparisonSideKind.Left
            ? Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_Left_Text
            : Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_Right_Text;
        string targetLabel = sourceSide == PeerComparisonSideKind.Left
            ? Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_Right_Text
            : Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_Left_Text;
        ArchiveWitness.App.Services.IUserInteractionService interaction =
            GetPeerInteraction();
        // The dialog body lists the version to keep, then the version to replace, each as archive
        // name, a dash and the display path, followed by its digest lines, with blank lines
        // between the blocks and two closing notes.
        string consequence =
            string.Format(CultureInfo.CurrentCulture,
                          Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_VersionToKeep_Text,
                          Environment.NewLine) +
            sourceArchive.Name +
            " — " +
            DisplayPath(source.RelativePath) +
            Environment.NewLine +
            sourceReferences +
            Environment.NewLine +
            Environment.NewLine +
            string.Format(CultureInfo.CurrentCulture,
                          Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_VersionToReplace_Text,
                          Environment.NewLine) +
            targetArchive.Name +
            " — " +
            DisplayPath(target.RelativePath) +
            Environment.NewLine +
            targetReferences +
            Environment.NewLine +
            Environment.NewLine +
            Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_ThisReplacesTheTarget_Text +
            Environment.NewLine +
            Environment.NewLine +
            Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_TheTargetWillShow_Text;
        // A typed confirmation with the literal ADOPT; any result other than true ends the method
        // without calling the executor.
        bool confirmed = await interaction.ConfirmTypedAsync(
            string.Format(CultureInfo.CurrentCulture,
                          Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_MakeTheVersionDesired_Text,
                          sourceLabel,
                          targetLabel),
            new UserDialogContent(
                consequence,
                Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_BeforeRecordingTheDecision_Text),
            "ADOPT",
            string.Format(CultureInfo.CurrentCulture,
                          Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_MakeDesired_Text,
                          sourceLabel),
            Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_Cancel_Text).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        // A new version-7 Guid identifies the request. The link's UpdatedAtUtc, the mapping id,
        // both file ids and paths, and both digest sets in algorithm order are sent along with the
        // clock's current time.
        var request = new PeerDesiredVersionRequest(
            Guid.CreateVersion7(),
            selectedLink.Id,
            selectedLink.Link.UpdatedAtUtc,
            selected.Row.MappingId,
            sourceSide,
            source.ArchiveId,
            source.FileId,
            source.RelativePath,
            target.ArchiveId,
            target.FileId,
            target.RelativePath,
            ToDigestValues(source.ActiveReferences),
            ToDigestValues(target.ActiveReferences),
            _clock.UtcNow);
        // Stays null when the executor throws, which skips the refresh below.
        PeerDesiredVersionResult? result = null;
        // IsBusy is set and announced before the await so both commands disable during the call;
        // finally clears it even when the executor throws.
        IsBusy = true;
        NotifyDesiredVersionAvailability();
        try
        {
            result = await _peerDesiredVersionExecutor(request).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // The exception message goes to both the status line and a dialog, and the exception
            // is not rethrown.
            StatusMessage = exception.Message;
            await interaction.ShowMessageAsync(
                Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_CouldNotChangeDesired_Text,
                exception.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            NotifyDesiredVersionAvailability();
        }

        if (result is not null)
        {
            // The refresh runs only after IsBusy is cleared, because
            // RefreshComparisonAfterCatalogChangeAsync returns a failure text instead of
            // refreshing while busy.
            string? refreshFailure = await RefreshComparisonAfterCatalogChangeAsync()
                .ConfigureAwait(true);
            // With no refresh failure the status is just the executor's message; otherwise the
            // refresh failure, wrapped in a formatted note, is appended after a blank line.
            StatusMessage = string.IsNullOrWhiteSpace(refreshFailure)
                ? result.Message
                : result.Message + Environment.NewLine + Environment.NewLine +
                  string.Format(CultureInfo.CurrentCulture,
                                Text.Comparison_ArchiveSync.DesiredVersion_AdoptDesiredVersionAsync_TheDecisionWasRecorded_Text,
                                refreshFailure);
        }
    }

    /// <summary>
    /// Returns null when the refresh ran without a page error, or otherwise a text saying why the
    /// comparison was not refreshed.
    /// </summary>
    private async Task<string?> RefreshComparisonAfterCatalogChangeAsync()
    {
        if (SelectedLink is null)
        {
            return Text.Comparison_ArchiveSync.DesiredVersion_RefreshComparisonAfterCatalogChangeAsync_TheSelectedPeerLink_Text;
        }

        if (IsBusy)
        {
            return Text.Comparison_ArchiveSync.DesiredVersion_RefreshComparisonAfterCatalogChangeAsync_ThePeerComparisonIs_Text;
        }

        await RefreshComparisonForDisplayAsync(preserveView: false).ConfigureAwait(true);
        // A page error left behind by the refresh is returned as the failure text.
        return HasPageError ? PageError : null;
    }

    /// <summary>
    /// Must be called after any change to the executor, IsBusy or the selection that feeds
    /// CanAdoptDesiredVersion, since none of these properties are stored.
    /// </summary>
    private void NotifyDesiredVersionAvailability()
    {
        OnPropertyChanged(nameof(CanMakeLeftDesiredOnRight));
        OnPropertyChanged(nameof(CanMakeRightDesiredOnLeft));
        OnPropertyChanged(nameof(CanChoosePeerDesiredVersion));
        OnPropertyChanged(nameof(ShowMakeLeftDesiredOnRight));
        OnPropertyChanged(nameof(ShowMakeRightDesiredOnLeft));
        OnPropertyChanged(nameof(ShowChoosePeerDesiredVersion));
        MakeLeftDesiredOnRightCommand.NotifyCanExecuteChanged();
        MakeRightDesiredOnLeftCommand.NotifyCanExecuteChanged();
    }

    public bool CanMakeLeftDesiredOnRight =>
        CanAdoptDesiredVersion(PeerComparisonSideKind.Left);
    public bool CanMakeRightDesiredOnLeft =>
        CanAdoptDesiredVersion(PeerComparisonSideKind.Right);
    public bool CanChoosePeerDesiredVersion =>
        CanMakeLeftDesiredOnRight || CanMakeRightDesiredOnLeft;
    /// <summary>
    /// Show variants pass requireIdle false, so an eligible button stays visible while busy and is
    /// only disabled.
    /// </summary>
    public bool ShowMakeLeftDesiredOnRight =>
        CanAdoptDesiredVersion(PeerComparisonSideKind.Left, requireIdle: false);
    public bool ShowMakeRightDesiredOnLeft =>
        CanAdoptDesiredVersion(PeerComparisonSideKind.Right, requireIdle: false);
    public bool ShowChoosePeerDesiredVersion =>
        ShowMakeLeftDesiredOnRight || ShowMakeRightDesiredOnLeft;

    /// <summary>
    /// Sorted by the enum value so the request's digest order does not depend on the order in which
    /// the dictionary enumerates.
    /// </summary>
    private static FileDigestValue[] ToDigestValues(
        IReadOnlyDictionary<FileDigestAlgorithm, string> references) =>
        references
            .OrderBy(static reference => reference.Key)
            .Select(reference => new FileDigestValue(
                reference.Key,
                reference.Value))
            .ToArray();

    /// <summary>
    /// Produces lines such as "SHA-256: " followed by the stored digest text, joined with newlines;
    /// an empty dictionary gives an empty string.
    /// </summary>
    private static string FormatReferenceSet(
        IReadOnlyDictionary<FileDigestAlgorithm, string> references) =>
        string.Join(
            Environment.NewLine,
            references
                .OrderBy(static reference => reference.Key)
                .Select(reference => DisplayDesiredVersionAlgorithm(reference.Key) +
                                     ": " +
                                     reference.Value));

    /// <summary>
    /// Three algorithms use fixed names, two use localized text, and any other value falls back to
    /// its enum name.
    /// </summary>
    private static string DisplayDesiredVersionAlgorithm(
        FileDigestAlgorithm algorithm) =>
        algorithm switch
        {
            FileDigestAlgorithm.Sha256 => "SHA-256",
            FileDigestAlgorithm.Sha512 => "SHA-512",
            FileDigestAlgorithm.Sha1 => "SHA-1",
            FileDigestAlgorithm.Md5 => Text.Comparison_ArchiveSync.DesiredVersion_DisplayDesiredVersionAlgorithm_Md5_Text,
            FileDigestAlgorithm.Blake3 => Text.Comparison_ArchiveSync.DesiredVersion_DisplayDesiredVersionAlgorithm_Blake3_Text,
            _ => algorithm.ToString()
        };
    /// <summary>
    /// SyncModeIndex 0 is ImportExternalResults and 1 is ImportSavedChecksums; every other value,
    /// including negatives, maps to CompareOnly.
    /// </summary>
    public ManifestImportMode ManifestMode => SyncModeIndex switch
    {
        0 => ManifestImportMode.ImportExternalResults,
        1 => ManifestImportMode.ImportSavedChecksums,
        _ => ManifestImportMode.CompareOnly
    };

    /// <summary>
    /// Automation is offered only in manifest import with the external-results mode.
    /// </summary>
    public bool ShowManifestAutomation =>
        IsManifestImport && ManifestMode == ManifestImportMode.ImportExternalResults;

    /// <summary>
    /// Manifest time can be changed only when a manifest document is loaded, nothing is running and
    /// no configuration change is pending.
    /// </summary>
    public bool CanModifyManifestTime =>
        IsManifestImport && _manifestDocument is not null && !IsBusy &&
        !HasPendingConfigurationChanges;

    [ObservableProperty] private int manifestCoverageIndex;
    [ObservableProperty] private int manifestAlgorithmIndex;
    [ObservableProperty] private bool requiresManifestAlgorithm;

    /// <summary>
    /// Falls back to ExactMatch when the index lies outside CoverageChoices, such as -1 with
    /// nothing selected.
    /// </summary>
    private ManifestCoverage SelectedCoverage =>
        CoverageChoices.ElementAtOrDefault(ManifestCoverageIndex)?.Coverage ??
        ManifestCoverage.ExactMatch;
    public bool HasManifestAlgorithmWarning => ManifestAlgorithmWarning.Length > 0;

    private readonly IPeerComparisonStore _store;
    private readonly IClock _clock;
    private readonly IUserInteractionService _interaction;
    private IUserInteractionService? _peerWindowInteraction;
    private readonly Guid? _preferredArchiveId;
    private readonly Func<int> _pageSize;
    /// <summary>
    /// When true, the confirmation for exact mappings is skipped; the delegate below persists this
    /// choice.
    /// </summary>
    private bool _suppressExactMappingConfirmation;
    private readonly Func<bool, Task> _saveExactMappingConfirmationPreference;
    private bool _initialized;
    private bool _loadingSelection;
    private bool _disposed;
    private bool _disposing;
    private long _linkGeneration;
    private CancellationTokenSource? _saveDelay;
    /// <summary>
    /// Manifest import mode is in effect exactly when a manifest archive is set; otherwise the
    /// workbench is in archive sync mode.
    /// </summary>
    public bool IsManifestImport => _manifestArchive is not null;
    public bool IsArchiveSync => !IsManifestImport;
    /// <summary>
    /// Proposed actions are hidden only for compare-only manifest imports.
    /// </summary>
    public bool ShowProposedActions =>
        !IsManifestImport || ManifestMode != ManifestImportMode.CompareOnly;

    /// <summary>
    /// Uses the list item's online flag when an item exists; otherwise the catalog's flag, and
    /// false when neither is set.
    /// </summary>
    private bool IsManifestArchiveOnline => _manifestArchiveItem?.IsOnline ?? _manifestArchive?.IsOnline == true;

    [ObservableProperty] private PeerLinkChoiceViewModel? selectedLink;
    [ObservableProperty] private PeerArchiveChoiceViewModel? leftArchive;
    [ObservableProperty] private PeerArchiveChoiceViewModel? rightArchive;
    [ObservableProperty] private OrderedPathMappingRowViewModel? selectedMapping;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasPendingConfigurationChanges;
    private int _configurationRefreshes;
    [ObservableProperty] private ComparisonRowViewModel? selectedResult;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FolderForPaging))]
    private SyncFolderNode? selectedFolder;
    [ObservableProperty] private int folderSideIndex;
    [ObservableProperty] private bool isSyncConfigurationExpanded;
    private CancellationTokenSource? _folderCancellation;
    private bool _resettingFolders;
    private Func<FolderRemovalRequest, IUserInteractionService, CancellationToken, Task>?
        _removeFolderFiles;
    [ObservableProperty] private int syncModeIndex;
    [ObservableProperty] private bool deletePermanently;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeleteLink))]
    [NotifyPropertyChangedFor(nameof(ManifestCommandExample))]
    private ManifestProfileChoice? selectedManifestProfile;
    private IComparisonSession? _session;
    /// <summary>
    /// Building and querying each have their own cancellation source, so either can be cancelled
    /// without the other.
    /// </summary>
    private CancellationTokenSource? _buildCancellation;
    private CancellationTokenSource? _queryCancellation;
    private long _requestVersion;
    private long _pageIndex;
    private long _matchingCount;
    private ComparisonQuery? _allMatchingQuery;
    private long _allMatchingCount;
    /// <summary>
    /// Results start sorted by left path, ascending.
    /// </summary>
    private ComparisonColumn _sort = ComparisonColumn.LeftPath;
    private bool _descending;
    private bool _changingQuery;
    private ArchiveCatalog? _manifestArchive;
    private bool _manifestSourceWarningPending;
    private DateTimeOffset? _manifestTimeOverride;
    private ManifestImportProfile _manifestSnapshotProfile;
    private ChecksumManifestDocument? _manifestDocument;
    private ManifestTimeSource _manifestTimeSource;
    private Func<IReadOnlyList<ManifestImportProfile>, Task>? _saveManifestProfiles;
    private Func<CancellationToken, Task<(FileScopePolicy Scope,
        DigestAlgorithmPolicy Algorithm)>>? _resolveManifestPolicies;
    private ArchiveSyncMode _previewMode;
    private ArchiveListItemViewModel? _manifestArchiveItem;
    private Func<ManifestExecutionRequest, IUserInteractionService, CancellationToken,
        Task>? _executeManifest;
    [ObservableProperty] private ComparisonProposalChoice? bulkAction;
    private Func<SyncSelectionRequest, IUserInteractionService, CancellationToken, Task>?
        _copyAdditions;
    private Func<SyncSelectionRequest, IUserInteractionService, CancellationToken, Task>?
        _checkSyncFiles;
    /// <summary>
    /// Until replaced, every archive id counts as online and write-enabled.
    /// </summary>
    private Func<Guid, bool> _isArchiveOnline = static _ => true;
    private Func<Guid, bool> _isArchiveWriteEnabled = static _ => true;
    private long _leftCheckable;
    private long _rightCheckable;
    private bool _syncSelectionKnown;
    private bool _syncWritesLeft;
    private bool _syncWritesRight;
    private long _syncActionCount;
    private long _syncSelectionVersion;
    private Func<ArchiveSyncWorkspacePreferences, Task>? _saveWorkspace;
}
