/*
 * Runs a saved sync-copy job between a left and a right archive. It loads the job's items, checks
 * free space for each destination, then runs every unfinished item according to the comparison
 * action read back from its saved JSON. Removals go to ArchiveRemovalService, evidence updates to
 * the catalog's evidence checkpoint store, and renames to ArchiveSyncRenameService. Copies and
 * replacements go through the write service and are then cleaned up by ArchiveCloneService. Each
 * item's outcome is folded into one summary, and the pause and skip control is consulted before
 * and during each item.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using LegacyOperationText = ArchiveWitness.Core.Services.LegacyOperationText;

namespace ArchiveWitness.Infrastructure.Scanning;

/// <summary>
/// When no space probe is passed, availableSpace stays null.
/// </summary>
public sealed class ArchiveSyncCopyService(
    ICatalogStore catalog,
    IPersistentJobStore jobs,
    IControlledArchiveWriteService writer,
    IClock clock,
    Func<string, long>? availableSpace = null)
{
    /// <summary>
    /// The sync-copy job body: every saved item is carried out in item order (copies and
    /// replacements with verification, removals, evidence updates and renames), each committed by
    /// its own checkpoint, so a resumed job continues with the first unfinished item and items
    /// finished earlier only count towards the summary.
    /// </summary>
    public async Task<ArchiveCloneSummary> RunAsync(
        Guid jobId,
        ArchiveSyncCopyDefinition definition,
        IResumableJobControl control,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(control);
        // The catalog must also implement the clone, removal and evidence checkpoint interfaces.
        // If any one is missing, the job throws here before any item is touched.
        var checkpoints = catalog as IArchiveCloneCheckpointStore
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_TheEvidenceCheckpointCould_Text));
        var removalCheckpoints = catalog as IArchiveRemovalCheckpointStore
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_TheEvidenceCheckpointCould_Text));
        var evidence = catalog as IArchiveSyncEvidenceCheckpointStore
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_EvidenceUpdateUnavailable_Text));
        // Both helpers share this service's dependencies. Only the cleanup service gets the space
        // probe, so its CheckSpace below depends on whether one was passed in.
        var renames = new ArchiveSyncRenameService(catalog, jobs, writer, clock);
        var cleanup = new ArchiveCloneService(catalog, jobs, writer, clock, availableSpace: availableSpace);

        // The list holds every item of the job, finished or not, in the order the store returns
        // them. That order is the order in which items are carried out.
        var items = await jobs.GetJobItemsAsync(jobId, token).ConfigureAwait(false);
        // Expected sizes are summed over all items, including those finished earlier, with
        // negatives clamped to zero. Sizes 100, -1 and 50 give 150, so the byte total stays the
        // same across resumes.
        long totalBytes = items.Sum(static item => Math.Max(0, item.ExpectedSize));
        // Each destination must hold the bytes still to be copied to it before anything starts.
        foreach (var group in items
            .Where(static item => item.State is PersistentJobItemState.Pending or PersistentJobItemState.Running or PersistentJobItemState.Interrupted
                && item.ArchiveId is not null
                && ActionOf(item) is ComparisonAction.CopyLeftToRight or ComparisonAction.CopyRightToLeft or ComparisonAction.ReplaceLeft or ComparisonAction.ReplaceRight)
            .GroupBy(static item => item.ArchiveId!.Value))
        {
            // Any archive id other than the left one is checked against the right archive's root.
            var archive = group.Key == definition.Left.Id ? definition.Left : definition.Right;
            // Only bytes still to be copied count here. For example, pending copies of 10 and 20
            // bytes to the right archive are checked as 30 bytes against the right root.
            cleanup.CheckSpace(archive.RootPath, group.Sum(static item => Math.Max(0, item.ExpectedSize)));
        }

        // done and doneBytes advance for every item passed to Count, whatever its state. The other
        // counters split items by outcome and action.
        long verified = 0, failed = 0, mismatches = 0, skipped = 0, removed = 0, replaced = 0, evidenceUpdates = 0, renamed = 0, done = 0, doneBytes = 0;
        foreach (var original in items)
        {
            // The foreach variable cannot be reassigned, so a local copy is used. The catch blocks
            // then see the item's latest record.
            var item = original;
            // Items that ended in an earlier run, whether completed, failed or skipped, are only
            // counted and never run again.
            if (item.State is not (PersistentJobItemState.Pending or PersistentJobItemState.Running or PersistentJobItemState.Interrupted))
            {
                Count(item);
                continue;
            }

            // A pause between items throws before the next item starts. That item keeps its saved
            // state, so a resumed job begins with it.
            if (control.IsPauseRequested) throw new JobPauseRequestedException();
            // The item runs under the token returned here rather than the job token. A pause or
            // skip can then cancel this one item.
            var itemToken = control.BeginCurrentItem(token);
            try
            {
                // A skip requested before the item starts marks it skipped without doing any of
                // its work.
                if (control.ConsumeSkipCurrentItemRequest())
                {
                    item = item with { State = PersistentJobItemState.Skipped, UpdatedAtUtc = clock.UtcNow, CompletedAtUtc = clock.UtcNow };
                    await jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
                    Count(item);
                    continue;
                }

                // The current counts are passed along so the item's own progress reports continue
                // from the job's position.
                item = await RunItemAsync(item, definition, checkpoints, removalCheckpoints, evidence, renames, cleanup, progress, items.Count, done, totalBytes, doneBytes, itemToken).ConfigureAwait(false);
                Count(item);
            }
            // A pause or skip asked for while an item is being carried out cancels only that item.
            catch (OperationCanceledException) when (!token.IsCancellationRequested && control.IsPauseRequested)
            {
                throw new JobPauseRequestedException();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && control.ConsumeSkipCurrentItemRequest())
            {
                // The skip is saved without a token so the record is stored even though this
                // item's work was cancelled. If the job token itself is cancelled, both filters
                // fail and the exception leaves the loop.
                item = item with { State = PersistentJobItemState.Skipped, UpdatedAtUtc = clock.UtcNow, CompletedAtUtc = clock.UtcNow };
                await jobs.SaveJobItemAsync(item, CancellationToken.None).ConfigureAwait(false);
                Count(item);
            }
            finally
            {
                // EndCurrentItem runs on every exit path, including the skip's continue and any
                // exception.
                control.EndCurrentItem();
            }
        }

        // items.Count is reported as the total. The fifth count is always zero in this service.
        return new ArchiveCloneSummary(verified, failed, mismatches, skipped, 0, items.Count, totalBytes, removed, replaced, evidenceUpdates, renamed);

        // Count is called once for each item the loop reaches. It reads the item's saved JSON
        // again to find its plan or removal record for the counters and the report.
        void Count(PersistentJobItemRecord item)
        {
            done++;
            doneBytes += Math.Max(0, item.ExpectedSize);
            var (plan, removal) = ReadItem(item);
            CountOutcome(item, plan);
            // Each finished item is reported, so the last one counts and a failure reaches the log.
            progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Hashing, items.Count, done, failed, totalBytes, doneBytes,
                item.RelativePath, item.ErrorMessage ?? plan?.Result?.Message ?? (removal is not null && item.State == PersistentJobItemState.Completed
                    ? new OperationNotice(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_RemovedTheReviewedFile_Text) : string.Empty), 0, "files"));
        }

        // A skipped item counts only as skipped. Any other state besides Completed counts as
        // failed. A source mismatch is counted even for failed items, so mismatches can overlap
        // failures.
        void CountOutcome(PersistentJobItemRecord item, ArchiveCloneItemPlan? plan)
        {
            if (item.State == PersistentJobItemState.Skipped)
            {
                skipped++;
                return;
            }
            if (item.State != PersistentJobItemState.Completed)
            {
                failed++;
            }
            if (plan?.Result?.SourceMismatch == true) mismatches++;
            if (item.State != PersistentJobItemState.Completed) return;
            // The action-specific counters only grow for completed items. Everything else, meaning
            // copies and replacements' defaults, falls to the verification check below.
            switch (ActionOf(item))
            {
                case ComparisonAction.RemoveLeft or ComparisonAction.RemoveRight: removed++; break;
                case ComparisonAction.ReplaceLeft or ComparisonAction.ReplaceRight: replaced++; break;
                case ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight: evidenceUpdates++; break;
                case ComparisonAction.RenameLeft or ComparisonAction.RenameRight: renamed++; break;
                default:
                    // A missing plan or result yields null, which is not false, so it counts as
                    // verified. Only an explicit CopyVerified of false counts a completed copy as
                    // failed.
                    if (plan?.Result?.CopyVerified != false) verified++;
                    else failed++;
                    break;
            }
        }
    }

    private async Task<PersistentJobItemRecord> RunItemAsync(
        PersistentJobItemRecord item,
        ArchiveSyncCopyDefinition definition,
        IArchiveCloneCheckpointStore checkpoints,
        IArchiveRemovalCheckpointStore removalCheckpoints,
        IArchiveSyncEvidenceCheckpointStore evidence,
        ArchiveSyncRenameService renames,
        ArchiveCloneService cleanup,
        IProgress<ArchiveScanProgress>? progress,
        long total,
        long done,
        long totalBytes,
        long doneBytes,
        CancellationToken token)
    {
        // The action comes only from the saved JSON. An item with no JSON or no sync change cannot
        // run and throws here.
        var action = ActionOf(item)
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_TheSavedSyncItem_Text));
        // Unlike the space check, an archive id matching neither side throws here.
        var target = item.ArchiveId == definition.Left.Id ? definition.Left
            : item.ArchiveId == definition.Right.Id ? definition.Right
            : throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_ASyncArchiveIdentity_Text));
        // One Finalizing report is sent before each item's work, whatever its action.
        progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Finalizing, total, done, 0, totalBytes, doneBytes, item.RelativePath,
            new OperationNotice(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_CopyingToAndVerifying_Text)));
        switch (action)
        {
            case ComparisonAction.RemoveLeft or ComparisonAction.RemoveRight:
            {
                // The removal runs as a reviewed-removal item: its saved state becomes the removal
                // record (carrying the sync change), which a resumed job reads back as such.
                var (plan, removal) = ReadItem(item);
                // A removal not yet started still holds its clone plan. Its sync change is copied
                // into a fresh removal record and saved first, so ReadItem classifies the item as
                // a removal on every later read.
                if (removal is null)
                {
                    removal = new ArchiveRemovalItem(false, false, null, plan!.SyncChange);
                    item = item with { ResultJson = JsonSerializer.Serialize(removal), UpdatedAtUtc = clock.UtcNow };
                    await jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
                }
                // The removal covers just this item: the parent folder of its relative path (empty
                // when it has none), a count of one, and its expected size clamped at zero.
                var removalDefinition = new ArchiveRemovalDefinition(target, Path.GetDirectoryName(item.RelativePath) ?? string.Empty, false, definition.RemovalMode, definition.ConfirmedAtUtc, 1, Math.Max(0, item.ExpectedSize), 0);
                return await new ArchiveRemovalService(jobs, removalCheckpoints, writer, clock)
                    .RemoveItemAsync(item, removalDefinition, token).ConfigureAwait(false);
            }
            case ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight:
                try
                {
                    // Only InvalidOperationException is turned into a failed item. Any other
                    // exception leaves this method.
                    return await evidence.CommitSyncEvidenceAsync(item, clock.UtcNow, token).ConfigureAwait(false);
                }
                catch (InvalidOperationException exception)
                {
                    return await FailAsync(item, "sync_evidence", exception.Message, token).ConfigureAwait(false);
                }
            case ComparisonAction.RenameLeft or ComparisonAction.RenameRight:
                return await renames.RenameAsync(item, ReadItem(item).Plan!, definition, token).ConfigureAwait(false);
            default:
                // Copies and replacements both end here.
                var copied = await CopyAsync(item, ReadItem(item).Plan!, definition, target, checkpoints, progress, total, done, totalBytes, doneBytes, token).ConfigureAwait(false);
                // A replaced file is kept until the new version is committed; it goes now, even
                // when a pause or skip arrives meanwhile.
                return await cleanup.CompleteCopyCleanupAsync(copied, target, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<PersistentJobItemRecord> CopyAsync(
        PersistentJobItemRecord item,
        ArchiveCloneItemPlan plan,
        ArchiveSyncCopyDefinition definition,
        ArchiveCatalog target,
        IArchiveCloneCheckpointStore checkpoints,
        IProgress<ArchiveScanProgress>? progress,
        long total,
        long done,
        long totalBytes,
        long doneBytes,
        CancellationToken token)
    {
        // A copy item must carry its sync change, which supplies the replacement target and the
        // source-digest rules.
        var change = plan.SyncChange
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_TheSavedSyncCopy_Text));
        // The source follows the plan's SourceArchiveId, and any id other than the left one
        // resolves to the right archive. The hashing settings follow the source side.
        var source = plan.SourceArchiveId == definition.Left.Id ? definition.Left : definition.Right;
        var hashing = source.Id == definition.Left.Id ? definition.LeftHashing : definition.RightHashing;
        // A replacement target is set only for replace actions. Plain copies pass null.
        var replacement = change.Action is ComparisonAction.ReplaceLeft or ComparisonAction.ReplaceRight ? change.Target : null;
        // Overwriting without recovery needs both a replacement and the target archive being
        // listed in the definition.
        var overwriteWithoutRecovery = replacement is not null && definition.OverwriteWithoutRecoveryArchives?.Contains(target.Id) == true;
        var sourceRelativePath = item.RelativePath!;
        // Without a saved target path, the file keeps its source path on the target.
        var targetRelativePath = plan.TargetRelativePath ?? sourceRelativePath;
        var started = clock.UtcNow;
        // The attempt count rises and the item is saved as Running before any bytes move.
        // StartedAtUtc keeps the first start across retries.
        item = item with { State = PersistentJobItemState.Running, Attempts = item.Attempts + 1, StartedAtUtc = item.StartedAtUtc ?? started, UpdatedAtUtc = started };
        await jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
        // Bytes read within this file are added to the job's finished bytes. With 1000 bytes done
        // and 300 read so far, the report shows 1300.
        var copyProgress = new CopyProgress(hash => progress?.Report(new ArchiveScanProgress(
            ArchiveScanPhase.Hashing, total, done, 0, totalBytes, doneBytes + hash.BytesRead, targetRelativePath,
            new OperationNotice(OperationReason.Comparison_ArchiveSyncCopyService_RunAsync_CopyingAndVerifyingReadback_Text), 0, "files", true, hash.CopyPhase)));

        ArchiveCopyResult copy;
        try
        {
            if (plan.PreparedCopy is { CopyVerified: false, SourceRead.IsSuccess: true } prepared)
            {
                // An earlier run stopped while installing a verified stage: finish or undo that.
                copy = await writer.RecoverVerifiedCopyAsync(target, targetRelativePath, prepared, hashing, token).ConfigureAwait(false);
            }
            else
            {
                copy = await writer.CopyVerifiedFileAsync(
                    source,
                    target,
                    sourceRelativePath,
                    plan.OperationId,
                    hashing,
                    definition.ConfirmedAtUtc,
                    copyProgress,
                    token,
                    beforeInstall: async (preparedCopy, installToken) =>
                    {
                        // The prepared copy is saved into the plan before it is installed. If the
                        // run stops after this point, the PreparedCopy branch above recovers it on
                        // resume. Updating the captured plan and item also carries it into the
                        // records built below.
                        plan = plan with { PreparedCopy = preparedCopy };
                        item = item with { ResultJson = JsonSerializer.Serialize(plan), UpdatedAtUtc = clock.UtcNow };
                        await jobs.SaveJobItemAsync(item, installToken).ConfigureAwait(false);
                    },
                    targetRelativePath: targetRelativePath,
                    requiredSourceDigests: change.AllowSourceMismatch ? null : plan.References.Select(static reference => new FileDigestValue(reference.Algorithm, reference.Digest)).ToArray(),
                    replacement: replacement,
                    overwriteWithoutRecovery: overwriteWithoutRecovery,
                    observedSourceDigests: change.SourceState?.Digests).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // Only the listed exception types become a failed item, and an access error becomes
            // PermissionDenied instead. Cancellation and any other exception leave the method
            // without a checkpoint.
            var failedAt = clock.UtcNow;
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
            var failedCopy = new HashResult(HashResultState.Failed, 0, default, null, 1, exception.Message);
            return await checkpoints.CommitCloneCheckpointAsync(new ArchiveCloneCheckpoint(
                item, null!, null!, failedCopy, failedCopy, plan.References, failedAt,
                source.RootPath, target.RootPath, targetRelativePath, change), CancellationToken.None).ConfigureAwait(false);
        }

        var observedAt = clock.UtcNow;
        // A mismatch needs a successful source read and at least one saved reference. It is true
        // when some reference has no digest of the same algorithm with an equal value, compared
        // ignoring case. With no references it is never a mismatch.
        var sourceMismatch = copy.SourceRead is { IsSuccess: true } read && plan.References.Count > 0
            && !plan.References.All(reference => read.Digests?.Any(digest => digest.Algorithm == reference.Algorithm
                && string.Equals(digest.Value, reference.Digest, StringComparison.OrdinalIgnoreCase)) == true);
        // The copy is installed now, so its checkpoint is committed even when a pause or skip
        // arrives meanwhile.
        var sourceFile = await catalog.GetFileAsync(plan.SourceFileId, CancellationToken.None).ConfigureAwait(false)
            ?? new FileIntegrityRecord(plan.SourceFileId, source.Id, sourceRelativePath);
        // The source's catalog record gets this read as an observation whenever the writer
        // returned one, even for a failed copy.
        if (copy.SourceRead is { } sourceRead) sourceFile.RecordObservation(ArchiveCloneService.Observation(sourceRead, observedAt));
        FileIntegrityRecord? targetFile = null;
        // A target evidence record is built only for a verified copy whose readback succeeded.
        // Otherwise it stays null.
        if (copy.CopyVerified && copy.TargetRead is { IsSuccess: true } targetRead)
        {
            // The evidence scope comes from the scope rules of the side being written, applied to
            // the target path.
            var scope = (target.Id == definition.Left.Id ? definition.LeftScope : definition.RightScope).Evaluate(targetRelativePath);
            targetFile = ArchiveCloneEvidencePolicy.CreateTarget(plan.TargetFileId, target.Id, targetRelativePath, targetRead, plan.References, scope, observedAt);
        }

        // CompletedBytes is set to the expected size whether or not the copy verified. The copy
        // result is stored as PreparedCopy next to the final result.
        var completed = item with
        {
            State = copy.CopyVerified ? PersistentJobItemState.Completed : PersistentJobItemState.Failed,
            CompletedBytes = item.ExpectedSize,
            ErrorMessage = copy.CopyVerified ? null : copy.Message,
            ResultJson = JsonSerializer.Serialize(plan with
            {
                PreparedCopy = copy,
                ObservedAtUtc = observedAt,
                SourceArchiveId = source.Id,
                Result = new ArchiveCloneItemResult(plan.TargetFileId, copy.CopyVerified, sourceMismatch, copy.Message),
            }),
            UpdatedAtUtc = observedAt,
            CompletedAtUtc = observedAt,
        };
        // This stands in for whichever read the writer did not return, carrying the copy's
        // message.
        var failedRead = new HashResult(HashResultState.Failed, 0, default, null, 1, copy.Message);
        // Committed without the item's token: the files have changed, so the record must follow.
        return await checkpoints.CommitCloneCheckpointAsync(new ArchiveCloneCheckpoint(
            completed,
            sourceFile,
            targetFile!,
            copy.SourceRead ?? failedRead,
            copy.TargetRead ?? failedRead,
            plan.References,
            observedAt,
            source.RootPath,
            target.RootPath,
            targetRelativePath,
            change,
            ConfirmingSourceRead: copy.ConfirmingSourceRead), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a failure with the given kind and message, saves it under the caller's token, and
    /// returns the saved record.
    /// </summary>
    private async Task<PersistentJobItemRecord> FailAsync(PersistentJobItemRecord item, string kind, string message, CancellationToken token)
    {
        var failedAt = clock.UtcNow;
        item = item with { State = PersistentJobItemState.Failed, ErrorKind = kind, ErrorMessage = message, UpdatedAtUtc = failedAt, CompletedAtUtc = failedAt };
        await jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
        return item;
    }

    /// <summary>
    /// A sync item holds its clone plan, except a removal that has started, which holds its
    /// removal record (told apart by its IsDirectory member).
    /// </summary>
    private static (ArchiveCloneItemPlan? Plan, ArchiveRemovalItem? Removal) ReadItem(PersistentJobItemRecord item)
    {
        // An empty result yields neither plan nor removal, so ActionOf returns null for such an
        // item.
        if (string.IsNullOrEmpty(item.ResultJson)) return (null, null);
        using var document = JsonDocument.Parse(item.ResultJson);
        // The JSON is parsed once only to test for the property, then deserialized as whichever
        // type it indicates.
        return document.RootElement.TryGetProperty(nameof(ArchiveRemovalItem.IsDirectory), out _)
            ? (null, JsonSerializer.Deserialize<ArchiveRemovalItem>(item.ResultJson))
            : (JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson), null);
    }

    /// <summary>
    /// The plan's sync change is tried first. The removal record's sync change is used only when
    /// the item holds a removal.
    /// </summary>
    private static ComparisonAction? ActionOf(PersistentJobItemRecord item)
    {
        var (plan, removal) = ReadItem(item);
        return plan?.SyncChange?.Action ?? removal?.SyncChange?.Action;
    }

    /// <summary>
    /// Wraps a delegate so each HashProgress report is forwarded directly on the caller's thread,
    /// unlike Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    private sealed class CopyProgress(Action<HashProgress> report) : IProgress<HashProgress>
    {
        public void Report(HashProgress value) => report(value);
    }
}
