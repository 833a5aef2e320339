/*
 * Keeps a queue of durable background jobs for the main window. QueueOperation validates a
 * request, builds its metadata and resource claims, and saves an initial snapshot before the job
 * reaches the pending list. ProcessOperationQueueAsync moves pending jobs into the active list, up
 * to MaxConcurrentOperations, choosing the first whose resource keys clash with no active job and
 * no earlier pending job. ExecuteQueuedOperationAsync runs each one, persisting a snapshot before
 * the work and a final one after, then frees the slot and restarts the runner. The pending and
 * active lists, the job metadata map and the application-exit flag are shared by these methods.
 * When nothing is unfinished, a throttled maintenance pass deletes leftover artifacts in batches,
 * and on application exit every queued or running job is interrupted, saved and given a bounded
 * time to stop.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using ArchiveWitness.Core;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Licensing;
using IOPath = System.IO.Path;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Settles a job whose work ended in a cancellation while it still counted as running. With no
    /// started file changes it ends as CANCELLED. Otherwise, or when the check itself throws, it is
    /// paused with a recovery note, so an unknown state is handled like pending changes rather than
    /// reported as a plain cancel.
    /// </summary>
    private async Task FinalizeRunningCancellationAsync(JobRowViewModel job, string kind)
    {
        try
        {
            if (!await HasPendingFileChangesAsync(job.Id, kind))
            {
                job.Complete("CANCELLED", Text.Main_Jobs.Cancel_Remaining);
                return;
            }
        }
        catch (Exception changeException)
        {
            // The failed check is recorded, and control falls through to the pause below.
            job.RecordNote(string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.Cancel_CouldNotCheckFileChanges, changeException.Message));
        }
        job.MarkPaused();
        job.RecordNote(Text.Main_Jobs.Cancel_RecoveryBody);
    }

    /// <summary>
    /// Scans the job's persisted items to see whether any of them had started altering files. Only
    /// the sync copy, clone, removal and manifest reconcile kinds are examined; every other kind,
    /// and a missing job store, answer false. The scan runs on the thread pool and reads pages with
    /// CancellationToken.None, so it is not stopped by the job's own cancelled token.
    /// </summary>
    private async Task<bool> HasPendingFileChangesAsync(
        Guid jobId,
        string kind)
    {
        if (_jobStore is null || kind != SyncCopyOperationKind
            && kind != CloneOperationKind
            && kind != RemovalOperationKind
            && kind != ManifestReconcileOperationKind)
        {
            return false;
        }
        return await Task.Run(async () =>
        {
            // Keyset paging: each page of up to 500 items starts after the last ItemKey of the
            // previous page, and an empty page ends the scan with false.
            string? cursor = null;
            while (true)
            {
                var batch = await _jobStore.GetJobItemsPageAsync(
                    jobId,
                    cursor,
                    500,
                    CancellationToken.None);
                if (batch.Count == 0) return false;
                foreach (var item in batch)
                {
                    // Clone jobs are checked only on keys starting with file:, and manifest
                    // reconcile jobs only on keys starting with remove:. Other items are skipped.
                    if (kind == CloneOperationKind
                        && !item.ItemKey.StartsWith("file:", StringComparison.Ordinal)) continue;
                    if (kind == ManifestReconcileOperationKind
                        && !item.ItemKey.StartsWith("remove:", StringComparison.Ordinal)) continue;
                    using var document = JsonDocument.Parse(item.ResultJson);
                    // Removal and manifest reconcile items are always read as removal records. For
                    // the other kinds, an item is a directory entry when its ResultJson has an
                    // IsDirectory property.
                    bool directory = kind is RemovalOperationKind
                        or ManifestReconcileOperationKind
                        || document.RootElement.TryGetProperty(
                            "IsDirectory",
                            out _);
                    if (directory)
                    {
                        // A directory or removal item counts as a started change when it is
                        // running or completed, or when its deserialized ArchiveRemovalItem
                        // reports Removed.
                        if (item.State == PersistentJobItemState.Running
                            || item.State == PersistentJobItemState.Completed
                            || item.State != PersistentJobItemState.Running
                            && JsonSerializer.Deserialize<ArchiveRemovalItem>(
                                document.RootElement)!.Removed)
                            return true;
                        continue;
                    }
                    // Any other item is a clone plan. It counts once a rollback cleanup is
                    // required, or, when the item is not running, once a prepared copy exists or a
                    // rename has started.
                    var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(
                        document.RootElement)!;
                    if (plan.PreparedCopy?.RollbackCleanupRequired == true
                        || item.State != PersistentJobItemState.Running
                        && (plan.PreparedCopy is not null
                            || plan.RenameProgress?.Started == true))
                        return true;
                }
                cursor = batch[^1].ItemKey;
            }
        });
    }

    /// <summary>Counts every operation that is still queued or running.</summary>
    public int UnfinishedOperationCount => _pendingOperations.Count + _activeOperations.Count;

    /// <summary>
    /// Runs once per process. The exit flag set here also stops the queue runner, timed catalog
    /// reloads and job dialogs elsewhere in this class. Pending idle-cancellation writes are
    /// awaited before any job state is changed.
    /// </summary>
    public async Task InterruptOperationsForApplicationExitAsync()
    {
        if (_applicationExitRequested) return;
        _applicationExitRequested = true;
        await Task.WhenAll(_idleCancellationWrites.Values.ToArray());
        _restoreCandidateCancellation?.Cancel();
        _databaseMaintenanceCancellation?.Cancel();
        // Maintenance gets at most two seconds to observe its cancellation; exit continues even if
        // it has not finished.
        if (_databaseMaintenanceTask is not null)
            await Task.WhenAny(_databaseMaintenanceTask, Task.Delay(TimeSpan.FromSeconds(2)));
        // The lists are copied so the loops below are not disturbed when finishing operations
        // remove themselves from _activeOperations.
        var operations = _activeOperations.Concat(_pendingOperations).ToArray();
        foreach (var operation in operations)
        {
            // File-scope-policy jobs are failed with a fixed message instead of being interrupted;
            // every other job is marked interrupted for exit.
            if (string.Equals(GetMetadata(operation.Job).Kind, "archive.file-scope-policy", StringComparison.Ordinal))
                operation.Job.FailForApplicationExit(InterruptedFileScopeMessage);
            else operation.Job.InterruptForApplicationExit();
        }
        // Each final snapshot is saved separately, so one failed save is reported in StatusMessage
        // without skipping the others.
        foreach (var operation in operations)
        {
            try
            {
                await PersistFinalJobSnapshotAsync(operation.Job, GetMetadata(operation.Job), CancellationToken.None);
            }
            catch (Exception exception)
            {
                StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_InterruptOperationsForApplicationExitAsync_TheFinalInterruptionState_StatusMessage, exception.Message);
            }
        }
        // Active jobs get ten seconds to wind down. Past that deadline the loop keeps waiting only
        // while some job reports IsInterruptionBlocked, and it shows the file-replacement message
        // meanwhile.
        var waitUntil = DateTimeOffset.UtcNow.AddSeconds(10);
        while (_activeOperations.Count > 0 &&
               (DateTimeOffset.UtcNow < waitUntil || _activeOperations.Any(
                   static operation => operation.Job.IsInterruptionBlocked)))
        {
            if (_activeOperations.Any(static operation => operation.Job.IsInterruptionBlocked))
                StatusMessage = Text.Main_Jobs.OperationQueue_InterruptOperationsForApplicationExitAsync_FinishingAFileReplacement_StatusMessage;
            await Task.Delay(MainJobsPaneHistoryLimit);
        }
        // Last, pending catalog presentation work gets up to two seconds.
        await Task.WhenAny(WaitForCatalogPresentationIdleAsync(),
            Task.Delay(TimeSpan.FromSeconds(2)));
    }

    /// <summary>
    /// Starts one maintenance pass unless there is no job store or a pass is still running. In that
    /// case the old token source belongs to a finished pass and can be disposed. It is called after
    /// every operation ends, so an ended pass is started again once later work finishes.
    /// </summary>
    private void StartDatabaseMaintenance()
    {
        if (_jobStore is null || _databaseMaintenanceTask is { IsCompleted: false }) return;
        _databaseMaintenanceCancellation?.Dispose();
        _databaseMaintenanceCancellation = new();
        _databaseMaintenanceTask = RunDatabaseMaintenanceAsync(
            _databaseMaintenanceCancellation.Token);
    }

    /// <summary>
    /// Waits five seconds, then loops. While any operation is queued or running, or a file page is
    /// loading, it backs off for five seconds. Otherwise it deletes one batch of terminal artifacts
    /// of FileResultPageSize and pauses 250 ms. The first batch that deletes nothing triggers
    /// RunIdleMaintenanceAsync once and ends the pass. Cancellation ends it quietly; other
    /// exceptions stay in the returned task.
    /// </summary>
    private async Task RunDatabaseMaintenanceAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                if (UnfinishedOperationCount > 0 || IsLoadingFilePage)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    continue;
                }
                int deleted = await _jobStore!.CleanupTerminalArtifactsBatchAsync(
                    FileResultPageSize,
                    cancellationToken);
                if (deleted == 0)
                {
                    await _jobStore.RunIdleMaintenanceAsync(cancellationToken);
                    return;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
    }

    /// <summary>
    /// Registers a new durable job, or queues existingJob again, and returns the job row at once.
    /// The job becomes runnable only after its initial snapshot has been saved.
    /// </summary>
    private JobRowViewModel QueueOperation(
        string jobName,
        IEnumerable<Guid> archiveIds,
        OperationFacts changes,
        OperationFacts dependsOn,
        string startMessage,
        Func<JobRowViewModel, CancellationToken, Task> executeAsync,
        Action<JobRowViewModel>? configureJob = null,
        JobRowViewModel? existingJob = null,
        bool showFailureDialog = true,
        string operationKind = "legacy.in-session",
        int definitionVersion = 1,
        string definitionJson = "{}",
        IEnumerable<string>? resourceKeys = null,
        IEnumerable<ResourceClaimDefinition>? claimDefinitions = null,
        DurableFileSelectionSnapshot? fileSelectionSnapshot = null,
        Func<Task>? afterResourceReleaseAsync = null,
        PreparedResourceClaimSet? preparedClaimSet = null,
        IPreparedJobPlan? preparedPlan = null)
    {
        _licenseGate.Demand(LicenseCapability.JobCreation);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);
        ArgumentException.ThrowIfNullOrWhiteSpace(startMessage);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationKind);
        ArgumentNullException.ThrowIfNull(archiveIds);
        ArgumentNullException.ThrowIfNull(executeAsync);
        // Archive ids are de-duplicated in first-seen order.
        var durableArchiveIds = archiveIds.Distinct().ToArray();
        // Resource keys, whether given or derived from the ids, are trimmed, blanks are dropped,
        // and the rest are de-duplicated and sorted ignoring case: [" B ", "a", "b", ""] becomes
        // ["a", "B"].
        var durableResourceKeys = (resourceKeys ?? ResolveDefaultResourceKeys(durableArchiveIds))
            .Where(key => !string.IsNullOrWhiteSpace(key)).Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        var removedConflictChanges = dependsOn | OperationFacts.None;
        // A claim set prepared by the caller is used as it is; otherwise archive claims are built
        // from the ids and the changed facts.
        var claimSet = preparedClaimSet ?? PrepareResourceClaimSet(
            claimDefinitions ?? CreateArchiveClaimDefinitions(
                durableArchiveIds,
                changes),
            true);
        var durableClaims = claimSet.Definitions;
        // A job queued again keeps its existing CancellationTokenSource, so a cancel already
        // requested on it still stops the job before its work starts.
        var cancellationSource = existingJob?.Cancellation ?? new CancellationTokenSource();
        var job = existingJob ?? new JobRowViewModel(jobName, cancellationSource, enableFileResults: true, _jobLogDirectory);
        configureJob?.Invoke(job);
        job.OperationKind = operationKind;
        // A blank definition is stored as {}.
        var metadata = new DurableOperationMetadata(
            operationKind,
            definitionVersion,
            string.IsNullOrWhiteSpace(definitionJson) ? "{}" : definitionJson,
            durableArchiveIds,
            durableResourceKeys,
            changes,
            removedConflictChanges,
            startMessage,
            showFailureDialog);
        // Only these kinds get resumable controls. The flag passed is false for removal, sync
        // copy, selection decision and manifest reconcile, and true for content scan, clone, media
        // validation and peer desired version.
        if (operationKind is SelectionDecisionOperationKind
            or ManifestReconcileOperationKind
            || string.Equals(
                operationKind,
                "archive.content-scan",
                StringComparison.Ordinal) ||
            string.Equals(operationKind, CloneOperationKind, StringComparison.Ordinal) ||
            string.Equals(operationKind, SyncCopyOperationKind, StringComparison.Ordinal) ||
            string.Equals(operationKind, RemovalOperationKind, StringComparison.Ordinal) ||
            string.Equals(operationKind, "media.validation", StringComparison.Ordinal) ||
            string.Equals(operationKind, PeerDesiredVersionOperationKind, StringComparison.Ordinal))
            job.EnableResumableControls(operationKind is not
                (RemovalOperationKind or SyncCopyOperationKind or SelectionDecisionOperationKind
                    or ManifestReconcileOperationKind));
        _jobMetadata[job.Id] = metadata;
        SetJobClaimDefinitions(job, claimSet);
        job.ResourceClaimExpansionAsync =
            (claims, token) => AddJobResourceClaimsAsync(job, claims, token);
        // Removing before adding keeps a single handler when an existing job is queued again.
        job.SnapshotChanged -= OnJobSnapshotChanged;
        job.SnapshotChanged += OnJobSnapshotChanged;
        // Preparation state is held until the snapshot is saved, and each of the two publish paths
        // below ends it exactly once.
        BeginOperationPreparation(string.Format(CultureInfo.CurrentCulture,
            Text.Main_Jobs.OperationQueue_QueueOperation_Saving_Text, job.Name));
        // Without a running Avalonia application the save runs inline on the caller; otherwise it
        // runs on the thread pool, off the UI thread.
        Task initialPersistence = Application.Current is null
            ? PersistInitialJobSnapshotAsync(
                job, metadata, durableClaims, fileSelectionSnapshot, preparedPlan)
            : Task.Run(() => PersistInitialJobSnapshotAsync(
                job, metadata, durableClaims, fileSelectionSnapshot, preparedPlan));
        var queued = new QueuedArchiveOperation(
            durableResourceKeys.ToHashSet(StringComparer.OrdinalIgnoreCase),
            job,
            startMessage,
            executeAsync,
            showFailureDialog,
            afterResourceReleaseAsync);
        // A save that has already succeeded is published synchronously. Anything else, including a
        // save that has already failed, goes to the async path, which undoes the registration on
        // failure.
        if (initialPersistence.IsCompletedSuccessfully)
        {
            PublishQueuedOperation(queued);
            EndOperationPreparation();
        }
        else _ = PublishQueuedOperationAfterPersistenceAsync(queued, initialPersistence);
        return job;
    }

    /// <summary>
    /// While a job that changes catalog facts runs, the visible file rows are reloaded once per
    /// catalog presentation interval, so the table follows the job. Cancelling the token ends it.
    /// </summary>
    private async Task RefreshCatalogPresentationWhileJobRunsAsync(JobRowViewModel job, CancellationToken cancellationToken)
    {
        while (true)
        {
            await Task.Delay(_catalogPresentationRefreshInterval, cancellationToken);
            // Reloads are skipped while the job is not running, for example while paused, and once
            // exit has begun. The loop ends only through the delay's cancellation or an exception
            // from the reload.
            if (job.IsRunning && !_applicationExitRequested)
            {
                await RefreshCatalogViewAsync(SelectedFile?.Id);
            }
        }
    }

    /// <summary>Makes an already-saved snapshot visible to the runner.</summary>
    private void PublishQueuedOperation(QueuedArchiveOperation operation)
    {
        // Idle cancellation is armed before the job enters the pending list, so a queued job can
        // be cancelled before it ever starts.
        operation.Job.EnableIdleCancellation(() => CancelIdleJobAsync(operation.Job));
        _pendingOperations.Add(operation);
        // A job queued again keeps its row position; a new one goes to the top.
        if (!Jobs.Contains(operation.Job))
            Jobs.Insert(0, operation.Job);
        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.OperationQueue_PublishQueuedOperation_Queued_StatusMessage,
            operation.Job.Name);
        RefreshOperationQueueContext();
        // The runner is started without being awaited; if one is already active, the call returns
        // at once.
        _ = ProcessOperationQueueAsync();
    }

    private async Task PublishQueuedOperationAfterPersistenceAsync(
        QueuedArchiveOperation operation,
        Task initialPersistence)
    {
        try
        {
            await initialPersistence;
            PublishQueuedOperation(operation);
        }
        catch (Exception exception)
        {
            // A failed initial save undoes what QueueOperation registered. The handler, metadata
            // and claim definitions are dropped, and the job is shown as FAILED, with its details
            // opened unless the application is exiting.
            operation.Job.SnapshotChanged -= OnJobSnapshotChanged;
            _jobMetadata.Remove(operation.Job.Id);
            RemoveJobClaimDefinitions(operation.Job.Id);
            operation.Job.Complete(
                "FAILED",
                string.Format(CultureInfo.CurrentCulture,
                    Text.Main_Jobs.OperationQueue_PublishQueuedOperationAfterPersistenceAsync_ArchiveWitnessCouldNot_Text,
                    exception.Message));
            if (!Jobs.Contains(operation.Job)) Jobs.Insert(0, operation.Job);
            StatusMessage = string.Format(CultureInfo.CurrentCulture,
                Text.Main_Jobs.OperationQueue_PublishQueuedOperationAfterPersistenceAsync_CouldNotBeSaved_StatusMessage,
                operation.Job.Name);
            RefreshOperationQueueContext();
            if (!_applicationExitRequested)
                await _interaction.ShowJobDetailsAsync(operation.Job, true);
        }
        finally
        {
            EndOperationPreparation();
        }
    }

    private void BeginOperationPreparation(string message)
    {
        // Calls nest: each Begin increments the counter and replaces the text, and
        // IsPreparingOperation stays set until an equal number of End calls.
        PreparingOperationText = message;
        _operationPreparationCount++;
        IsPreparingOperation = true;
    }

    private void EndOperationPreparation()
    {
        // The counter is clamped at zero, so an extra End cannot push it negative and keep the
        // flag from clearing later.
        _operationPreparationCount = Math.Max(0, _operationPreparationCount - 1);
        if (_operationPreparationCount == 0) IsPreparingOperation = false;
    }

    private async Task ProcessOperationQueueAsync()
    {
        // Only one runner works at a time. A call made while one is active returns at once,
        // including a call from an operation that finishes inside this loop; the running loop then
        // sees the freed capacity on its next check. The body has no real await, so it runs on the
        // caller.
        if (_operationQueueRunnerActive || _applicationExitRequested) return;
        _operationQueueRunnerActive = true;
        try
        {
            while (!_applicationExitRequested && _activeOperations.Count < MaxConcurrentOperations)
            {
                // Each chosen job moves from pending to active before the next search, so that
                // search sees its resource keys. Jobs are started without being awaited.
                int nextIndex = FindNextRunnableOperationIndex();
                if (nextIndex < 0) break;
                var operation = _pendingOperations[nextIndex];
                _pendingOperations.RemoveAt(nextIndex);
                _activeOperations.Add(operation);
                IsBusy = true;
                RefreshOperationQueueContext();
                _ = ExecuteQueuedOperationAsync(operation);
            }
            // Whatever is still pending after the loop is marked as waiting for resources.
            MarkResourceWaitingJobs();
            IsBusy = _activeOperations.Count > 0;
            RefreshOperationQueueContext();
        }
        finally
        {
            _operationQueueRunnerActive = false;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs one active operation from start to end and always frees its slot afterwards. The
    /// metadata read below is what the catch blocks use to choose messages and the cancellation
    /// path.
    /// </summary>
    private async Task ExecuteQueuedOperationAsync(QueuedArchiveOperation operation)
    {
        bool completedNormally = false;
        CancellationTokenSource? presentationRefreshCancellation = null;
        var presentationRefreshTask = Task.CompletedTask;
        try
        {
            operation.Job.Start(operation.StartMessage);
            RefreshOperationQueueContext();
            var metadata = GetMetadata(operation.Job);
            // Jobs whose changed facts intersect this mask get a timed catalog refresh while they
            // run.
            if ((metadata.Changes &
                 (OperationFacts.None |
                  OperationFacts.PhysicalPaths)) != 0)
            {
                presentationRefreshCancellation = new CancellationTokenSource();
                presentationRefreshTask = RefreshCatalogPresentationWhileJobRunsAsync(
                    operation.Job,
                    presentationRefreshCancellation.Token);
            }
            try
            {
                // The running state is persisted before any work starts, so a crash can be recovered
                // from this snapshot; a failed save fails the job below like any other error.
                await PersistJobSnapshotAsync(operation.Job, GetMetadata(operation.Job), CancellationToken.None);
                // A cancel requested while the job waited in the queue, or during the save, stops
                // it here before ExecuteAsync is called.
                operation.Job.Cancellation.Token.ThrowIfCancellationRequested();
                await operation.ExecuteAsync(operation.Job, operation.Job.Cancellation.Token);
                // On success the refresh loop is stopped and its cancellation is swallowed.
                // Clearing the source below keeps the finally block from stopping and reloading a
                // second time.
                if (presentationRefreshCancellation is not null)
                {
                    presentationRefreshCancellation.Cancel();
                    try
                    {
                        await presentationRefreshTask;
                    }
                    catch (OperationCanceledException)
                        when (presentationRefreshCancellation.IsCancellationRequested)
                    {
                    }
                    presentationRefreshCancellation.Dispose();
                    presentationRefreshCancellation = null;
                    // The catalog is reloaded with the first archive id, or with none and the
                    // second argument true when the job has no archives. This is skipped when a
                    // follow-up action will run after the resources are released.
                    if (operation.AfterResourceReleaseAsync is null)
                    {
                        var completedMetadata = GetMetadata(operation.Job);
                        Guid? firstArchiveId = completedMetadata.ArchiveIds.Count == 0
                            ? null
                            : completedMetadata.ArchiveIds[0];
                        await ReloadArchivesAsync(
                            firstArchiveId,
                            !firstArchiveId.HasValue,
                            null,
                            false,
                            true);
                        await WaitForCatalogPresentationIdleAsync();
                    }
                }
                // The work may already have set a terminal state itself, so only a job that is
                // still running is completed here.
                if (operation.Job.IsRunning)
                {
                    operation.Job.Complete("COMPLETED", string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_Completed_Text_Variant2, operation.Job.Name));
                }
                completedNormally = true;
            }
            catch (DelicateDrivePauseRequestedException pauseRequested)
            {
                // A delicate-drive pause is shown in a dialog as well as in the status line.
                operation.Job.RecordNote(pauseRequested.Message);
                operation.Job.MarkPaused();
                StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_PausedBecauseTheDelicate_StatusMessage, operation.Job.Name);
                await _interaction.ShowMessageAsync(Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_PossibleDriveFailureDetected_Text, string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_ResumeOnlyWhenContinuing_Text, pauseRequested.Message), Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_Ok_Text);
            }
            catch (JobPauseRequestedException pauseRequested)
            {
                operation.Job.RecordNote(pauseRequested.Message);
                operation.Job.MarkPaused();
                // The status text depends on the job kind: removal, sync copy, or any other kind.
                StatusMessage = metadata.Kind == RemovalOperationKind
                    ? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_PausedCompletedEntriesWill_Text, operation.Job.Name)
                    : metadata.Kind == SyncCopyOperationKind
                        ? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_PausedCompletedActionsAnd_Text, operation.Job.Name)
                    : string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_PausedCompletedFilesWere_Text, operation.Job.Name);
            }
            // A pause stops the current item through its own token; the job itself goes on later.
            catch (OperationCanceledException) when (!operation.Job.Cancellation.IsCancellationRequested
                && operation.Job.State == "PAUSING")
            {
                operation.Job.MarkPaused();
            }
            catch (OperationCanceledException)
            {
                // Complete cleanup or file-apply rollback can legitimately outlive a
                // cancellation request. Do not label that recovery "Cancelling" forever.
                if (operation.Job.IsRunning)
                    await FinalizeRunningCancellationAsync(operation.Job, metadata.Kind);
            }
            catch (Exception exception)
            {
                // A non-running job has already been stopped by another owner and must
                // not be overwritten as a fresh failure.
                if (operation.Job.IsRunning)
                    operation.Job.Complete("FAILED", exception.Message);
            }
            finally
            {
                // Reached with a live source only when the success path did not already stop the
                // refresh. The catalog is then reloaded unless the application is exiting, and a
                // reload error becomes a note on the job instead of replacing its outcome.
                if (presentationRefreshCancellation is not null)
                {
                    presentationRefreshCancellation.Cancel();
                    try
                    {
                        await presentationRefreshTask;
                    }
                    catch (OperationCanceledException)
                        when (presentationRefreshCancellation.IsCancellationRequested)
                    {
                    }
                    presentationRefreshCancellation.Dispose();
                    if (!_applicationExitRequested)
                    {
                        try
                        {
                            var refreshMetadata = GetMetadata(operation.Job);
                            Guid? firstArchiveId = refreshMetadata.ArchiveIds.Count == 0
                                ? null
                                : refreshMetadata.ArchiveIds[0];
                            await ReloadArchivesAsync(
                                firstArchiveId,
                                !firstArchiveId.HasValue,
                                null,
                                false,
                                true);
                            await WaitForCatalogPresentationIdleAsync();
                        }
                        catch (Exception refreshException)
                        {
                            operation.Job.RecordNote(string.Format(
                                CultureInfo.CurrentCulture,
                                Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_SavedFileResultsCould_Text,
                                refreshException.Message));
                        }
                    }
                }
                // The final snapshot is saved whatever the outcome. If this save throws, the outer
                // finally still releases the slot, but the review and follow-up steps below do not
                // run.
                await PersistFinalJobSnapshotAsync(operation.Job, GetMetadata(operation.Job), CancellationToken.None);
                operation.Job.NotifyResultsRetained();
            }
        }
        finally
        {
            // The slot is released before any dialog or follow-up, so waiting jobs can start and
            // database maintenance can resume while those run.
            _activeOperations.Remove(operation);
            IsBusy = _activeOperations.Count > 0;
            RefreshOperationQueueContext();
            _ = ProcessOperationQueueAsync();
            StartDatabaseMaintenance();
        }
        if (!_applicationExitRequested && operation.Job.RequiresAutomaticReview)
            await _interaction.ShowJobDetailsAsync(
                operation.Job,
                true);
        // The follow-up runs only after a normal completion and after the resources are released.
        // Its failure is reported without changing the job's result.
        if (completedNormally && operation.AfterResourceReleaseAsync is not null)
        {
            try
            {
                await operation.AfterResourceReleaseAsync();
            }
            catch (Exception exception)
            {
                StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_CompletedButItsFollow_StatusMessage, operation.Job.Name, exception.Message);
                await _interaction.ShowMessageAsync(Text.Main_Jobs.OperationQueue_ExecuteQueuedOperationAsync_FollowUpReviewCould_Text, exception.Message, "");
            }
        }
    }

    /// <summary>
    /// Decides whether the timer owned by the visible File Results panel may
    /// launch a reload. The caller captures activity before beginning any
    /// Worker-thread page work and passes the observed value back here.
    /// </summary>
    internal static bool CanStartAutomaticFileRefresh(
        bool isLoadingMoreFiles,
        bool isFileResultsLoading,
        long activityVersionAtIntervalStart,
        long currentActivityVersion) =>
        !isLoadingMoreFiles &&
        !isFileResultsLoading &&
        activityVersionAtIntervalStart == currentActivityVersion;

    /// <summary>
    /// Returns the index of the first pending operation that may start, or -1. A candidate is
    /// skipped while its idle cancellation is pending, while any active operation shares a resource
    /// key, or while any earlier pending operation shares one, so a later job never overtakes an
    /// earlier one on the same resource. For example, with active {x} and pending [A{x}, B{x,y},
    /// C{z}], A and B are blocked and 2 is returned for C.
    /// </summary>
    private int FindNextRunnableOperationIndex()
    {
        for (int index = 0; index < _pendingOperations.Count; index++)
        {
            var candidate = _pendingOperations[index];
            if (candidate.Job.IsIdleCancellationPending) continue;
            if (_activeOperations.Any(active => active.ResourceKeys.Overlaps(candidate.ResourceKeys))) continue;
            if (_pendingOperations.Take(index).Any(earlier => earlier.ResourceKeys.Overlaps(candidate.ResourceKeys))) continue;
            return index;
        }
        return -1;
    }
}
