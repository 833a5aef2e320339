/*
 * Saves and restores the durable job rows shown in the main window's job pane, and keeps the
 * in-memory resource claims that stop overlapping jobs from running together. At startup, stored
 * records are loaded and some are rewritten: queued ones become Interrupted, and some interrupted
 * kinds become Failed. Each is then rebuilt as a row with its metadata, claims and item-file
 * claims. A change to a job's progress marks it dirty, and one background pump writes dirty
 * snapshots in five-second sweeps. A final snapshot waits for any pump write already in flight and
 * stops the pump from marking that job dirty again. Snapshot writes are serialized through one
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia.Threading;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Gives each pending operation a waiting message from the first reason that applies. The
    /// reasons, in order, are: an active operation shares a resource key with it; an earlier
    /// pending operation shares one; or the active count has reached MaxConcurrentOperations. A
    /// pending operation that matches none of these gets no message. Example: pending A then B,
    /// both keyed to the same volume, with nothing active and room under the limit. A is left
    /// alone, and B is marked as waiting behind A.
    /// </summary>
    private void MarkResourceWaitingJobs()
    {
        for (var index = 0; index < _pendingOperations.Count; index++)
        {
            var pending = _pendingOperations[index];
            var active = _activeOperations.FirstOrDefault(candidate => candidate.ResourceKeys.Overlaps(pending.ResourceKeys));
            if (active is not null)
            {
                pending.Job.MarkWaitingForResource(string.Format(CultureInfo.CurrentCulture,
                    Text.Main_Jobs.OperationQueue_MarkResourceWaitingJobs_WaitingForToRelease_Text, active.Job.Name));
                continue;
            }

            // Take(index) looks only at operations ahead in the queue, so queue order decides
            // which of two overlapping pending jobs waits.
            var earlier = _pendingOperations.Take(index).FirstOrDefault(candidate => candidate.ResourceKeys.Overlaps(pending.ResourceKeys));
            if (earlier is not null)
            {
                pending.Job.MarkWaitingForResource(string.Format(CultureInfo.CurrentCulture,
                    Text.Main_Jobs.OperationQueue_MarkResourceWaitingJobs_WaitingBehindEarlierQueued_Text, earlier.Job.Name));
                continue;
            }

            if (_activeOperations.Count >= MaxConcurrentOperations)
            {
                pending.Job.MarkWaitingForResource(string.Format(CultureInfo.CurrentCulture,
                    Text.Main_Jobs.OperationQueue_MarkResourceWaitingJobs_WaitingForOneOf_Text, MaxConcurrentOperations));
            }
        }
    }

    /// <summary>
    /// Returns how many rows were added, or 0 when there is no store. Records whose ID already has
    /// a row in Jobs are skipped, so a second call adds nothing for jobs it already restored.
    /// </summary>
    private async Task<int> RestorePersistedJobsAsync(CancellationToken cancellationToken = default)
    {
        if (_jobStore is null)
        {
            return 0;
        }

        var records = await _jobStore.GetStartupJobsAsync(MainJobsPaneHistoryLimit, cancellationToken);
        // Claims for all jobs are read in one call and grouped by job ID. A record with no stored
        // claims therefore gets an empty group rather than a store call of its own.
        var persistedClaims = (await _jobStore.GetResourceClaimsAsync(null, cancellationToken)).ToLookup(claim => claim.JobId);
        var restored = 0;
        foreach (var original in records)
        {
            if (Jobs.Any(job => job.Id == original.Id))
            {
                continue;
            }

            var record = original;
            // A record still Queued is saved as Interrupted before the other checks, so the checks
            // below already see Interrupted. The legacy.in-session kind gets its own message.
            if (record.State == PersistentJobState.Queued)
            {
                record = record with
                {
                    State = PersistentJobState.Interrupted,
                    CurrentMessage = record.Kind == "legacy.in-session" ? Text.Main_Jobs.OperationQueue_RestorePersistedJobsAsync_ThisJobCameFrom_CurrentMessage : Text.Main_Jobs.Cancel_RestoredQueue,
                    IsIndeterminate = false,
                    UpdatedAtUtc = _clock.UtcNow
                };
                await _jobStore.SaveJobAsync(record, cancellationToken);
            }
            // Matches any state ordered below Cancelling, or Interrupted. Such a transactional
            // restore, including one just converted from Queued, is closed as Failed with equal
            // update and completion times.
            if (string.Equals(record.Kind, "archive.transactional-restore", StringComparison.Ordinal)
                && record.State is < PersistentJobState.Cancelling or PersistentJobState.Interrupted)
            {
                var interruptedAt = _clock.UtcNow;
                record = record with
                {
                    State = PersistentJobState.Failed,
                    CurrentMessage = Text.Main_Jobs.OperationQueue_RestorePersistedJobsAsync_ThisRestoreWasInterrupted_CurrentMessage,
                    IsIndeterminate = false,
                    UpdatedAtUtc = interruptedAt,
                    CompletedAtUtc = interruptedAt
                };
                await _jobStore.SaveJobAsync(record, cancellationToken);
            }
            // A file-scope policy job whose state still holds claims is closed as Failed. The
            // claim lookups below then work from the Failed state.
            if (string.Equals(record.Kind, "archive.file-scope-policy", StringComparison.Ordinal)
                && RetainsResourceClaims(record.State))
            {
                var interruptedAt = _clock.UtcNow;
                record = record with
                {
                    State = PersistentJobState.Failed,
                    CurrentMessage = InterruptedFileScopeMessage,
                    IsIndeterminate = false,
                    UpdatedAtUtc = interruptedAt,
                    CompletedAtUtc = interruptedAt
                };
                await _jobStore.SaveJobAsync(record, cancellationToken);
            }

            // Rebuilds the durable metadata from the stored record, casting the stored masks back
            // to OperationFacts. The snapshot paths need this entry in _jobMetadata, or they
            // ignore the job.
            var metadata = new DurableOperationMetadata(
                record.Kind,
                record.DefinitionVersion,
                record.DefinitionJson,
                record.ArchiveIds,
                record.ResourceKeys,
                (OperationFacts)record.ChangesMask,
                (OperationFacts)record.DependsOnMask,
                record.StartMessage,
                record.ShowFailureDialog);
            _jobMetadata[record.Id] = metadata;

            var job = JobRowViewModel.Restore(record);
            // Stored claims are loaded only for states that keep claims, and they are normalized
            // before use. Other states get none.
            var claimDefinitions = RetainsResourceClaims(record.State)
                ? NormalizeClaimDefinitions(persistedClaims[record.Id].Select(claim => new ResourceClaimDefinition(
                    claim.ResourceKind, claim.ResourceKey, claim.Effects, claim.DisplayName)))
                : Array.Empty<ResourceClaimDefinition>();
            var itemFileIds = RetainsResourceClaims(record.State)
                ? await _jobStore.GetJobItemFileIdsAsync(record.Id, cancellationToken)
                : Array.Empty<Guid>();
            // A row saved without claims or item targets gets its claims rebuilt
            // from the worker definition so resumed work stays protected.
            if (claimDefinitions.Length is 0 && itemFileIds.Count is 0 && RetainsResourceClaims(record.State))
            {
                claimDefinitions = await ReconstructClaimDefinitionsAsync(record, cancellationToken);
                // The rebuilt claims are saved with the record, so the next startup finds them
                // stored.
                await _jobStore.SaveJobWithClaimsAsync(record, claimDefinitions, cancellationToken);
            }
            SetJobClaimDefinitions(job, claimDefinitions);
            if (itemFileIds.Count > 0)
            {
                // The item-file effects start from the job's change facts. Removal adds
                // PhysicalWrite on top of those.
                var itemFileEffects = ToResourceEffects((OperationFacts)record.ChangesMask);
                if (record.Kind == RemovalOperationKind)
                {
                    itemFileEffects |= ResourceEffect.PhysicalWrite;
                }
                if (string.Equals(record.Kind, "archive.content-scan", StringComparison.Ordinal)
                    || string.Equals(record.Kind, "media.validation", StringComparison.Ordinal))
                {
                    // These workers read the cataloged bytes of the selected files.
                    itemFileEffects |= ResourceEffect.ReadContent;
                }
                SetJobItemFileClaims(job, itemFileIds, itemFileEffects);
            }
            if (record.ResumePromptSuppressed)
            {
                _resumePromptSuppressedJobIds.Add(record.Id);
            }
            // Eight kinds get resumable controls. The argument is true only for content-scan,
            // clone, media.validation and the peer desired-version kind.
            if (record.Kind == SelectionDecisionOperationKind
                || record.Kind == ManifestReconcileOperationKind
                || string.Equals(record.Kind, "archive.content-scan", StringComparison.Ordinal)
                || string.Equals(record.Kind, CloneOperationKind, StringComparison.Ordinal)
                || string.Equals(record.Kind, SyncCopyOperationKind, StringComparison.Ordinal)
                || string.Equals(record.Kind, RemovalOperationKind, StringComparison.Ordinal)
                || string.Equals(record.Kind, "media.validation", StringComparison.Ordinal)
                || string.Equals(record.Kind, PeerDesiredVersionOperationKind, StringComparison.Ordinal))
            {
                job.EnableResumableControls(record.Kind != RemovalOperationKind
                    && record.Kind != SyncCopyOperationKind
                    && record.Kind != SelectionDecisionOperationKind
                    && record.Kind != ManifestReconcileOperationKind);
            }
            // Idle cancellation is offered when Resume is shown, or when an interrupted job never
            // started. An interrupted metadata refresh gets it however far it got.
            if (job.ShowResume || (record.State == PersistentJobState.Interrupted
                && (record.StartedAtUtc is null || record.Kind == "archive.metadata-refresh")))
            {
                job.EnableIdleCancellation(() => CancelIdleJobAsync(job));
            }
            // The handler is attached before the row is added, so any later snapshot change is
            // queued for saving.
            job.SnapshotChanged += OnJobSnapshotChanged;

            Jobs.Add(job);
            restored++;
        }

        return restored;
    }

    /// <summary>
    /// Ignores events when there is no store, when the sender is not a job row, or when the job has
    /// no durable metadata.
    /// </summary>
    private void OnJobSnapshotChanged(object? sender, EventArgs args)
    {
        if (_jobStore is null || sender is not JobRowViewModel job || !_jobMetadata.ContainsKey(job.Id))
        {
            return;
        }

        // An idle cancellation persists its own Cancelling snapshot.
        if (job.IsIdleCancellationPending && job.GetPersistentState() == PersistentJobState.Cancelling)
        {
            return;
        }

        // A job that has left the running state but is still active is being
        // finalized; its final snapshot is persisted separately.
        if (!job.IsRunning
            && !job.IsQueued
            && _activeOperations.Any(operation => ReferenceEquals(operation.Job, job)))
        {
            return;
        }

        // Marking the job dirty and starting the pump share one lock. This way a new pump starts
        // only when none is running or the previous one has finished.
        lock (_jobPersistenceSync)
        {
            _dirtyJobIds.Add(job.Id);
            if (_jobPersistencePump is null || _jobPersistencePump.IsCompleted)
            {
                _jobPersistencePump = PumpDirtyJobSnapshotsAsync();
            }
        }
    }

    /// <summary>
    /// Each sweep first waits five seconds, then takes all dirty IDs under the lock and writes them
    /// one by one. Changes within a sweep are coalesced. For example, a job that reports fifty
    /// progress updates within five seconds gets a single write. The loop ends only when a sweep
    /// finishes with nothing dirty.
    /// </summary>
    private async Task PumpDirtyJobSnapshotsAsync()
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            Guid[] dirtyIds;
            lock (_jobPersistenceSync)
            {
                dirtyIds = _dirtyJobIds.ToArray();
                _dirtyJobIds.Clear();
            }

            foreach (var id in dirtyIds)
            {
                // Jobs that have left the Jobs list, or have no metadata, are dropped from this
                // sweep and not re-marked.
                var job = Jobs.FirstOrDefault(candidate => candidate.Id == id);
                if (job is null || !_jobMetadata.TryGetValue(id, out var metadata))
                {
                    continue;
                }

                // Register the write as in-flight before it starts so a finalizer
                // arriving during this sweep waits for this snapshot instead of
                // being overtaken by it.
                var inFlight = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_jobPersistenceSync)
                {
                    // A job being finalized is skipped. The final-snapshot path writes it and owns
                    // its last state.
                    if (_finalizingJobIds.Contains(id))
                    {
                        continue;
                    }
                    _inFlightJobPersistences[id] = inFlight;
                }
                try
                {
                    await PersistJobSnapshotAsync(job, metadata, CancellationToken.None);
                    // A successful write resets the failure count, so a later failure is reported
                    // again.
                    _jobPersistenceFailureCounts.Remove(id);
                }
                catch (Exception ex)
                {
                    // Counts consecutive failures per job: the first failure gives 1, the next
                    // gives 2, and so on.
                    var failures = _jobPersistenceFailureCounts.TryGetValue(id, out var previous)
                        ? previous + 1
                        : 1;
                    _jobPersistenceFailureCounts[id] = failures;
                    // Keep dirtiness for retry, but never resurrect a job whose final
                    // persistence has already claimed this ID.
                    lock (_jobPersistenceSync)
                    {
                        if (!_finalizingJobIds.Contains(id))
                        {
                            _dirtyJobIds.Add(id);
                        }
                    }
                    // Report only the first failure; later sweeps retry silently.
                    if (failures == 1)
                    {
                        StatusMessage = string.Format(CultureInfo.CurrentCulture,
                            Text.Main_Jobs.OperationQueue_PumpDirtyJobSnapshotsAsync_JobProgressWillBe_StatusMessage, ex.Message);
                    }
                }
                finally
                {
                    lock (_jobPersistenceSync)
                    {
                        // The entry is removed only if it is still this sweep's completion source.
                        if (_inFlightJobPersistences.TryGetValue(id, out var current)
                            && ReferenceEquals(current, inFlight))
                        {
                            _inFlightJobPersistences.Remove(id);
                        }
                    }
                    // Completing the source releases any finalizer waiting on it.
                    // RunContinuationsAsynchronously keeps that finalizer's continuation from
                    // running inline inside this finally block.
                    inFlight.TrySetResult(true);
                }
            }

            // Failed writes were re-added as dirty, so a job that keeps failing keeps the pump
            // looping every five seconds.
            lock (_jobPersistenceSync)
            {
                if (_dirtyJobIds.Count == 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Order matters here. First the job is marked finalizing and dropped from the dirty set, so
    /// the pump cannot pick it up again. Next comes the wait for any pump write already in flight.
    /// Only then is the final snapshot written, so it is the last write for the job. Claims are
    /// released only when the final state no longer keeps them, and a prepared snapshot's state
    /// takes precedence over the row's.
    /// </summary>
    private async Task PersistFinalJobSnapshotAsync(
        JobRowViewModel job,
        DurableOperationMetadata metadata,
        CancellationToken cancellationToken,
        PersistentJobRecord? preparedSnapshot = null)
    {
        Task? inFlight;
        lock (_jobPersistenceSync)
        {
            _finalizingJobIds.Add(job.Id);
            _dirtyJobIds.Remove(job.Id);
            inFlight = _inFlightJobPersistences.TryGetValue(job.Id, out var running) ? running.Task : null;
        }
        try
        {
            if (inFlight is not null)
            {
                await inFlight;
            }
            await PersistJobSnapshotAsync(job, metadata, cancellationToken, preparedSnapshot);
            if (!RetainsResourceClaims(preparedSnapshot?.State ?? job.GetPersistentState()))
            {
                RemoveJobClaimDefinitions(job.Id);
            }
        }
        finally
        {
            // Clears the finalizing mark even when the write throws. Otherwise the pump would skip
            // this job for good.
            lock (_jobPersistenceSync)
            {
                _dirtyJobIds.Remove(job.Id);
                _finalizingJobIds.Remove(job.Id);
            }
        }
    }

    /// <summary>
    /// Stores the first snapshot of a queued job with its resource claims: through the reviewed
    /// plan when there is one, with the file selection when the job works on one and the store
    /// keeps selections, otherwise as the job and its claims.
    /// </summary>
    private async Task PersistInitialJobSnapshotAsync(
        JobRowViewModel job,
        DurableOperationMetadata metadata,
        IReadOnlyList<ResourceClaimDefinition> claims,
        DurableFileSelectionSnapshot? selection,
        IPreparedJobPlan? plan)
    {
        if (_jobStore is null)
        {
            return;
        }
        // The record is built before waiting on the gate, so it reflects the row as it was when
        // the call was made.
        var snapshot = CreatePersistentJobRecord(job, metadata);
        // Shares the gate with snapshot writes, so an initial save and a progress save for the
        // same job cannot run at once.
        await _jobPersistenceGate.WaitAsync();
        try
        {
            if (plan is not null)
                await plan.SaveJobAsync(snapshot, claims, CancellationToken.None);
            else if (selection is not null && _jobStore is IFileSelectionJobStore selectionStore)
                await selectionStore.SaveJobWithFileSelectionAsync(snapshot, claims, selection, CancellationToken.None);
            else
                await _jobStore.SaveJobWithClaimsAsync(snapshot, claims, CancellationToken.None);
        }
        finally
        {
            _jobPersistenceGate.Release();
        }
    }

    /// <summary>
    /// Cancels a job that is not running: a queued job leaves the queue, and a paused or
    /// interrupted one gives up its saved work, unless it left file changes to roll back, in which
    /// case it stays paused as a running cancellation does. The final snapshot releases its
    /// resource claims.
    /// </summary>
    private async Task CancelIdleJobAsync(JobRowViewModel job)
    {
        // A second cancellation of the same job, while the first is still writing, returns at
        // once.
        if (_idleCancellationWrites.ContainsKey(job.Id))
        {
            return;
        }
        // The job is taken off the pending queue first, so it cannot start while its cancellation
        // is being saved.
        _pendingOperations.RemoveAll(operation => ReferenceEquals(operation.Job, job));
        // While this flag is set, OnJobSnapshotChanged skips the Cancelling snapshot. The final
        // save below writes it instead.
        job.SetIdleCancellationPending(true);
        async Task CancelAndSaveAsync()
        {
            var metadata = _jobMetadata.GetValueOrDefault(job.Id);
            // Without metadata the kind is passed as an empty string, and no final snapshot is
            // written.
            await FinalizeRunningCancellationAsync(job, metadata?.Kind ?? string.Empty);
            if (metadata is not null)
            {
                await PersistFinalJobSnapshotAsync(job, metadata, CancellationToken.None);
            }
        }
        try
        {
            // The task is stored before it is awaited, so a repeated request made during the write
            // sees the entry and returns.
            var write = CancelAndSaveAsync();
            _idleCancellationWrites[job.Id] = write;
            await write;
        }
        finally
        {
            // The entry and the flag are cleared even on failure, and the queue context is
            // refreshed so busy state and commands update.
            _idleCancellationWrites.Remove(job.Id);
            job.SetIdleCancellationPending(false);
            RefreshOperationQueueContext();
        }
    }

    /// <summary>
    /// Writes the prepared snapshot as given, or builds one from the row. The gate keeps one write
    /// at a time, and Task.Run moves the store call off the calling thread.
    /// </summary>
    private async Task PersistJobSnapshotAsync(
        JobRowViewModel job,
        DurableOperationMetadata metadata,
        CancellationToken cancellationToken,
        PersistentJobRecord? preparedSnapshot = null)
    {
        if (_jobStore is null)
        {
            return;
        }

        var snapshot = preparedSnapshot ?? CreatePersistentJobRecord(job, metadata);
        await _jobPersistenceGate.WaitAsync(cancellationToken);
        try
        {
            await Task.Run(() => _jobStore.SaveJobAsync(snapshot, cancellationToken), cancellationToken);
        }
        finally
        {
            _jobPersistenceGate.Release();
        }
    }

    /// <summary>
    /// Combines the row's live progress and timing with the fixed durable metadata. The update time
    /// comes from the clock at build time, and the suppressed resume prompt comes from the
    /// in-memory set.
    /// </summary>
    private PersistentJobRecord CreatePersistentJobRecord(
        JobRowViewModel job,
        DurableOperationMetadata metadata) =>
        new(
            job.Id,
            metadata.Kind,
            metadata.DefinitionVersion,
            job.Name,
            job.GetPersistentState(),
            metadata.DefinitionJson,
            metadata.ArchiveIds,
            metadata.ResourceKeys,
            (long)metadata.Changes,
            (long)metadata.DependsOn,
            metadata.StartMessage,
            job.CurrentFile,
            job.Progress,
            job.Throughput,
            job.Eta,
            job.ProgressPercent,
            job.IsIndeterminate,
            job.TotalItems,
            job.CompletedItems,
            job.FailedItems,
            job.TotalBytes,
            job.CompletedBytes,
            job.CurrentItemKey,
            job.CurrentPath,
            metadata.ShowFailureDialog,
            job.CreatedAtUtc,
            _clock.UtcNow,
            job.StartedAtUtc,
            job.CompletedAtUtc,
            job.ApplicationVersion,
            job.LogFilePath,
            _resumePromptSuppressedJobIds.Contains(job.Id));

    /// <summary>
    /// Throws if the job has no durable metadata. Callers that can meet a job without metadata read
    /// _jobMetadata directly instead.
    /// </summary>
    private DurableOperationMetadata GetMetadata(JobRowViewModel job)
    {
        if (!_jobMetadata.TryGetValue(job.Id, out var metadata))
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                Text.Main_Jobs.OperationQueue_GetMetadata_DurableMetadataIsMissing_Text, job.Id));
        }
        return metadata;
    }

    /// <summary>
    /// Polls every 25 ms until nothing is active or pending and IsBusy is false, then runs the
    /// action once. There is no timeout, so a queue that keeps refilling delays the action.
    /// </summary>
    private async Task RunAfterQueuedOperationsAsync(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        while (_activeOperations.Count > 0 || _pendingOperations.Count > 0 || IsBusy)
        {
            await Task.Delay(25);
        }

        await action();
    }

    /// <summary>
    /// Lazily yields one key per archive ID. A catalog not found in Archives gets a key built from
    /// the archive ID. A found catalog gets its storage key, so two archives on the same volume
    /// share a key and do not run together.
    /// </summary>
    private IEnumerable<string> ResolveDefaultResourceKeys(IEnumerable<Guid> archiveIds)
    {
        foreach (var archiveId in archiveIds)
        {
            var catalog = Archives.FirstOrDefault(item => item.Catalog?.Id == archiveId)?.Catalog;
            yield return catalog is null
                ? string.Format(CultureInfo.CurrentCulture,
                    Text.Main_Jobs.OperationQueue_ResolveDefaultResourceKeys_Archive_Text, archiveId)
                : GetStorageResourceKey(catalog.RootPath, catalog.VolumeIdentity);
        }
    }

    /// <summary>
    /// The trimmed volume identity is preferred. Otherwise the key uses the root of the full path.
    /// Example: on Windows, D:\Photos\Archive gives root D:\, which trims to D:. On a Unix root the
    /// trim leaves nothing, so the root "/" itself is used.
    /// </summary>
    private static string GetStorageResourceKey(string rootPath, string volumeIdentity)
    {
        if (!string.IsNullOrWhiteSpace(volumeIdentity))
        {
            return string.Format(CultureInfo.CurrentCulture,
                Text.Main_Jobs.OperationQueue_GetStorageResourceKey_Volume_Text, volumeIdentity.Trim());
        }
        var fullPath = Path.GetFullPath(rootPath);
        var pathRoot = Path.GetPathRoot(fullPath) ?? fullPath;
        var trimmedRoot = pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Format(CultureInfo.CurrentCulture,
            Text.Main_Jobs.OperationQueue_GetStorageResourceKey_Root_Text,
            trimmedRoot.Length is 0 ? pathRoot : trimmedRoot);
    }

    private static OperationFacts GetArchiveScanChanges(ArchiveScanOptions options)
    {
        // With hashing, the changes also include ArchiveIdentity on top of paths and inventory.
        return options.HashFiles
            ? OperationFacts.PhysicalPaths
                | OperationFacts.None
                | OperationFacts.ArchiveIdentity
                | OperationFacts.PhysicalPaths
                | OperationFacts.Inventory
            // Without hashing the scan never reads file contents.
            : OperationFacts.PhysicalPaths
                | OperationFacts.Inventory | OperationFacts.None;
    }

    /// <summary>
    /// Refreshes the selection and controlled-write contexts before raising IsBusy, so bindings
    /// read the updated state.
    /// </summary>
    private void RefreshOperationQueueContext()
    {
        RefreshSelectionContext();
        RefreshControlledWriteContext();
        OnPropertyChanged(nameof(IsBusy));
    }
    private void SetJobClaimDefinitions(
        JobRowViewModel owner,
        IReadOnlyList<ResourceClaimDefinition> definitions)
    {
        // Prepares the claim set with the flag off, then replaces the job's claim state through
        // the prepared overload.
        SetJobClaimDefinitions(owner, PrepareResourceClaimSet(definitions, false));
    }

    private void SetJobClaimDefinitions(JobRowViewModel owner, PreparedResourceClaimSet prepared)
    {
        // Clearing first also drops the job's item-file claims. Callers that need those must set
        // them again, as MergeAdditions does.
        RemoveJobClaimDefinitions(owner.Id);
        _jobClaimDefinitions[owner.Id] = prepared.Definitions;
        _claimOwners[owner.Id] = owner;
        // Keep the pre-started job subtree check O(1) per pending claim.
        _jobClaimIndexes[owner.Id] = prepared.Index;
        // Subtree claims are relative-path claims whose key ends in '/'. They are cached apart
        // from the rest.
        _jobSubtreeClaims[owner.Id] = prepared.Definitions
            .Where(c => c.ResourceKind == ResourceKind.RelativePath && c.ResourceKey.EndsWith('/'))
            .ToArray();
    }

    /// <summary>
    /// Removes the job from all six claim dictionaries, so no partial claim state is left for the
    /// job.
    /// </summary>
    private void RemoveJobClaimDefinitions(Guid jobId)
    {
        _jobClaimDefinitions.Remove(jobId);
        _jobClaimIndexes.Remove(jobId);
        _jobSubtreeClaims.Remove(jobId);
        _claimOwners.Remove(jobId);
        _jobItemFileClaimIds.Remove(jobId);
        _jobItemFileClaimEffects.Remove(jobId);
    }

    /// <summary>
    /// Normalizes the additions and returns when none remain. The store is written first and memory
    /// is merged after. If the store call throws, the in-memory claims are left unchanged.
    /// </summary>
    private async Task AddJobResourceClaimsAsync(
        JobRowViewModel owner,
        IReadOnlyList<ResourceClaimDefinition> additionalClaims,
        CancellationToken cancellationToken)
    {
        var additions = NormalizeClaimDefinitions(additionalClaims);
        if (additions.Length is 0)
        {
            return;
        }
        if (_jobStore is not null)
        {
            await _jobStore.AddResourceClaimsAsync(owner.Id, additions, cancellationToken);
        }

        void MergeAdditions()
        {
            // Existing and added claims are normalized together, so claims present in both can be
            // merged.
            var merged = NormalizeClaimDefinitions(_jobClaimDefinitions.TryGetValue(owner.Id, out var existing)
                ? existing.Concat(additions)
                : additions);
            // The item-file claims are kept across the replacement of the claim definitions.
            var hadItemFiles = _jobItemFileClaimIds.TryGetValue(owner.Id, out var itemFileIds);
            var itemFileEffects = _jobItemFileClaimEffects.TryGetValue(owner.Id, out var effects) ? effects : default;
            SetJobClaimDefinitions(owner, merged);
            if (hadItemFiles)
            {
                SetJobItemFileClaims(owner, itemFileIds!, itemFileEffects);
            }
        }

        // The merge runs inline when there is no Avalonia application or the caller is already on
        // the UI thread. Otherwise it is marshalled to the UI thread and awaited.
        if (Avalonia.Application.Current is null || Dispatcher.UIThread.CheckAccess())
        {
            MergeAdditions();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(MergeAdditions));
        }
    }

    /// <summary>
    /// Replaces the job's whole item-file set and its effects, and records the owner. The claim
    /// definitions are not touched.
    /// </summary>
    private void SetJobItemFileClaims(
        JobRowViewModel owner,
        IEnumerable<Guid> fileIds,
        ResourceEffect effects)
    {
        _claimOwners[owner.Id] = owner;
        _jobItemFileClaimIds[owner.Id] = fileIds.ToHashSet();
        _jobItemFileClaimEffects[owner.Id] = effects;
    }

}
