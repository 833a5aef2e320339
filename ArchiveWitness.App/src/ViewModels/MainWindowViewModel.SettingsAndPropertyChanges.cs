/*
 * Reacts to settings and observable-property changes for the main window. Loaded or edited
 * settings flow into effective per-archive read behaviour, file-list refreshes and an optional
 * prompt to fill missing checksums. The partial On…Changed hooks are CommunityToolkit.Mvvm
 * observable-property callbacks. They reset paging, bump generation counters, raise dependent
 * notifications and start refreshes. Several async calls in these hooks are started without being
 * awaited, so the hooks return at once.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static ArchiveWitness.App.Text.App_Settings;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Applies settings edits that take effect at once. A changed read-gently default is pushed
    /// into each archive that inherits the global read policy. A changed digest policy reloads the
    /// file list.
    /// </summary>
    private async Task ApplyChangedImmediateInheritedDefaultsAsync(
        ApplicationSettings previous,
        ApplicationSettings current)
    {
        var digestPolicyChanged = !DigestPoliciesEqual(
        previous.DefaultDigestPolicy,
        current.DefaultDigestPolicy);
        if (previous.DefaultReadGently != current.DefaultReadGently)
        {
            // Archives without a Catalog, or with their own read policy, are skipped and keep
            // their current effective value.
            foreach (var archive in Archives.Where(candidate =>
                candidate.Catalog is not null &&
                current.UsesGlobalReadPolicy(candidate.Catalog.Id)))
            {
                archive.SetEffectiveReadGently(current.DefaultReadGently);
            }
        }

        if (digestPolicyChanged)
        {
            // The reload starts at the first page. The selected file id and a new array of the
            // selected ids are passed to RefreshFilesAsync.
            _fileResultPageIndex = 0;
            await RefreshFilesAsync(
                SelectedFile?.Id,
                [.. _selectedFiles.Select(static file => file.Id)]);
        }
    }

    /// <summary>
    /// Runs only for online archives that use the global digest policy. The user is asked once, and
    /// on the primary choice one fill operation is run for each archive.
    /// </summary>
    private async Task OfferToFillInheritedDigestPoliciesAsync(ApplicationSettings settings)
    {
        var archives = await _catalogStore.GetArchivesAsync();
        var inherited = archives
            .Where(archive => settings.UsesGlobalDigestPolicy(archive.Id) && archive.IsOnline)
            .ToArray();
        // When no archive qualifies, no dialog is shown.
        if (inherited.Length == 0)
        {
            return;
        }

        // The second format argument adds a plural suffix for counts other than one: 1 gives an
        // empty string, and 3 gives the S text.
        var choice = await _interaction.ConfirmContentReadAsync(
                Settings_OfferToFillInheritedDigestPoliciesAsync_FillMissingChecksumValues_Text,
                new UserDialogContent(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Settings_OfferToFillInheritedDigestPoliciesAsync_TheGlobalChecksumSettings_Text,
                        inherited.Length,
                        inherited.Length == 1 ? string.Empty : Settings_OfferToFillInheritedDigestPoliciesAsync_S_Text),
                    Settings_OfferToFillInheritedDigestPoliciesAsync_EachSuccessfulFillMust_Text),
                Settings_OfferToFillInheritedDigestPoliciesAsync_SaveAndFillNow_Text,
                Settings_OfferToFillInheritedDigestPoliciesAsync_SaveForLater_Text);
        // Any result other than the primary button leaves every archive untouched.
        if (!choice.PrimarySelected)
        {
            return;
        }

        foreach (var archive in inherited)
        {
            // Every file is hashed, unchanged metadata is not skipped and successful reads are
            // approved. The read is limited to configured files that lack digest references, and
            // recovery mode follows the user's dialog choice.
            var options = new ArchiveScanOptions(
                HashingOptions.Default,
                HashFiles: true,
                SkipFilesWhoseMetadataIsUnchanged: false,
                ApproveSuccessfulReads: true,
                ContentReadScope: ArchiveContentReadScope.ConfiguredFilesMissingDigestReferences,
                RecoveryMode: choice.UseRecoveryMode);
            // Each operation is awaited before the next starts, so archives are processed in the
            // order of the inherited array.
            await RunArchiveOperationAsync(
                    archive,
                    options,
                    Settings_OfferToFillInheritedDigestPoliciesAsync_FillMissingChecksumValues_Text_Variant2,
                    afterCompletion: null);
        }
    }

    /// <summary>
    /// Both policies are normalized first, so differences that normalization removes do not count.
    /// Rules must match element by element and in the same order.
    /// </summary>
    private static bool FileScopePoliciesEqual(
        FileScopePolicy left,
        FileScopePolicy right)
    {
        var normalizedLeft = left.Normalize();
        var normalizedRight = right.Normalize();
        return normalizedLeft.DefaultTreatment == normalizedRight.DefaultTreatment &&
            normalizedLeft.Rules.SequenceEqual(
                normalizedRight.Rules);
    }

    /// <summary>
    /// Primary algorithm, preference mode and the ordered list of all algorithms must match after
    /// normalization. Two policies differing only in algorithm order are therefore unequal unless
    /// Normalize reorders them.
    /// </summary>
    private static bool DigestPoliciesEqual(
        DigestAlgorithmPolicy left,
        DigestAlgorithmPolicy right)
    {
        var normalizedLeft = left.Normalize();
        var normalizedRight = right.Normalize();
        return normalizedLeft.Primary == normalizedRight.Primary &&
            normalizedLeft.PreferenceMode == normalizedRight.PreferenceMode &&
            normalizedLeft.AllAlgorithms.SequenceEqual(
                normalizedRight.AllAlgorithms);
    }
    [RelayCommand]
    private Task ShowProductHelpAsync()
    {
        return _interaction.OpenProductHelpAsync();
    }

    /// <summary>
    /// With no settings store, defaults are used without any message. Storage, access, JSON and
    /// NotSupported failures fall back to defaults and show the error text. Other exceptions
    /// propagate, so the workspace flags below are not applied.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        if (_settingsStore is null)
        {
            _settings = ApplicationSettings.Defaults;
            return;
        }

        try
        {
            _settings = (await _settingsStore.LoadAsync()).Normalize();
        }
        catch (Exception exception) when (IsSettingsStorageException(exception))
        {
            _settings = ApplicationSettings.Defaults;
            await _interaction.ShowMessageAsync(
                    Settings_LoadSettingsAsync_SettingsCouldNotBe_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Settings_LoadSettingsAsync_ArchiveWitnessWillUse_Text,
                        exception.Message));
        }

        // The generated change hooks run only when these values differ from the current ones. When
        // they do, visible jobs are refreshed and the preference is saved back.
        HideCompletedJobs = _settings.Workspace.HideCompletedJobs;
        ShowOnlyActiveArchiveJobs = _settings.Workspace.ShowOnlyActiveArchiveJobs;
        NotifySettingsChanged();
    }

    private static bool IsSettingsStorageException(Exception exception)
    {
        return exception is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or NotSupportedException;
    }

    /// <summary>
    /// Raises change notifications for the properties derived from _settings so bindings read the
    /// new values.
    /// </summary>
    private void NotifySettingsChanged()
    {
        OnPropertyChanged(nameof(CurrentSettings));
        NotifyDisplayPreferencesChanged();
        OnPropertyChanged(nameof(ArchivesPanePinnedOpen));
        OnPropertyChanged(nameof(InspectorPaneExpanded));
        OnPropertyChanged(nameof(ArchivesPaneWidth));
        OnPropertyChanged(nameof(InspectorPaneWidth));
        OnPropertyChanged(nameof(HideCompletedJobs));
        OnPropertyChanged(nameof(ShowOnlyActiveArchiveJobs));
        OnPropertyChanged(nameof(FileTablePageSize));
    }

    /// <summary>
    /// In Automatic mode the algorithm name is placed into the Automatic format text; otherwise the
    /// plain name is returned.
    /// </summary>
    private static string FormatPreference(DigestAlgorithmPolicy policy)
    {
        return policy.PreferenceMode == DigestPreferenceMode.Automatic
            ? string.Format(
                CultureInfo.CurrentCulture,
                Settings_FormatPreference_Automatic_Text,
                FormatAlgorithm(policy.Primary))
            : FormatAlgorithm(policy.Primary);
    }

    partial void OnSelectedRestoreCandidateChanged(ArchiveRestoreCandidateChoice? value)
    {
        NotifyRestoreInspectorActions();
    }

    /// <summary>
    /// On each edit the paging and matching selection are reset, any running search is cancelled
    /// and a delayed refresh is started. Each edit gets a new generation number, so typing "ab"
    /// yields two consecutive values. The cancellation source is read with Volatile.Read.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));
        _fileResultPageIndex = 0;
        ClearAllMatchingSelection();
        var generation = ++_searchGeneration;
        Volatile.Read(ref _fileSearchCancellation)?.Cancel();
        RefreshAfterSearchDelayAsync(generation);
    }

    partial void OnIsLoadingFilePageChanged(bool value)
    {
        NotifyFilePageNavigationChanged();
        NotifyLogicalSelectionChanged();
    }

    partial void OnFileJumpTargetTextChanged(string value)
    {
        JumpToFileRecordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The header and job list always update. When _suppressSelectedArchiveRefresh is set, the file
    /// view, saved selection and file list are left as they are.
    /// </summary>
    partial void OnSelectedArchiveChanged(ArchiveListItemViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedArchiveHeaderText));
        RefreshVisibleJobs();
        if (!_suppressSelectedArchiveRefresh)
        {
            NotifyDisplayPreferencesChanged();
            ClearFilePresentation();
            PersistSelectedArchiveAsync(value?.Id);
            _fileResultPageIndex = 0;
            RefreshFilesAsync(null, null);
            if (value?.Catalog is not null)
            {
                // Only archives that have a Catalog get the offer to locate an unavailable
                // archive.
                OfferToLocateUnavailableArchiveAsync(value, false);
            }
        }
    }

    partial void OnSelectedFileChanged(FileRowViewModel? value)
    {
        // Each selection increments the counter, so a media refresh started for an earlier file
        // carries an older number. The placeholder reads Never when nothing is selected and
        // Loading otherwise.
        var generation = ++_selectedInspectorDetailsGeneration;
        SelectedFileLastMediaTest = value is null
            ? Main_FileInspector.OnSelectedFileChanged_Never_Text
            : Main_FileInspector.OnSelectedFileChanged_Loading_Text;
        StartSelectedFileMediaRefresh(value, generation);
        OnPropertyChanged(nameof(CanCopyApprovedHash));
        OnPropertyChanged(nameof(CanCopyCurrentHash));
        OnPropertyChanged(nameof(ApprovedHashCopyTooltip));
        OnPropertyChanged(nameof(CurrentHashCopyTooltip));
    }

    partial void OnIsBusyChanged(bool value)
    {
        RefreshOperationQueueContext();
        // The queue is processed only when the busy state turns false.
        if (!value)
        {
            ProcessOperationQueueAsync();
        }
    }

    partial void OnHideCompletedJobsChanged(bool value)
    {
        RefreshVisibleJobs();
        SaveHideCompletedJobsPreferenceAsync(value);
    }

    /// <summary>
    /// Refreshes the visible jobs and saves the preference, following the same pattern as the
    /// hide-completed toggle.
    /// </summary>
    partial void OnShowOnlyActiveArchiveJobsChanged(bool value)
    {
        RefreshVisibleJobs();
        SaveShowOnlyActiveArchiveJobsPreferenceAsync(value);
    }
}
