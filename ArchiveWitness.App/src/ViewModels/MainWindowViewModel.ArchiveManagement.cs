/*
 * Manages archive roots for the main window: pointing an existing archive at a moved folder,
 * registering a new archive as a tracked job, checking every stored root at startup, and retrying
 * or locating roots that are offline. Registration takes two calls: CreateArchiveRegistration
 * builds a PendingArchiveRegistration holding normalized policies and a cancellable job row, then
 * CompleteArchiveRegistrationAsync probes the root, stores the archive and its policies, runs a
 * file listing, adopts the inventory and chooses what follows from the expected-file count.
 * Reconnection checks the chosen folder against the other archives and against the stored volume
 * identity before it queues the change. Startup checks and retries write root-state changes back
 * to the catalog and reload the archive list.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace ArchiveWitness.App.ViewModels;
public sealed partial class MainWindowViewModel
{
    public async Task ReconnectArchiveAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An item without a catalog has nothing to reconnect, so the method returns without
        // showing a dialog.
        if (item.Catalog is null) return;
        // The picker opens at the suggested root if one is known, otherwise at the root itself
        // when online, or at its parent when offline. For example, "D:\Photos\" is trimmed to
        // "D:\Photos" and opens at "D:\"; without the trim, GetDirectoryName would return
        // "D:\Photos" itself.
        var selectedPath = await _interaction.PickFolderAsync(
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ChooseTheArchiveS_Text,
            item.SuggestedRootPath ?? (item.IsOnline ? item.RootPath : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(item.RootPath))));
        if (string.IsNullOrWhiteSpace(selectedPath)) return;
        // GetFullPath canonicalizes a relative or dotted path before it is checked for existence
        // and compared with other roots.
        var fullPath = await Task.Run(() => Path.GetFullPath(selectedPath));
        if (!Directory.Exists(fullPath))
        {
            await _interaction.ShowMessageAsync(
                Main_Archives.ArchiveManagement_ReconnectArchiveAsync_FolderUnavailable_Text,
                string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_ReconnectArchiveAsync_TheSelectedArchiveFolder_Text, fullPath));
            return;
        }
        // The archive being reconnected is excluded, so choosing its current root again is not a
        // conflict; other roots are matched by ordinal, case-insensitive comparison.
        var conflictingArchive = Archives.FirstOrDefault(candidate =>
            !candidate.Id.Equals(item.Id) && string.Equals(candidate.RootPath, fullPath, StringComparison.OrdinalIgnoreCase));
        if (conflictingArchive is not null)
        {
            await _interaction.ShowMessageAsync(
                Main_Archives.ArchiveManagement_ReconnectArchiveAsync_FolderAlreadyUsedBy_Text,
                string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ThatFolderAlreadyBelongs_Text,
                    conflictingArchive.Name, fullPath));
            return;
        }
        // Network paths skip the volume identity lookup, so candidateIdentity stays null for them.
        var candidateIsNetworkPath = WindowsVolumeIdentity.IsNetworkPath(fullPath);
        var candidateIdentity = candidateIsNetworkPath ? null
            : await Task.Run(() => WindowsVolumeIdentity.TryGet(fullPath));
        // On Windows, a local folder whose volume identity cannot be read stops the reconnect. On
        // other systems a missing identity falls through and is treated as unknown below.
        if (OperatingSystem.IsWindows() && !candidateIsNetworkPath && string.IsNullOrWhiteSpace(candidateIdentity))
        {
            await _interaction.ShowMessageAsync(
                Main_Archives.ArchiveManagement_ReconnectArchiveAsync_StorageVolumeCouldNot_Text,
                new UserDialogContent(
                    Main_Archives.ArchiveManagement_ReconnectArchiveAsync_WindowsCouldNotConfirm_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Main_Archives.ArchiveManagement_ReconnectArchiveAsync_SelectedFolder_Text,
                        fullPath)));
            return;
        }
        // Same volume only when both identities are known and equal, ignoring case.
        var sameStorageVolume = item.Catalog.VolumeIdentity is not null
            && candidateIdentity is not null
            && string.Equals(item.Catalog.VolumeIdentity, candidateIdentity, StringComparison.OrdinalIgnoreCase);
        // Unknown when either side lacks an identity. A network path always lands here because its
        // candidate identity is null.
        var containingVolumeUnknown = item.Catalog.VolumeIdentity is null || candidateIdentity is null;
        // Message precedence is same volume, then network, then unknown, and only then the warning
        // that the volumes differ.
        var storageMessage = sameStorageVolume
            ? Main_Archives.ArchiveManagement_ReconnectArchiveAsync_WindowsConfirmsThisIs_Text
            : candidateIsNetworkPath
                ? Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ThisNetworkArchiveIs_Text
                : containingVolumeUnknown
                    ? Main_Archives.ArchiveManagement_ReconnectArchiveAsync_WindowsCannotConfirmThe_Text
                    : Main_Archives.ArchiveManagement_ReconnectArchiveAsync_WarningWindowsReportsThat_Text;
        var reconfirmation = new UserDialogContent(
            string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ChangeWhereArchiveWitness_Text,
                item.RootPath, fullPath, storageMessage),
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ArchiveWitnessComparesThe_Text);
        // A plain confirmation is enough when the volume matches or cannot be checked. Only when
        // both identities are known and differ (stored "A", candidate "B") must the user type the
        // archive name through ConfirmTypedAsync.
        var confirmed = sameStorageVolume || containingVolumeUnknown
            ? await _interaction.ConfirmAsync(
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectArchive_Text_Variant2,
            reconfirmation, Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectArchive_Text,
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_Cancel_Text)
            : await _interaction.ConfirmTypedAsync(
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectToADifferent_Text,
            reconfirmation, item.Name, Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectArchive_Text);
        if (!confirmed) return;
        // The id is captured now so the queued delegate does not read the item later.
        var archiveId = item.Catalog.Id;
        // The queued work gets the new path and identity. Its resource keys cover both the old
        // storage (current root and stored identity) and the new one.
        QueueOperation(
            string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectArchive_Text_Variant3, item.Name),
            [archiveId], OperationFacts.Inventory, OperationFacts.None,
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_UpdatingTheReviewedArchive_Text,
            (job, token) => AnnotateInterruptedMissingArchiveReconnectionJobAsync(job, archiveId, fullPath,
                candidateIdentity, token),
            operationKind: "legacy.in-session",
            definitionJson: "{}",
            resourceKeys: new[]
            {
                GetStorageResourceKey(item.RootPath, item.Catalog.VolumeIdentity),
                GetStorageResourceKey(fullPath, candidateIdentity)
            });
    }
    /// <summary>
    /// Only builds the in-memory registration and its job row with a fresh CancellationTokenSource,
    /// and records notes about the folder and the planned first read. Nothing is persisted until
    /// CompleteArchiveRegistrationAsync runs.
    /// </summary>
    private PendingArchiveRegistration CreateArchiveRegistration(
        ArchiveCatalog archive, bool initializeAfterInventory, bool useRecoveryMode,
        DigestAlgorithmPolicy digestPolicy, FileScopePolicy fileScopePolicy,
        bool useGlobalDigestPolicy, bool useGlobalFileScopePolicy, bool useGlobalReadPolicy,
        bool? startupRefreshOverride, bool? openWriteOverride = null)
    {
        var cancellation = new CancellationTokenSource();
        var job = new JobRowViewModel(
            string.Format(CultureInfo.CurrentCulture, Main_Archives.ArchiveManagement_CreateArchiveRegistration_RegisterArchive_name, archive.Name), cancellation, true, _jobLogDirectory);
        job.RecordNote(
            string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_CreateArchiveRegistration_ArchiveFolder_Text, archive.RootPath));
        // Three notes are possible: a first full read in recovery mode, a first full read without
        // it, or a listing only when initializeAfterInventory is false.
        job.RecordNote(initializeAfterInventory
            ? useRecoveryMode
                ? Main_Archives.ArchiveManagement_CreateArchiveRegistration_AFirstFullRead_Text
                : Main_Archives.ArchiveManagement_CreateArchiveRegistration_AFirstFullRead_Text_Variant2
            : Main_Archives.ArchiveManagement_CreateArchiveRegistration_RegistrationWillListFiles_Text);
        // Both policies are normalized here, so later saves and notes use the normalized form.
        return new PendingArchiveRegistration(
            archive, initializeAfterInventory, useRecoveryMode,
            digestPolicy.Normalize(), fileScopePolicy.Normalize(),
            useGlobalDigestPolicy, useGlobalFileScopePolicy, useGlobalReadPolicy, startupRefreshOverride, job, openWriteOverride);
    }
    private async Task CompleteArchiveRegistrationAsync(PendingArchiveRegistration registration)
    {
        var archive = registration.Archive;
        var registrationJob = registration.Job;
        try
        {
            // The root is probed before anything is written. If it is unavailable, the IOException
            // is caught below as FAILED and the archive is never stored.
            var identityProbe = await ArchiveRootIdentityProbe.ProbeAsync(
                archive, registrationJob.Cancellation.Token);
            if (!identityProbe.IsAvailable)
            {
                throw new IOException(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ArchiveRegistrationStoppedBecause_Text,
                    identityProbe.Message));
            }
            // The archive row is written first; the inheritance flags and per-archive policies
            // saved next are keyed by its id.
            await _catalogStore.UpsertArchiveAsync(archive, registrationJob.Cancellation.Token);
            await SaveNewArchivePolicyInheritanceAsync(
                archive.Id, registration.UseGlobalDigestPolicy, registration.UseGlobalFileScopePolicy,
                registration.UseGlobalReadPolicy, registration.StartupRefreshOverride, registrationJob.Cancellation.Token,
                registration.OpenWriteOverride);
            // The digest policy is saved and noted only when the catalog store also implements
            // IFileDigestStore; otherwise it is skipped silently. The file-scope policy below
            // follows the same rule with IFileScopeStore.
            if (_catalogStore is IFileDigestStore digestPolicyStore)
            {
                await digestPolicyStore.SetArchiveHashPolicyAsync(
                    archive.Id, registration.DigestPolicy, _clock.UtcNow, registrationJob.Cancellation.Token);
                registrationJob.RecordNote(
                    string.Format(CultureInfo.CurrentCulture,
                        Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ChecksumSettingsSavedShown_Text,
                        FormatPreference(registration.DigestPolicy),
                        string.Join(", ", registration.DigestPolicy.AllAlgorithms.Select(FormatAlgorithm))));
            }
            if (_catalogStore is IFileScopeStore fileScopeStore)
            {
                await fileScopeStore.SetArchiveFileScopePolicyAsync(
                    archive.Id, registration.FileScopePolicy, _clock.UtcNow, registrationJob.Cancellation.Token);
                registrationJob.RecordNote(
                    string.Format(CultureInfo.CurrentCulture,
                        Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_FileScopeSaved_Text,
                        FormatFileScopeSummary(registration.FileScopePolicy)));
            }
            // Reloads so the new archive is in the list before the listing stage runs.
            await ReloadArchivesAsync(archive.Id, false, null, false,
                true);
            registrationJob.RecordNote(Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ArchiveAddedStartingThe_Text);
            // The first stage is a refresh marked as a registration listing. Its FailedFiles
            // decides whether the job ends with errors.
            var inventorySummary = await RunRegistrationStageAsync(
                archive,
                ArchiveScanOptions.Refresh with { RegistrationListing = true },
                Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_FirstFileListing_Text,
                registrationJob);
            // adopted is a count used in the message, where 1 takes the singular form.
            var adopted = await _catalogStore.AdoptCurrentInventoryAsync(
                archive.Id, _clock.UtcNow, registrationJob.Cancellation.Token);
            await ReloadArchivesAsync(archive.Id, false, null, false,
                true);
            var statistics = await _catalogStore.GetArchiveStatisticsAsync(
                archive.Id, registrationJob.Cancellation.Token);
            // The expected files still lacking a reference choose among three endings: none, a
            // full read now, or deferred reading.
            var expectedFiles = statistics.ExpectedFilesWithoutReference;
            var failedListingItems = inventorySummary.FailedFiles;
            var adoptedMessage = string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_AddedLocationToThe_adoptedText,
                adopted, adopted == 1 ? string.Empty : Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_S_Text);
            // With zero expected files, registration ends here and no read is started.
            if (expectedFiles == 0)
            {
                var message = string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_AddedNoFilesNeed_message,
                    archive.Name, adoptedMessage);
                CompleteRegistrationJob(registrationJob, failedListingItems, message);
                StatusMessage = message;
            }
            else if (registration.InitializeAfterInventory)
            {
                // The registration job is completed before the initialization read starts, so that
                // read runs as its own operation using the recovery mode chosen at registration.
                var message = string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_AddedQueuedAFull_message,
                    archive.Name, adoptedMessage, expectedFiles, expectedFiles == 1 ? string.Empty : Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_S_Text);
                CompleteRegistrationJob(registrationJob, failedListingItems, message);
                registrationJob.RecordNote(Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_TheArchiveAndExpected_Text);
                StatusMessage = message;
                await RunArchiveOperationAsync(archive,
                    ArchiveScanOptions.InitializeArchive with { RecoveryMode = registration.UseRecoveryMode },
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_SaveChecksums_Text);
            }
            else
            {
                var message = string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_AddedFileContentsWere_deferred,
                    archive.Name, adoptedMessage, expectedFiles, expectedFiles == 1 ? string.Empty : Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_S_Text);
                CompleteRegistrationJob(registrationJob, failedListingItems, message);
                StatusMessage = message;
            }
            // If the reloaded list lacks the archive, selection and the file view are left
            // unchanged.
            var registeredArchive = Archives.FirstOrDefault(item => item.Id == archive.Id);
            if (registeredArchive is not null)
            {
                await PersistSelectedArchiveAsync(archive.Id);
                // The flag is raised only around the SelectedArchive assignment, and the finally
                // block clears it even if the setter throws. The page reset and the explicit
                // RefreshFilesAsync below take over the refresh.
                _suppressSelectedArchiveRefresh = true;
                try
                {
                    SelectedArchive = registeredArchive;
                }
                finally
                {
                    _suppressSelectedArchiveRefresh = false;
                }
                _fileResultPageIndex = 0;
                ClearAllMatchingSelection();
                await RefreshFilesAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so a cancelled job is marked
            // CANCELLED rather than FAILED.
            registrationJob.Complete("CANCELLED",
                string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ArchiveRegistrationWasCancelled_Text, archive.Name));
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ArchiveRegistrationCancelledFor_StatusMessage, archive.Name);
        }
        catch (Exception exception)
        {
            // Any other failure, including the IOException from an unavailable root, marks the job
            // FAILED with the exception text.
            registrationJob.Complete("FAILED", exception.Message);
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Main_Archives.ArchiveManagement_CompleteArchiveRegistrationAsync_ArchiveRegistrationFailedFor_StatusMessage, archive.Name);
        }
    }
    /// <summary>
    /// Resolves the archive's effective settings and lets them replace the hashing, read-gently and
    /// file-scope values in the given options, then runs one scan and records a summary note on the
    /// job.
    /// </summary>
    private async Task<ArchiveScanSummary> RunRegistrationStageAsync(
        ArchiveCatalog archive, ArchiveScanOptions options, string stageName, JobRowViewModel registrationJob)
    {
        registrationJob.RecordNote(string.Format(CultureInfo.CurrentCulture, Main_Archives.ArchiveManagement_RunRegistrationStageAsync_Started_Text, stageName));
        var settings = await _archiveSettingsResolver.ResolveAsync(
            archive, options.RecoveryMode, registrationJob.Cancellation.Token);
        options = options with
        {
            Hashing = settings.Hashing,
            RecoveryMode = settings.ReadGently,
            FileScopePolicy = settings.FileScopePolicy
        };
        // The resumable scanner is used only for hashing runs and only when the scan service
        // implements IResumableArchiveScanService. It takes the job id as an argument, while the
        // plain scanner gets it through PresentationJobId.
        var resumableScanner = options.HashFiles
            ? _archiveScanService as IResumableArchiveScanService
            : null;
        ArchiveScanSummary summary;
        // The progress reporter is disposed asynchronously after the scan finishes or throws.
        await using (var progress = CreateArchiveScanProgress(registrationJob.Report))
        {
            summary = resumableScanner is null
                ? await Task.Run(() => _archiveScanService.ScanAsync(
                    archive,
                    options with { PresentationJobId = registrationJob.Id },
                    progress, registrationJob.Cancellation.Token), registrationJob.Cancellation.Token)
                : await Task.Run(() => resumableScanner.ScanAsync(
                    registrationJob.Id,
                    archive,
                    options,
                    progress, registrationJob.Cancellation.Token), registrationJob.Cancellation.Token);
        }
        // Empty when there are no inventory warnings. With uncertain paths, their count is
        // reported (2 gives the plural suffix); otherwise a generic warning is used.
        var issueSummary = summary.InventoryWarnings == 0 ? string.Empty
            : summary.UncertainPaths > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    Main_Archives.ArchiveManagement_RunRegistrationStageAsync_ArchiveWitnessCouldNot_Text,
                    summary.UncertainPaths,
                    summary.UncertainPaths == 1 ? string.Empty : Main_Archives.ArchiveManagement_RunRegistrationStageAsync_S_Text)
                : Main_Archives.ArchiveManagement_RunRegistrationStageAsync_SomeFileOrFolder_Text;
        // Hashing runs report hashed, auto-approved and failed counts. Listing runs report
        // discovered, new, metadata-changed, missing and failed counts.
        var message = options.HashFiles
            ? string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_RunRegistrationStageAsync_FinishedReadFileSaved_Text, stageName,
                summary.HashedFiles, summary.HashedFiles == 1 ? string.Empty : Main_Archives.ArchiveManagement_RunRegistrationStageAsync_S_Text,
                summary.AutoApprovedFiles, summary.FailedFiles, issueSummary)
            : string.Format(CultureInfo.CurrentCulture,
                Main_Archives.ArchiveManagement_RunRegistrationStageAsync_FinishedDiscoveredFileNew_Text,
                stageName, summary.DiscoveredFiles, summary.DiscoveredFiles == 1 ? string.Empty : Main_Archives.ArchiveManagement_RunRegistrationStageAsync_S_Text, summary.NewFiles,
                summary.MetadataChangedFiles, summary.MissingFiles, summary.FailedFiles, issueSummary);
        registrationJob.RecordNote(message);
        return summary;
    }
    private static void CompleteRegistrationJob(JobRowViewModel job, long failedFiles, string message)
    {
        // Any failed file, even one, turns the status into "COMPLETED WITH ERRORS"; the message is
        // the same either way.
        job.Complete(failedFiles == 0 ? "COMPLETED" : "COMPLETED WITH ERRORS", message);
    }

    public async Task ValidateArchiveIdentitiesAtStartupAsync()
    {
        // Runs only when the license allows removable volumes and the system is Windows.
        if (!_licenseGate.GetDecision(LicenseCapability.RemovableVolumes).IsAllowed || !OperatingSystem.IsWindows()) return;
        var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
        if (archives.Count == 0) return;
        // Every root is probed concurrently. Task.WhenAll keeps input order, so probes[index]
        // belongs to archives[index].
        var probes = await Task.WhenAll(archives.Select(archive =>
            ArchiveRootIdentityProbe.ProbeAsync(archive, CancellationToken.None)));
        var changed = false;
        for (var index = 0; index < archives.Count; index++)
        {
            var archive = archives[index];
            var probe = probes[index];
            var state = archive with
            {
                IsOnline = probe.IsAvailable, RootState = probe.RootState,
                SuggestedRootPath = probe.SuggestedRootPath
            };
            // Only archives whose availability, root state or suggested root changed are written;
            // a suggested root that differs only in case is not a change.
            if (state.IsOnline != archive.IsOnline || state.RootState != archive.RootState
                || !string.Equals(state.SuggestedRootPath, archive.SuggestedRootPath, StringComparison.OrdinalIgnoreCase))
            {
                // Write access for a changed archive is disabled before its new state is stored.
                _writeAccess?.Disable(archive.Id);
                // Without an archive management service, the updated record is upserted directly
                // and the probe message is not saved.
                if (_archiveManagement is null)
                    await _catalogStore.UpsertArchiveAsync(state, CancellationToken.None);
                else
                    await _archiveManagement.SetRootStateAsync(
                        archive, state.RootState, state.SuggestedRootPath, _clock.UtcNow, probe.Message, CancellationToken.None);
                changed = true;
            }
        }
        // The list is reloaded once, and only if some archive changed.
        if (changed) await ReloadArchivesAsync();
    }
    public async Task OfferToLocateSelectedArchiveAsync()
    {
        // Only an archive with a catalog is offered. force is false here, while
        // RetryArchiveRootAsync passes true.
        if (SelectedArchive is { Catalog: not null } selected) await OfferToLocateUnavailableArchiveAsync(selected, force: false);
    }
    public async Task RetryArchiveRootAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null) return;
        var archiveId = item.Catalog.Id;
        // Availability is reconciled first, and the archive is then found again by id so the
        // online check uses the current list entry, not the item passed in.
        await ReconcileArchiveAvailabilityAsync();
        var current = Archives.FirstOrDefault(candidate => candidate.Id == archiveId);
        if (current?.Catalog is null) return;
        // An archive that is back online only gets a status message; one still offline gets the
        // locate offer with force set.
        if (current.IsOnline)
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Main_Archives.VolumeIdentity_RetryArchiveRootAsync_IsOnline_StatusMessage,
                current.Name);
        else await OfferToLocateUnavailableArchiveAsync(current, force: true);
    }
}
