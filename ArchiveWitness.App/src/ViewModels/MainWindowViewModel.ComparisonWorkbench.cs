/*
 * Builds the peer comparison workbench and runs the durable jobs it triggers: folder removals,
 * sync copies and sync checks. The workbench receives callbacks into this view model to save
 * settings, review removals, review copies and queue checks. A removal goes through a reviewed
 * plan, two dependency checks and a dialog, and then QueueRemovalOperation hands RunRemovalAsync
 * to QueueOperation together with the definition serialized as JSON. ResumeRemovalAsync and
 * ResumeSyncCopiesAsync deserialize that JSON, check the archives again and queue it onto the
 * existing job row. Settings changes replace the immutable _settings record and are saved only
 * when a settings store exists.
 */
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns null and sets StatusMessage when the license does not allow it, when there is no
    /// peer comparison store, or when fewer than two distinct archives exist. The checks run in
    /// that order, so a missing license is reported before missing storage.
    /// </summary>
    public ComparisonWorkbenchViewModel CreatePeerComparisonWorkbench(ArchiveListItemViewModel preferredArchive)
    {
        ArgumentNullException.ThrowIfNull(preferredArchive);
        if (!_licenseGate.GetDecision(LicenseCapability.PeerComparison).IsAllowed)
        {
            StatusMessage = Text.Comparison_ArchiveSync.PeerComparison_CreatePeerComparisonWorkbench_AnActiveLicenseIs_StatusMessage;
            return null;
        }
        if (_peerComparisonStore is null)
        {
            StatusMessage = Text.Comparison_ArchiveSync.PeerComparison_CreatePeerComparisonWorkbench_PeerComparisonStorageIs_StatusMessage;
            return null;
        }
        // Takes the catalogs from the archive rows, drops nulls, keeps the first catalog for each
        // Id and sorts them by name ignoring case. For example, three rows where two share one
        // catalog Id give two archives, which is enough to continue.
        ArchiveCatalog[] archives = Archives.Select(item => item.Catalog).Where(archive => archive is not null).DistinctBy(archive => archive.Id).OrderBy(archive => archive.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        if (archives.Length < 2)
        {
            StatusMessage = Text.Comparison_ArchiveSync.PeerComparison_CreatePeerComparisonWorkbench_RegisterAtLeastTwo_StatusMessage;
            return null;
        }
        // The suppression flag is passed as a value fixed at creation. The page size is passed as
        // a lambda, so later changes to _settings are still seen by the workbench.
        var workbench = new ComparisonWorkbenchViewModel(_peerComparisonStore, _clock, _interaction, archives, preferredArchive.Id, _settings.SuppressExactPeerMappingConfirmation, SaveExactMappingConfirmationPreferenceAsync, () => _settings.FileTablePageSize);
        // Each Configure call gives the workbench a callback into this view model. Copies and
        // checks also receive the IsWriteEnabledFor and IsArchiveContentAvailable predicates, so
        // it can test each archive itself.
        workbench.ConfigureWorkspace(_settings.ArchiveSyncWorkspace, SaveSyncWorkspaceAsync);
        workbench.ConfigurePeerDesiredVersionAuthority(QueuePeerDesiredVersionAsync);
        workbench.ConfigureFolderRemoval(ReviewFolderRemovalAsync);
        workbench.ConfigureSyncCopies(ReviewSyncCopiesAsync, IsWriteEnabledFor);
        workbench.ConfigureSyncChecks(ReviewSyncChecksAsync, IsArchiveContentAvailable);
        return workbench;
    }
    private async Task SaveExactMappingConfirmationPreferenceAsync(bool suppress)
    {
        // A `with` expression creates a new settings record, and the in-memory value changes even
        // when no store is present to save it.
        _settings = _settings with { SuppressExactPeerMappingConfirmation = suppress };
        if (_settingsStore is not null)
        {
            await _settingsStore.SaveAsync(_settings);
        }
    }
    private async Task SaveSyncWorkspaceAsync(ArchiveSyncWorkspacePreferences preferences)
    {
        _settings = _settings with { ArchiveSyncWorkspace = preferences };
        if (_settingsStore is not null)
        {
            await _settingsStore.SaveAsync(_settings);
        }
    }
    /// <summary>
    /// Preconditions run in this order: license, durable stores, root probe, write permission. A
    /// missing license returns quietly. The other failures throw to the workbench that called this
    /// method.
    /// </summary>
    private async Task ReviewFolderRemovalAsync(FolderRemovalRequest request, IUserInteractionService interaction, CancellationToken cancellationToken)
    {
        var archive = request.Archive;
        var folder = request.Folder;
        var entireFolder = request.EntireFolder;
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.ArchiveMaintenance))
        {
            return;
        }
        // Needs the job store to plan removals, the catalogue store to keep checkpoints and
        // controlled writes to be present. RunRemovalAsync later casts _catalogStore on the
        // strength of this check.
        if (_jobStore is not IArchiveRemovalPlanStore store || _catalogStore is not IArchiveRemovalCheckpointStore || _controlledWrites is null)
        {
            throw new NotSupportedException(Text.Comparison_ArchiveSync.Removal_ReviewFolderRemovalAsync_DurableRemovalIsUnavailable_Text);
        }
        var root = await ArchiveRootIdentityProbe.ProbeAsync(archive, cancellationToken);
        if (!root.IsAvailable)
        {
            throw new IOException(root.Message);
        }
        if (!IsWriteEnabledFor(archive.Id))
        {
            throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Removal_ReviewFolderRemovalAsync_EnableFileChangesFor_Text, archive.Name));
        }
        // This method owns the plan until it is queued. The finally block disposes it on every
        // path that does not reach the queue, including cancellation, a blocked dependency and a
        // closed dialog.
        var plan = await store.PrepareRemovalAsync(archive, folder, entireFolder, request.MatchingPaths, cancellationToken);
        var queued = false;
        try
        {
            var dependencies = await plan.ReadDependenciesAsync(cancellationToken);
            // Checked before the dialog, so the user is not asked to review files that another job
            // already holds.
            EnsurePreparedDependenciesAvailable(archive.Id, dependencies);
            var dialogResult = await interaction.ReviewArchiveRemovalAsync(plan, archive.Name, Path.Combine(archive.RootPath, folder), entireFolder, _controlledWrites.SupportsRecycleBin);
            // A null dialog result means the user declined. Returning here still passes through
            // the finally block, which disposes the plan.
            if (!dialogResult.HasValue)
            {
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Read and checked again because other jobs may have claimed the same files or paths
            // while the dialog was open.
            dependencies = await plan.ReadDependenciesAsync(cancellationToken);
            EnsurePreparedDependenciesAvailable(archive.Id, dependencies);
            var claimSet = await Task.Run(() => PrepareResourceClaimSet(dependencies.Claims, true), cancellationToken);
            // The definition records the mode chosen in the dialog, the current time and the
            // plan's file, byte and directory counts.
            var definition = new ArchiveRemovalDefinition(archive, folder, entireFolder, dialogResult.Value, _clock.UtcNow, plan.Files, plan.Bytes, plan.Directories);
            QueueRemovalOperation(definition, plan, afterCompletion: request.AfterCompletion, preparedClaims: claimSet);
            // Set only after QueueRemovalOperation returns, so the plan is still disposed if
            // queuing throws.
            queued = true;
        }
        finally
        {
            if (!queued)
            {
                await plan.DisposeAsync();
            }
        }
    }
    /// <summary>
    /// Throws the explanation of the first blocking claim it finds. It checks archive-wide keys for
    /// both inventory and file kinds, then each file id, then each prepared claim. ownJobId and the
    /// operation label are forwarded to FindBlockingClaim; the resume paths pass their own job id.
    /// </summary>
    private void EnsurePreparedDependenciesAvailable(Guid archiveId, PreparedJobDependencies dependencies, Guid? ownJobId = null, string operation = "Removal")
    {
        // ORs every ResourceEffect value into one mask, so a claim with any effect is checked. For
        // flags 1, 2 and 4 the mask is 7.
        var effects = Enum.GetValues<ResourceEffect>().Aggregate(default(ResourceEffect), (all, effect) => all | effect);
        void Check(ResourceKind kind, string key)
        {
            var blocking = FindBlockingClaim(kind, key, effects, operation, Text.Comparison_ArchiveSync.Removal_EnsurePreparedDependenciesAvailable_TheReviewedFilesPaths_Text, ownJobId);
            if (blocking is not null)
            {
                throw new InvalidOperationException(blocking.Explanation);
            }
        }
        foreach (var kind in new[] { ResourceKind.ArchiveInventory, ResourceKind.File })
        {
            Check(kind, ResourceClaimKeys.Archive(archiveId));
        }
        foreach (var fileId in dependencies.FileIds)
        {
            Check(ResourceKind.File, ResourceClaimKeys.File(fileId));
        }
        foreach (var claim in dependencies.Claims)
        {
            Check(claim.ResourceKind, claim.ResourceKey);
        }
    }
    /// <summary>
    /// Uses the prepared claims when given. Otherwise it rebuilds them from the stored definitions
    /// of the existing job, and with no existing job it looks up Guid.Empty, which normally gives
    /// an empty array.
    /// </summary>
    private JobRowViewModel QueueRemovalOperation(ArchiveRemovalDefinition definition, IArchiveRemovalPlan plan = null, JobRowViewModel existing = null, Func<Task> afterCompletion = null, PreparedResourceClaimSet preparedClaims = null)
    {
        var kindText = definition.Mode == ArchiveDeleteMode.Permanent ? Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_DeletePermanently_Text : Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_Recycle_Text;
        // The JSON form of the definition is the metadata that ResumeRemovalAsync deserializes
        // later. The plan is passed through, so the queued job takes it over.
        return QueueOperation(
            $"{kindText} — {definition.Archive.Name} — {definition.Folder}",
            [definition.Archive.Id],
            OperationFacts.PhysicalPaths | OperationFacts.PhysicalPaths | OperationFacts.PhysicalPaths | OperationFacts.Inventory,
            OperationFacts.None | OperationFacts.PhysicalPaths | OperationFacts.Inventory,
            Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_RecheckingReviewedRemovalEntries_Text,
            (job, token) => RunRemovalAsync(job, definition, token),
            job => ConfigureRemovalJob(job, definition),
            existing,
            true,
            RemovalOperationKind,
            1,
            JsonSerializer.Serialize(definition),
            null,
            null,
            null,
            afterCompletion,
            preparedClaims ?? PrepareResourceClaimSet(_jobClaimDefinitions.GetValueOrDefault(existing?.Id ?? Guid.Empty, Array.Empty<ResourceClaimDefinition>()), true),
            plan);
    }
    /// <summary>
    /// Runs a reviewed removal. The job may run later than it was queued, so the archive is read
    /// again from the catalogue and its root probed; a changed identity, a disconnected volume or
    /// disabled file changes pause the job instead of removing files.
    /// </summary>
    private async Task RunRemovalAsync(JobRowViewModel job, ArchiveRemovalDefinition definition, CancellationToken token)
    {
        // The catalogue is read fresh. Any difference in Id, root path or volume identity from the
        // reviewed definition pauses the job.
        IReadOnlyList<ArchiveCatalog> archives = await _catalogStore.GetArchivesAsync(token);
        if (!archives.Any(archive => archive.Id == definition.Archive.Id
                && archive.RootPath == definition.Archive.RootPath
                && archive.VolumeIdentity == definition.Archive.VolumeIdentity))
            throw new JobPauseRequestedException(Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_TheArchiveIdentityOr_Text);
        var probe = await ArchiveRootIdentityProbe.ProbeAsync(definition.Archive, token);
        // Pauses when the root is unavailable or file changes are disabled. The probe's message is
        // appended to the pause text.
        if (!probe.IsAvailable || !IsWriteEnabledFor(definition.Archive.Id))
            throw new JobPauseRequestedException(Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_ReconnectTheReviewedArchive_Text + probe.Message);
        // A new executor is built for each run from the same stores that the review step checked.
        var executor = new ArchiveWitness.Infrastructure.Files.ArchiveRemovalService(
            _jobStore, (IArchiveRemovalCheckpointStore)_catalogStore, _controlledWrites, _clock);
        // Progress captures the synchronization context when it is constructed here, before
        // Task.Run, so job.Report calls are posted back to that context.
        var progress = new Progress<ArchiveScanProgress>(job.Report);
        ArchiveRemovalSummary summary;
        try
        {
            // Removal runs on the thread pool so file I/O does not hold the UI dispatcher;
            // duplicate states are refreshed only after it succeeds.
            summary = await Task.Run(() => executor.RunAsync(job.Id, definition, job, progress, token), token);
            await _catalogStore.RefreshDuplicateStatesAsync(definition.Archive.Id, token);
        }
        finally
        {
            // The view is reloaded even when removal throws, so it matches what was removed; a
            // failed reload is only noted, so it cannot hide the removal outcome.
            if (!_applicationExitRequested)
            {
                // Skipped once application exit has been requested, so no reload starts while the
                // app is shutting down.
                try
                {
                    await ReloadArchivesAsync(definition.Archive.Id, false, null, true, true);
                    // Waits until the reloaded catalog has finished presenting before the summary
                    // below is built.
                    await WaitForCatalogPresentationIdleAsync();
                }
                catch (Exception exception)
                {
                    job.RecordNote(Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_SavedRemovalResultsCould_Text + exception.Message);
                }
            }
        }
        // Reached only when removal succeeded. If the executor throws, the exception propagates
        // after the finally block and summary is never read.
        var result = await BuildJobResultSummaryAsync(job, string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_RemovedFilesAndEmpty_Text,
            summary.Removed, summary.Directories, summary.Failed), string.Empty, token);
        // The failed count sets the status. For example, 10 removed and 2 failed gives "COMPLETED
        // WITH ERRORS", and 0 failed gives "COMPLETED".
        job.Complete(summary.Failed == 0 ? "COMPLETED" : "COMPLETED WITH ERRORS", result);
    }

    /// <summary>
    /// Records the root, folder, whole-folder flag and mode on the job, so the row shows what was
    /// reviewed.
    /// </summary>
    private static void ConfigureRemovalJob(JobRowViewModel job, ArchiveRemovalDefinition definition) =>
        job.RecordNote(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_ArchiveRootFolderWhole_Text,
            definition.Archive.RootPath,
            definition.Folder,
            definition.EntireFolder,
            definition.Mode));

    /// <summary>
    /// Failures in deserializing the definition and in the dependency check are shown as a message
    /// instead of being thrown. The later archive, write and confirmation checks each return early,
    /// and only a job that accepts TryPrepareForResume is queued again.
    /// </summary>
    private async Task ResumeRemovalAsync(JobRowViewModel job, DurableOperationMetadata metadata)
    {
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.ArchiveMaintenance))
        {
            return;
        }
        ArchiveRemovalDefinition definition;
        try
        {
            definition = JsonSerializer.Deserialize<ArchiveRemovalDefinition>(metadata.DefinitionJson) ??
                throw new InvalidOperationException(Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_TheReviewedRemovalDefinition_Text);
            // Loads the file ids the job already owns, so the dependency check includes them.
            // job.Id is passed as ownJobId.
            var ownedFiles = await _jobStore.GetJobItemFileIdsAsync(job.Id, CancellationToken.None);
            EnsurePreparedDependenciesAvailable(definition.Archive.Id, new PreparedJobDependencies(ownedFiles, _jobClaimDefinitions.GetValueOrDefault(job.Id, Array.Empty<ResourceClaimDefinition>())), job.Id);
        }
        catch (Exception exception)
        {
            await _interaction.ShowMessageAsync(Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ResumeUnavailable_Text, exception.Message);
            return;
        }
        // Matches on Id and root path in the current list. RunRemovalAsync also compares volume
        // identity when the job runs.
        var archive = Archives.FirstOrDefault(a => a.Id == definition.Archive.Id && a.RootPath == definition.Archive.RootPath);
        if (archive is null)
        {
            await _interaction.ShowMessageAsync(Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ResumeUnavailable_Text, Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ReconnectTheOriginalReviewed_Text);
            return;
        }
        if (!IsWriteEnabledFor(definition.Archive.Id))
        {
            await _interaction.ShowMessageAsync(Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ResumeUnavailable_Text, string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_EnableFileChangesFor_Text, archive.Name));
            return;
        }
        if (!await _interaction.ConfirmAsync(Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ContinueReviewedRemoval_Text, new UserDialogContent(string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ContinueTheRemainingReviewed_Text, definition.Mode == ArchiveDeleteMode.Permanent ? Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_PermanentlyDeleting_Text : Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_Recycling_Text, definition.Archive.Name, definition.Folder)), Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_ContinueRemoval_Text, Text.Comparison_ArchiveSync.Removal_ResumeRemovalAsync_Cancel_Text))
        {
            return;
        }
        if (!job.TryPrepareForResume())
        {
            return;
        }
        // No plan or prepared claims are passed, so QueueRemovalOperation rebuilds the claims from
        // the job's stored definitions.
        QueueRemovalOperation(definition, existing: job);
    }
    /// <summary>
    /// Collects the present files on each side, asks for confirmation once for both archives, then
    /// queues a check job per archive whose content is available. Archives without available
    /// content are skipped without a message. For example, 2 present files on the left and 3 on the
    /// right give 5 eligible files.
    /// </summary>
    private async Task ReviewSyncChecksAsync(SyncSelectionRequest request, IUserInteractionService interaction, CancellationToken token)
    {
        // Every present file of the selection is checked in its own archive.
        var leftFiles = new List<Guid>();
        var rightFiles = new List<Guid>();
        await foreach (var row in request.Selection.WithCancellation(token))
        {
            if (row.Comparison.Left.File is { IsPresent: true } left) leftFiles.Add(left.FileId);
            if (row.Comparison.Right.File is { IsPresent: true } right) rightFiles.Add(right.FileId);
        }
        (ArchiveCatalog, List<Guid>)[] groups = [(request.Left, leftFiles), (request.Right, rightFiles)];
        // Summed as long before the count goes to the confirmation, and nothing is shown when it
        // is zero.
        var eligible = groups.Sum(group => (long)group.Item2.Count);
        if (eligible == 0)
        {
            return;
        }
        var description = string.Join("\n", groups.Select(group => string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Checks_ReviewSyncChecksAsync_ArchiveButtonFiles_Text, group.Item1.Name, group.Item2.Count)));
        var confirmation = await ConfirmSelectedChecksAsync(interaction, eligible, description);
        if (!confirmation.PrimarySelected)
        {
            return;
        }
        // Cancellation is checked after the dialog, so nothing is queued once the caller has
        // cancelled.
        token.ThrowIfCancellationRequested();
        foreach (var (archive, files) in groups)
        {
            if (IsArchiveContentAvailable(archive.Id))
            {
                // request.AfterCompletion is handed to each queued group's job.
                await QueueSelectedChecksAsync(archive, files.ToArray(), confirmation.UseRecoveryMode, Text.Comparison_Workbench.CheckFiles_SyncJobName, _ => request.AfterCompletion());
            }
        }
    }
    private JobRowViewModel QueueSyncCopies(ArchiveSyncCopyDefinition definition, IArchiveSyncCopyPlan plan = null, JobRowViewModel existing = null, PreparedResourceClaimSet preparedClaims = null, Func<Task> afterCompletion = null)
    {
        // Claims are rebuilt from the job's stored definitions when none were prepared, in the
        // same way as for removals.
        var claims = preparedClaims ?? PrepareResourceClaimSet(_jobClaimDefinitions.GetValueOrDefault(existing?.Id ?? Guid.Empty, Array.Empty<ResourceClaimDefinition>()), true);
        // Storage keys for both sides are added whenever at least one target archive exists, even
        // if only one side receives copies.
        IEnumerable<string> storageKeys = definition.TargetArchiveIds.Count != 0
            ? [GetStorageResourceKey(definition.Left.RootPath, definition.Left.VolumeIdentity), GetStorageResourceKey(definition.Right.RootPath, definition.Right.VolumeIdentity)]
            : [];
        // The serialized definition is what ResumeSyncCopiesAsync reads back. No configure
        // callback is passed for this job.
        return QueueOperation(
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_Sync_Text, definition.Left.Name, definition.Right.Name),
            [definition.Left.Id, definition.Right.Id],
            OperationFacts.PhysicalPaths | OperationFacts.ContentHashes | OperationFacts.PhysicalPaths | OperationFacts.Inventory | OperationFacts.None,
            OperationFacts.None | OperationFacts.Inventory | OperationFacts.None,
            Text.Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_CheckingSelectedSyncActions_Text,
            (job, token) => QueueSyncCopiesAsync(job, definition, token),
            null,
            existing,
            true,
            SyncCopyOperationKind,
            1,
            JsonSerializer.Serialize(definition),
            storageKeys,
            null,
            null,
            afterCompletion,
            claims,
            plan);
    }
    /// <summary>
    /// Deserialization and dependency failures throw to the caller here. Both archives are checked
    /// against the job's own files and claims, and every target archive must be listed and writable
    /// before the user is asked to continue.
    /// </summary>
    private async Task ResumeSyncCopiesAsync(JobRowViewModel job, DurableOperationMetadata metadata)
    {
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.ArchiveMaintenance))
        {
            return;
        }
        var definition = JsonSerializer.Deserialize<ArchiveSyncCopyDefinition>(metadata.DefinitionJson) ??
            throw new InvalidOperationException(Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_TheSavedSyncPlan_Text);
        var ownedFiles = await _jobStore.GetJobItemFileIdsAsync(job.Id, CancellationToken.None);
        foreach (var archiveId in new[] { definition.Left.Id, definition.Right.Id })
        {
            EnsurePreparedDependenciesAvailable(archiveId, new PreparedJobDependencies(ownedFiles, _jobClaimDefinitions.GetValueOrDefault(job.Id, Array.Empty<ResourceClaimDefinition>())), job.Id, Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_SyncCopying_Text);
        }
        // The first missing or read-only target shows a message and stops the resume, with nothing
        // queued.
        foreach (var id in definition.TargetArchiveIds)
        {
            var archive = Archives.FirstOrDefault(item => item.Id == id);
            if (archive is null)
            {
                await _interaction.ShowMessageAsync(Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_ResumeUnavailable_Text, Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_ReconnectTheOriginalReviewed_Text);
                return;
            }
            if (!IsWriteEnabledFor(id))
            {
                await _interaction.ShowMessageAsync(Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_ResumeUnavailable_Text, string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_EnableFileChangesFor_Text, archive.Name));
                return;
            }
        }
        if (!await _interaction.ConfirmAsync(Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_ContinueSynchronization_Text, new UserDialogContent(Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_ContinueTheRemainingConfirmed_Text), Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_Continue_Text, Text.Comparison_ArchiveSync.SyncCopy_ResumeSyncCopiesAsync_Cancel_Text))
        {
            return;
        }
        if (!job.TryPrepareForResume())
        {
            return;
        }
        // Queued onto the existing job row without a plan, so QueueSyncCopies rebuilds the claims
        // from that job's stored definitions.
        QueueSyncCopies(definition, existing: job);
    }
}
