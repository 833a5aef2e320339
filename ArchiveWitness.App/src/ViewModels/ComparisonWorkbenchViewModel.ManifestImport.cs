/*
 * Lets the comparison workbench edit and run checksum-manifest import profiles for one archive.
 * ConfigureManifestImport stores the archive, its profiles and the callbacks for saving,
 * executing, write checks and policy resolution. InitializeManifestAsync then selects the first
 * profile or starts a draft through BeginManifestProfile. Edits mark the configuration dirty, and
 * SaveManifestProfileAsync rebuilds a profile from the form, rewrites the whole profile list under
 * _saveGate, then either patches the cached snapshot or refreshes the comparison. _linkGeneration
 * lets async work that finishes late see that another profile was started meanwhile, and
 * _loadingSelection is raised while fields are set from code.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// File removal can be proposed only when the manifest archive is known, online, and reported
    /// write-enabled by the callback given to ConfigureManifestImport.
    /// </summary>
    private bool CanProposeManifestFileRemoval => IsManifestArchiveOnline && _manifestArchive is not null && IsArchiveWriteEnabled(_manifestArchive.Id);

    /// <summary>
    /// In manifest mode the selected profile's id wins, and the draft id stands in for an unsaved
    /// profile; in sync mode the selected link's id is used.
    /// </summary>
    public Guid? ComparisonId => IsManifestImport ? SelectedManifestProfile?.Id ?? _manifestDraftId : SelectedLink?.Id;
    public string NewProfileLabel => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_NewProfileLabel_NewProfile_Text : Text.Comparison_ArchiveSync.Manifest_NewProfileLabel_NewLink_Text;
    public string DeleteProfileLabel => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_DeleteProfileLabel_DeleteProfile_Text : Text.Comparison_ArchiveSync.Manifest_DeleteProfileLabel_DeleteLink_Text;
    public string WorkbenchTitle => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_WorkbenchTitle_ImportChecksumFile_Text : Text.Comparison_ArchiveSync.Manifest_WorkbenchTitle_ArchiveSync_Text;
    public string ConfigurationHeading => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_ConfigurationHeading_ImportConfiguration_Text : Text.Comparison_ArchiveSync.Manifest_ConfigurationHeading_SyncConfiguration_Text;
    public string ProfileNameHeading => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_ProfileNameHeading_ProfileName_Text : Text.Comparison_ArchiveSync.Manifest_ProfileNameHeading_LinkName_Text;
    public string ModeHeading => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_ModeHeading_ImportMode_Text : Text.Comparison_ArchiveSync.Manifest_ModeHeading_SyncMode_Text;
    public string ManifestArchiveIdentity => _manifestArchive is null ? "" : _manifestArchive.Name + " (" + _manifestArchive.RootPath + ")";
    public IReadOnlyList<ManifestCoverageChoice> ManifestCoverageOptions => CoverageChoices;
    /// <summary>
    /// The first entry has a null action and stands for the recommended treatment. The mode's other
    /// actions follow, with RemoveRight dropped unless removal can be proposed. The whole list,
    /// including that first entry, is then sorted by ProposalOrder.
    /// </summary>
    public IReadOnlyList<ComparisonProposalChoice> ManifestBulkActions => [.. new ComparisonProposalChoice[] { new(null, Text.Comparison_ManifestImport.Manifest_ManifestBulkActions_RecommendedAction_Text) }
        .Concat(ManifestComparisonPolicy.Actions(ManifestMode).Where(action => action != ComparisonAction.RemoveRight || CanProposeManifestFileRemoval)
        .Select(action => new ComparisonProposalChoice(action, ComparisonRowViewModel.ActionLabel(action, true)))).OrderBy(choice => ComparisonRowViewModel.ProposalOrder(choice.Action))];
    public string SourceMappingHeading => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_SourceMappingHeading_ChecksumFilePathOr_Text : Text.Comparison_ArchiveSync.Manifest_SourceMappingHeading_LeftPathOrPattern_Text;
    public string TargetMappingHeading => IsManifestImport ? Text.Comparison_ManifestImport.Manifest_TargetMappingHeading_ArchivePathOrPattern_Text : Text.Comparison_ArchiveSync.Manifest_TargetMappingHeading_RightPathOrPattern_Text;
    /// <summary>
    /// Empty when there is no id, for example in sync mode with no link selected.
    /// </summary>
    public string ManifestCommandExample => ComparisonId is { } id ? ManifestCommandLine.Example(id) : "";
    public string ManifestCoverageTooltip => Text.Comparison_ManifestImport.Manifest_ManifestCoverageTooltip_SetsTheRecommendedTreatment_Text;
    /// <summary>
    /// Keeps only profiles whose ArchiveId matches the given archive, and fixes that archive as the
    /// right side of the comparison.
    /// </summary>
    public void ConfigureManifestImport(ArchiveCatalog archive, IReadOnlyList<ManifestImportProfile> profiles, Func<IReadOnlyList<ManifestImportProfile>, Task>? saveProfiles,
        Func<ManifestExecutionRequest, IUserInteractionService, CancellationToken, Task> execute, Func<Guid, bool> isWriteEnabled,
        Func<CancellationToken, Task<(FileScopePolicy FileScope, DigestAlgorithmPolicy DigestAlgorithm)>> resolvePolicies,
        ArchiveListItemViewModel? availabilitySource = null)
    {
        _manifestArchive = archive;
        _manifestArchiveItem = availabilitySource;
        // Write access is re-evaluated whenever the list item's availability changes.
        if (_manifestArchiveItem is not null) _manifestArchiveItem.PropertyChanged += OnManifestArchiveAvailabilityChanged;
        _resolveManifestPolicies = resolvePolicies;
        _saveManifestProfiles = saveProfiles;
        _executeManifest = execute;
        _isArchiveWriteEnabled = isWriteEnabled;
        foreach (var profile in profiles.Where(profile => profile.ArchiveId == archive.Id)) ManifestProfiles.Add(new(profile));
        _loadingSelection = true;
        // Single throws unless the archive appears exactly once in Archives.
        RightArchive = Archives.Single(choice => choice.Id == archive.Id);
        FolderSideIndex = 1;
        _loadingSelection = false;
    }

    private void OnManifestArchiveAvailabilityChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only the IsOnline and IsWriteEnabled properties matter here; other property changes are
        // ignored.
        if (args.PropertyName is nameof(ArchiveListItemViewModel.IsOnline) or nameof(ArchiveListItemViewModel.IsWriteEnabled)) RefreshWriteAccessAvailability();
    }

    /// <summary>
    /// Runs once; later calls return at once because _initialized is set before any awaiting.
    /// </summary>
    private async Task InitializeManifestAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        if (ManifestProfiles.Count > 0)
        {
            _loadingSelection = true;
            // The selection is set while _loadingSelection is raised, and the change handler is
            // then called explicitly once the flag is lowered.
            SelectedManifestProfile = ManifestProfiles[0];
            _loadingSelection = false;
            OnSelectedManifestProfileChanged(SelectedManifestProfile);
            // Waits for any configuration saves started by loading the profile.
            await Task.WhenAll(_configurationSaves);
        }
        else
        {
            BeginManifestProfile();
        }
    }

    private void BeginManifestProfile()
    {
        // Pending edits are flushed before the generation changes, so they still belong to the
        // profile being left.
        FlushPendingConfiguration();
        // A save of the previous profile that is still running sees a different generation, so it
        // does not mark the new draft as saved or refresh the comparison.
        _linkGeneration++;
        CancelComparison();
        // Disposal is tracked with the configuration saves, so anything awaiting
        // _configurationSaves also waits for it.
        if (_session is not null) TrackConfigurationSave(DisposeCurrentComparisonAsync().AsTask());
        _manifestSnapshotProfile = null;
        _manifestSourceWarningPending = false;
        _manifestDocument = null;
        _manifestTimeSource = ManifestTimeSource.Automatic;
        RequiresManifestAlgorithm = false;
        ManifestTimeDescription = "";
        ManifestAlgorithmWarning = "";
        // Row handlers are detached before the rows are cleared so that discarded rows raise no
        // more action changes.
        foreach (var row in Results) row.SyncActionChanged -= OnRowActionChanged;
        Results.Clear();
        SelectedResult = null;
        ClearQuery();
        _syncSelectionKnown = false;
        PageError = "";
        IsBusy = false;
        NotifyPaging();
        _loadingSelection = true;
        SelectedManifestProfile = null;
        // A fresh draft id is created so that a first save appends a new profile instead of
        // overwriting one.
        _manifestDraftId = Guid.CreateVersion7();
        // ComparisonId now comes from the new draft id, so the command example is renewed.
        base.OnPropertyChanged(nameof(ManifestCommandExample));
        LinkName = Text.Comparison_ManifestImport.Manifest_BeginManifestProfile_NewImportProfile_LinkName;
        ManifestPath = "";
        ManifestCoverageIndex = 0;
        SyncModeIndex = 0;
        DeletePermanently = false;
        ManifestCheckTime = "";
        _manifestTimeOverride = null;
        ManifestAlgorithmIndex = 0;
        ClearMappings();
        // A new profile starts with a single catch-all mapping from "**" to "**".
        AddMappingRow(new(Guid.CreateVersion7(), "**", "**"));
        ClearFolderNavigation();
        _loadingSelection = false;
        _manifestDefaultFilter = true;
        HasPendingConfigurationChanges = false;
        ConfigurationStatus = "";
        ConfigurationError = "";
        IsSyncConfigurationExpanded = true;
        StatusMessage = Text.Comparison_ManifestImport.Manifest_BeginManifestProfile_ChooseAChecksumFile_StatusMessage;
        base.OnPropertyChanged(nameof(CanCompare));
    }

    [RelayCommand]
    private async Task ModifyManifestTimeAsync()
    {
        if (!CanModifyManifestTime || _manifestDocument is not { } document) return;
        // When the source is Automatic but an override is still stored, the dialog is shown the
        // override as a Custom choice.
        var result = await GetPeerInteraction().ModifyManifestTimeAsync(document.Times,
            new(_manifestTimeSource is ManifestTimeSource.Automatic && _manifestTimeOverride is not null
                ? ManifestTimeSource.Custom : _manifestTimeSource, _manifestTimeOverride));
        // A null result means the dialog was dismissed, and nothing changes.
        if (result is null) return;
        _manifestTimeSource = result.Source;
        // The override is kept only for a Custom source; any other source clears it.
        _manifestTimeOverride = result.Source == ManifestTimeSource.Custom ? result.CustomTimeUtc : null;
        MarkPeerConfigurationDirty(300);
    }

    [RelayCommand]
    private async Task BrowseManifestAsync()
    {
        var path = await GetPeerInteraction().PickFileAsync(Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_ChooseAChecksumFile_Text, new[] { Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Sha256_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Blake3_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_B3_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Sha512_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Sha1_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Md5_Text, Text.Comparison_ManifestImport.Manifest_BrowseManifestAsync_Txt_Text });
        if (string.IsNullOrWhiteSpace(path)) return;
        // The source warning is armed only when the path differs ignoring case, so picking the
        // same file again does not raise it.
        if (!string.Equals(ManifestPath, path, StringComparison.OrdinalIgnoreCase)) _manifestSourceWarningPending = true;
        _loadingSelection = true;
        ManifestPath = path;
        // The name follows the file only while it is blank or still the default; picking
        // "D:\sums\photos.sha256" names the profile "photos".
        if (string.IsNullOrEmpty(LinkName) || LinkName == Text.Comparison_ManifestImport.Manifest_BeginManifestProfile_NewImportProfile_LinkName) LinkName = Path.GetFileNameWithoutExtension(path);
        // A new file has its own times, so any earlier override is dropped and the time is
        // chosen automatically again.
        _manifestTimeOverride = null;
        _manifestTimeSource = ManifestTimeSource.Automatic;
        _loadingSelection = false;
        MarkPeerConfigurationDirty(300);
    }

    private ManifestImportProfile CurrentManifestProfile()
    {
        // Mappings take their index from display order before normalizing and validation, which
        // can throw ArgumentException, as can GetFullPath on a bad path. Algorithm index 1 gives
        // SHA-256, 2 gives BLAKE3, and any other index gives null.
        return new(_manifestDraftId, _manifestArchive!.Id, LinkName.Trim(), Path.GetFullPath(ManifestPath.Trim()), ManifestMode,
            SelectedCoverage, OrderedPathMappingPolicy.NormalizeAndValidate(Mappings.Select((mapping, index) =>
                new OrderedPathMapping(mapping.Id, index, mapping.SourcePrefix, mapping.TargetPrefix)).ToArray()),
            _manifestTimeOverride, DeletePermanently ? ArchiveDeleteMode.Permanent : ArchiveDeleteMode.RecycleBin,
            ManifestAlgorithmIndex switch { 1 => FileDigestAlgorithm.Sha256, 2 => FileDigestAlgorithm.Blake3, _ => null }, _manifestTimeSource);
    }

    private async Task SaveManifestProfileAsync(CancellationToken token)
    {
        // Nothing is saved after disposal or while the name or manifest path is blank.
        if (_disposed || string.IsNullOrWhiteSpace(LinkName) || string.IsNullOrWhiteSpace(ManifestPath)) return;
        ManifestImportProfile profile;
        try { profile = CurrentManifestProfile(); }
        catch (ArgumentException exception) { ReportConfigurationError(exception.Message); return; }
        // The generation is captured before awaiting, so it can be checked once the save
        // completes.
        var generation = _linkGeneration;
        await _saveGate.WaitAsync(token);
        try
        {
            // The saved profile replaces any entry with the same id; if no entry has that id, it
            // is appended.
            var profiles = ManifestProfiles.Where(choice => choice.Id != profile.Id).Select(choice => choice.Profile).Append(profile).ToArray();
            if (_saveManifestProfiles is not null) await _saveManifestProfiles(profiles);
            // The save still belongs to the visible editor only if no new profile was started and
            // the draft id is unchanged.
            var active = generation == _linkGeneration && _manifestDraftId == profile.Id;
            _loadingSelection = true;
            var index = ManifestProfiles.ToList().FindIndex(choice => choice.Id == profile.Id);
            var choice = index >= 0 ? ManifestProfiles[index] : new ManifestProfileChoice(profile);
            var selectSaved = SelectedManifestProfile?.Id == profile.Id || active;
            // An existing choice is updated in place rather than replaced, so a selection that
            // refers to it stays valid.
            if (index >= 0) choice.Profile = profile; else ManifestProfiles.Add(choice);
            if (selectSaved && SelectedManifestProfile != choice) SelectedManifestProfile = choice;
            _loadingSelection = false;
            if (active)
            {
                HasPendingConfigurationChanges = false;
                ConfigurationStatus = Text.Comparison_ManifestImport.Manifest_SaveManifestProfileAsync_Saved_ConfigurationStatus;
                base.OnPropertyChanged(nameof(CanCompare));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failure is not reported if the user has moved on to another profile.
            if (generation == _linkGeneration) ReportConfigurationError(Text.Comparison_ManifestImport.Manifest_SaveManifestProfileAsync_ProfileCouldNotBe_Text + exception.Message);
        }
        finally { _saveGate.Release(); }
        if (generation != _linkGeneration || token.IsCancellationRequested || _disposing) return;
        var previous = _manifestSnapshotProfile;
        // When only the name or removal mode changed, the cached snapshot is patched and the
        // comparison is not rerun. A null check time counts as unchanged.
        if (_session is not null && previous is not null && profile.ManifestPath == previous.ManifestPath && profile.Mode == previous.Mode &&
            profile.Coverage == previous.Coverage && profile.AmbiguousAlgorithm == previous.AmbiguousAlgorithm && profile.TimeSource == previous.TimeSource &&
            (profile.CheckTimeUtc is null || profile.CheckTimeUtc == previous.CheckTimeUtc) && profile.Mappings.SequenceEqual(previous.Mappings))
            _manifestSnapshotProfile = previous with { Name = profile.Name, RemovalMode = profile.RemovalMode };
        else await RefreshSavedConfigurationAsync(preserveView: true);
    }

    private async Task DeleteManifestProfileAsync()
    {
        var selected = SelectedManifestProfile;
        if (selected is null) return;
        if (!await GetPeerInteraction().ConfirmAsync(Text.Comparison_ManifestImport.Manifest_DeleteManifestProfileAsync_DeleteImportProfile_Text,
            new UserDialogContent(string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ManifestImport.Manifest_DeleteManifestProfileAsync_DeleteImportedEvidenceAnd_Text, selected.Profile.Name)),
            Text.Comparison_ManifestImport.Manifest_DeleteManifestProfileAsync_DeleteProfile_Text, Text.Comparison_ManifestImport.Manifest_DeleteManifestProfileAsync_Cancel_Text)) return;
        // Pending and running saves are stopped or awaited first, since a save appends its profile
        // and would write the deleted profile back after this rewrite.
        _saveDelay?.Cancel();
        await Task.WhenAll(_configurationSaves);
        var profiles = ManifestProfiles.Where(choice => choice.Id != selected.Id).Select(choice => choice.Profile).ToArray();
        if (_saveManifestProfiles is not null) await _saveManifestProfiles(profiles);
        _loadingSelection = true;
        // The list is rewritten before the local choice is removed, and First throws if the choice
        // is already gone.
        ManifestProfiles.Remove(ManifestProfiles.First(choice => choice.Id == selected.Id));
        SelectedManifestProfile = null;
        HasPendingConfigurationChanges = false;
        _loadingSelection = false;
        // After deletion the editor always starts a fresh draft.
        BeginManifestProfile();
    }
}
