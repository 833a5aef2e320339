/*
 * These partial hooks react to property changes on the comparison workbench and keep its
 * configuration, comparison and derived UI state in step. Switching manifest profiles runs in two
 * phases: the changing hook flushes pending edits while the old profile is still selected, then
 * the changed hook cancels any comparison and loads the new profile's fields under the
 * _loadingSelection guard. After loading it clears the pending-changes flag and, once initialized,
 * starts a refresh that is tracked as a configuration save. Field hooks mark the peer
 * configuration dirty with a delay, and busy or selection changes re-raise the properties that
 * depend on them.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    partial void OnSelectedManifestProfileChanging(ManifestProfileChoice value)
    {
        // A profile load sets this guard, so a selection change made during loading does not flush
        // again.
        if (_loadingSelection)
        {
            return;
        }

        FlushPendingConfiguration();
        // The link generation counter advances on each profile switch that is not part of a load.
        _linkGeneration++;
    }

    partial void OnSelectedManifestProfileChanged(ManifestProfileChoice value)
    {
        if (_loadingSelection || value is null)
        {
            return;
        }

        // Any running comparison is cancelled before the fields it depends on are overwritten.
        CancelComparison();
        // While this is set, the field hooks triggered below skip their guarded work, for example
        // the manifest path warning.
        _loadingSelection = true;
        var profile = value.Profile;
        _manifestDraftId = profile.Id;
        LinkName = profile.Name;
        ManifestPath = profile.ManifestPath;
        // The index order is fixed by the mode choices: 0 imports external results, 1 imports
        // saved checksums, and any other mode maps to 2.
        SyncModeIndex = profile.Mode switch
        {
            ManifestImportMode.ImportSavedChecksums => 1,
            ManifestImportMode.ImportExternalResults => 0,
            _ => 2
        };
        var coverageIndex = Array.FindIndex(CoverageChoices, choice => choice.Coverage == profile.Coverage);
        // An unknown coverage falls back to the last choice; with three choices that is index 2.
        ManifestCoverageIndex = coverageIndex >= 0 ? coverageIndex : CoverageChoices.Length - 1;
        _manifestTimeOverride = profile.CheckTimeUtc;
        _manifestTimeSource = profile.TimeSource;
        DeletePermanently = profile.RemovalMode == ArchiveDeleteMode.Permanent;
        // The indexes follow ManifestAlgorithmOptions: Sha256 maps to 1 and Blake3 to 2. Any other
        // algorithm falls back to index 0.
        ManifestAlgorithmIndex = profile.AmbiguousAlgorithm switch
        {
            FileDigestAlgorithm.Sha256 => 1,
            FileDigestAlgorithm.Blake3 => 2,
            _ => 0
        };
        // Mappings are replaced, not merged, so the rows exactly match the profile's list.
        ClearMappings();
        foreach (var row in profile.Mappings)
        {
            AddMappingRow(new OrderedPathMappingRowViewModel(row.Id, row.SourcePrefix, row.TargetPrefix));
        }

        // This reset comes after every assignment above, because those assignments have already
        // run the dirty-marking hooks.
        HasPendingConfigurationChanges = false;
        ConfigurationStatus = Text.Comparison_ManifestImport.Manifest_OnSelectedManifestProfileChanged_Saved_ConfigurationStatus;
        ConfigurationError = "";
        _loadingSelection = false;
        _manifestDefaultFilter = true;
        OnPropertyChanged(nameof(CanCompare));
        // The warning flag is set here because the manifest path hook suppressed it while the
        // guard was on.
        _manifestSourceWarningPending = true;
        if (_initialized)
        {
            // Before initialization the fields are loaded without starting a refresh.
            TrackConfigurationSave(RefreshManifestComparisonAsync(false, true));
        }
    }

    partial void OnManifestPathChanged(string value)
    {
        if (!_loadingSelection)
        {
            _manifestSourceWarningPending = true;
        }
        // Path and name edits wait 800 ms before marking the configuration dirty, while choice
        // fields wait 300 ms.
        MarkPeerConfigurationDirty(delayMilliseconds: 800);
    }
    partial void OnManifestCoverageIndexChanged(int value)
    {
        _manifestDefaultFilter = true;
        MarkPeerConfigurationDirty(delayMilliseconds: 300);
    }

    partial void OnManifestAlgorithmIndexChanged(int value)
    {
        MarkPeerConfigurationDirty(delayMilliseconds: 300);
    }

    partial void OnSelectedLinkChanging(PeerLinkChoiceViewModel? oldValue, PeerLinkChoiceViewModel? newValue)
    {
        // Pending edits are flushed while the old link is still selected.
        if (_initialized && !_loadingSelection)
        {
            FlushPendingConfiguration();
        }
    }

    partial void OnSelectedLinkChanged(PeerLinkChoiceViewModel? value)
    {
        if (_initialized && !_loadingSelection)
        {
            LoadLinkAsync(value);
        }
        // Availability is re-raised even when the link load is skipped.
        NotifyAvailability();
    }

    partial void OnLeftArchiveChanged(PeerArchiveChoiceViewModel? value)
    {
        OnPropertyChanged(nameof(FolderSideTooltip));
        OnPropertyChanged(nameof(BulkActions));
        MarkPeerConfigurationDirty(delayMilliseconds: 300);
    }

    partial void OnRightArchiveChanged(PeerArchiveChoiceViewModel? value)
    {
        OnPropertyChanged(nameof(FolderSideTooltip));
        OnPropertyChanged(nameof(BulkActions));
        MarkPeerConfigurationDirty(delayMilliseconds: 300);
    }

    partial void OnSelectedMappingChanged(OrderedPathMappingRowViewModel? value)
    {
        NotifyAvailability();
    }
    partial void OnSelectedResultChanged(ComparisonRowViewModel? value)
    {
        OnPropertyChanged(nameof(ShowSingleFileDetails));
        OnPropertyChanged(nameof(ShowSelectionSummary));
        OnPropertyChanged(nameof(ShowSingleFileDetails));
        foreach (var property in new[] { nameof(HasSelectedResult), nameof(CanFindMissingCounterpart), nameof(ShowFindMissingCounterpart) }) OnPropertyChanged(property);
        NotifyComparisonDetails();
        NotifyDesiredVersionAvailability();
    }

    partial void OnLinkNameChanged(string value) => MarkPeerConfigurationDirty(delayMilliseconds: 800);
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasFilters));
        // No delayed search starts while _changingQuery is set.
        if (!_changingQuery)
        {
            SearchAfterDelayAsync();
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyAvailability();
        NotifyPaging();
        NotifyFolderScope();
        // Each busy change re-raises paging, folder scope and editability along with availability.
        OnPropertyChanged(nameof(CanEditConfiguration));
    }
}
