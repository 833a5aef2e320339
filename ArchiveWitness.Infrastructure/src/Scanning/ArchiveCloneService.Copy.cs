/*
 * Copies every file of a clone job from the source archive to the target, so that a later run
 * carries on where this one stopped. A job item keyed by InventoryKey holds the prepared
 * ArchiveCloneSummary, which supplies the discovery skips and the warnings. Every other item of
 * the target archive holds an ArchiveCloneItemPlan in its ResultJson. For each unfinished item,
 * CopyItemAsync copies the file and commits its checkpoint, then CompleteCopyCleanupAsync finishes
 * it. The local Count function tallies each item and reports progress. Items already finished are
 * only counted, so the summary covers the whole job and not just this run.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Scanning;

/// <summary>
/// The clone run: the inventory is prepared once per job, then every pending item is copied with
/// verification and checkpointed, so an interrupted clone resumes with the first unfinished item.
/// </summary>
public sealed partial class ArchiveCloneService
{
    /// <summary>
    /// Returns totals for every file item of the target archive. A pause ends the run with
    /// JobPauseRequestedException, either between items or during a copy. Cancelling the job token
    /// ends it with OperationCanceledException.
    /// </summary>
    public async Task<ArchiveCloneSummary> CloneAsync(
        Guid jobId,
        ArchiveCloneDefinition definition,
        IResumableJobControl control,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(control);
        var items = await _jobs.GetJobItemsAsync(jobId, cancellationToken).ConfigureAwait(false);
        // The inventory item must match both the key and the target archive, so items that belong
        // to another archive never count as this clone's preparation.
        if (!items.Any(item => item.ItemKey == InventoryKey && item.ArchiveId == definition.Target.Id))
        {
            await PrepareInventoryAsync(jobId, definition, progress, cancellationToken).ConfigureAwait(false);
            // The items are read again so the list holds the inventory and file items that
            // preparation just saved; if there is no single inventory item, Single below throws.
            items = await _jobs.GetJobItemsAsync(jobId, cancellationToken).ConfigureAwait(false);
        }

        var inventory = items.Single(item => item.ItemKey == InventoryKey && item.ArchiveId == definition.Target.Id);
        var prepared = JsonSerializer.Deserialize<ArchiveCloneSummary>(inventory.ResultJson!)!;
        var files = items.Where(item => item.ItemKey != InventoryKey && item.ArchiveId == definition.Target.Id).ToArray();
        // Negative expected sizes count as zero, so sizes 100, -1 and 50 give a total of 150
        // bytes.
        long totalBytes = files.Sum(static item => Math.Max(0, item.ExpectedSize));
        // Skipped starts from the files that preparation already skipped, so they appear in the
        // summary next to the skips made during copying.
        long verified = 0, failed = 0, mismatches = 0, skipped = prepared.SkippedFiles, done = 0, doneBytes = 0;
        foreach (var original in files)
        {
            var item = original;
            // Items finished in an earlier run only count towards the summary.
            if (item.State is not (PersistentJobItemState.Pending or PersistentJobItemState.Running or PersistentJobItemState.Interrupted))
            {
                Count(item);
                continue;
            }

            // A pause is checked before an item starts, so every item handled so far is already
            // checkpointed and counted.
            if (control.IsPauseRequested) throw new JobPauseRequestedException();
            // The item token lets a pause or skip cancel this one copy; the catch filters below
            // tell that apart from job cancellation by checking the job token.
            var itemToken = control.BeginCurrentItem(cancellationToken);
            try
            {
                // A skip asked for before the copy began marks the item Skipped without touching
                // the file.
                if (control.ConsumeSkipCurrentItemRequest())
                {
                    item = item with { State = PersistentJobItemState.Skipped, UpdatedAtUtc = _clock.UtcNow, CompletedAtUtc = _clock.UtcNow };
                    await _jobs.SaveJobItemAsync(item, cancellationToken).ConfigureAwait(false);
                    Count(item);
                    continue;
                }

                // The running tallies are passed so the byte progress of this file continues from
                // the bytes already done.
                item = await CopyItemAsync(item, definition, progress, done, failed, files.Length, doneBytes, totalBytes, itemToken).ConfigureAwait(false);
                // Cleanup runs with the job token rather than the item token, so a pause or skip
                // that arrives after the copy cannot interrupt it.
                item = await CompleteCopyCleanupAsync(item, definition.Target, cancellationToken).ConfigureAwait(false);
                Count(item);
            }
            // A pause or skip asked for while a file is being copied cancels only that file.
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && control.IsPauseRequested)
            {
                throw new JobPauseRequestedException();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && control.ConsumeSkipCurrentItemRequest())
            {
                // This branch runs only when the filter has consumed a pending skip. The save uses
                // CancellationToken.None because the item token is already cancelled. When neither
                // filter matches, the cancellation propagates to the caller.
                item = item with { State = PersistentJobItemState.Skipped, UpdatedAtUtc = _clock.UtcNow, CompletedAtUtc = _clock.UtcNow };
                await _jobs.SaveJobItemAsync(item, CancellationToken.None).ConfigureAwait(false);
                Count(item);
            }
            finally
            {
                // Runs on every path, including continue and thrown exceptions, so each
                // BeginCurrentItem has a matching EndCurrentItem.
                control.EndCurrentItem();
            }
        }

        return new ArchiveCloneSummary(verified, failed, mismatches, skipped, prepared.DiscoveryWarnings, files.Length, totalBytes);

        // Called exactly once per file item. A Skipped item counts as skipped; otherwise a
        // verified result counts as verified and anything else as failed, including an item with
        // no plan result. A source mismatch is counted separately, so a verified copy whose source
        // differed from its references adds one to both verified and mismatches.
        void Count(PersistentJobItemRecord item)
        {
            done++;
            doneBytes += Math.Max(0, item.ExpectedSize);
            var result = item.ResultJson is null ? null : JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson)?.Result;
            if (item.State == PersistentJobItemState.Skipped) skipped++;
            else if (result?.CopyVerified == true) verified++;
            else failed++;
            if (result?.SourceMismatch == true) mismatches++;
            // Each finished item is reported, so the last one counts and a failure reaches the log.
            progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Hashing, files.Length, done, failed, totalBytes, doneBytes,
                item.RelativePath, item.ErrorMessage ?? result?.Message ?? string.Empty, 0, "files"));
        }
    }

    /// <summary>
    /// Copies one file with verification and commits its checkpoint: the target record and its
    /// evidence on success, the failure on the item otherwise.
    /// </summary>
    private async Task<PersistentJobItemRecord> CopyItemAsync(
        PersistentJobItemRecord item,
        ArchiveCloneDefinition definition,
        IProgress<ArchiveScanProgress>? progress,
        long done,
        long failed,
        long total,
        long doneBytes,
        long totalBytes,
        CancellationToken token)
    {
        // The plan stored on the item supplies the operation id, the target ids and path, and the
        // reference digests the source must match.
        var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson!)!;
        var relativePath = item.RelativePath!;
        var started = _clock.UtcNow;
        // The item is saved as Running before the copy, with its attempt count raised.
        // StartedAtUtc keeps the first attempt's time across resumes.
        item = item with { State = PersistentJobItemState.Running, Attempts = item.Attempts + 1, StartedAtUtc = item.StartedAtUtc ?? started, UpdatedAtUtc = started };
        await _jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
        // Progress adds this file's bytes read to the bytes already done. The done and failed
        // counts are those at the time of the call.
        var copyProgress = new CopyProgress(hash => progress?.Report(new ArchiveScanProgress(
            ArchiveScanPhase.Hashing, total, done, failed, totalBytes, doneBytes + hash.BytesRead, relativePath, relativePath, 0, "files")));
        ArchiveCopyResult copy;
        try
        {
            copy = await _writer.CopyVerifiedFileAsync(
                definition.Source,
                definition.Target,
                relativePath,
                plan.OperationId,
                definition.Hashing,
                definition.ConfirmedAtUtc,
                copyProgress,
                token,
                requiredSourceDigests: plan.References.Select(static reference => new FileDigestValue(reference.Algorithm, reference.Digest)).ToArray()).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Access denied becomes PermissionDenied and every other caught failure becomes
            // Failed. Both results carry CopyVerified false, so Count tallies the item as failed.
            var failedAt = _clock.UtcNow;
            item = item with
            {
                State = exception is UnauthorizedAccessException ? PersistentJobItemState.PermissionDenied : PersistentJobItemState.Failed,
                ErrorKind = exception.GetType().Name,
                ErrorMessage = exception.Message,
                ResultJson = JsonSerializer.Serialize(plan with { Result = new ArchiveCloneItemResult(plan.TargetFileId, false, false, exception.Message) }),
                UpdatedAtUtc = failedAt,
                CompletedAtUtc = failedAt,
            };
            // Committed as a checkpoint, so the failure stands among the job's results.
            var failedRead = new HashResult(HashResultState.Failed, 0, default, null, 1, exception.Message);
            // The commit uses CancellationToken.None so it completes even after the item token is
            // cancelled. The record the commit returns is what CloneAsync goes on with.
            return await _checkpoints.CommitCloneCheckpointAsync(new ArchiveCloneCheckpoint(
                item, null!, null!, failedRead, failedRead, plan.References, failedAt,
                definition.Source.RootPath, definition.Target.RootPath, plan.TargetRelativePath), CancellationToken.None).ConfigureAwait(false);
        }

        var observedAt = _clock.UtcNow;
        // A mismatch needs a successful source read and at least one plan reference, and then some
        // reference lacking a digest of the same algorithm with an equal value. Case is ignored,
        // so reference "AB12" matches read digest "ab12".
        var sourceMismatch = copy.SourceRead is { IsSuccess: true } read && plan.References.Count > 0
            && !plan.References.All(reference => read.Digests?.Any(digest => digest.Algorithm == reference.Algorithm
                && string.Equals(digest.Value, reference.Digest, StringComparison.OrdinalIgnoreCase)) == true);
        // The copy is installed now, so its checkpoint is committed even when a pause or skip
        // arrives meanwhile.
        var source = await _catalog.GetFileAsync(plan.SourceFileId, CancellationToken.None).ConfigureAwait(false)
            ?? new FileIntegrityRecord(plan.SourceFileId, definition.Source.Id, relativePath);
        // The source record gains this run's observation whenever the writer returned a source
        // read, whether or not the copy verified.
        if (copy.SourceRead is { } sourceRead) source.RecordObservation(Observation(sourceRead, observedAt));
        FileIntegrityRecord? target = null;
        // A target record is created and approved only for a verified copy that has a target read.
        if (copy.CopyVerified && copy.TargetRead is { } targetRead)
        {
            target = new FileIntegrityRecord(plan.TargetFileId, definition.Target.Id, plan.TargetRelativePath ?? relativePath);
            target.RecordObservation(Observation(targetRead, observedAt));
            target.ApproveCurrentContent(observedAt, copy.Message);
        }

        // CompletedBytes is set to the expected size for both outcomes, because the item is
        // finished either way.
        var completed = item with
        {
            State = copy.CopyVerified ? PersistentJobItemState.Completed : PersistentJobItemState.Failed,
            CompletedBytes = item.ExpectedSize,
            ErrorMessage = copy.CopyVerified ? null : copy.Message,
            ResultJson = JsonSerializer.Serialize(plan with
            {
                PreparedCopy = copy,
                ObservedAtUtc = observedAt,
                SourceArchiveId = definition.Source.Id,
                Result = new ArchiveCloneItemResult(plan.TargetFileId, copy.CopyVerified, sourceMismatch, copy.Message),
            }),
            UpdatedAtUtc = observedAt,
            CompletedAtUtc = observedAt,
        };
        return await _checkpoints.CommitCloneCheckpointAsync(new ArchiveCloneCheckpoint(
            completed,
            source,
            target!,
            copy.SourceRead ?? new HashResult(HashResultState.Failed, 0, default, null, 1, copy.Message),
            copy.TargetRead ?? new HashResult(HashResultState.Failed, 0, default, null, 1, copy.Message),
            plan.References,
            observedAt,
            definition.Source.RootPath,
            definition.Target.RootPath,
            plan.TargetRelativePath,
            ConfirmingSourceRead: copy.ConfirmingSourceRead), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// An observation counts as successful only when the read succeeded and has a primary digest.
    /// Otherwise it is recorded as failed, with the read's error or, failing that, the name of its
    /// state.
    /// </summary>
    internal static FileObservation Observation(HashResult read, DateTimeOffset observedAtUtc)
        => read.IsSuccess && read.PrimaryDigest is { } digest
            ? FileObservation.Successful(read.Size, read.LastWriteTimeUtc, digest, read.Sha256, observedAtUtc)
            : FileObservation.Failed(read.Size, read.LastWriteTimeUtc, ChecksumState.Failed, observedAtUtc, read.Error ?? read.State.ToString());
}
