/*
 * Builds the work list for cloning one archive into another, cleans up after copied items, and
 * checks free space. `PrepareInventoryAsync` first resets the clone inventory for the job and
 * target. On a retry it re-queues the earlier job's retry items under the new job id. Otherwise it
 * scans the source, writes skipped and failed discovery results, and saves one pending item per
 * selected file. Each item carries a serialized plan that reuses the catalog identity and known
 * digests where the path is already cataloged. Both paths end by saving a completed inventory
 * marker that holds an `ArchiveCloneSummary`.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Scanning;

public sealed partial class ArchiveCloneService : IArchiveCloneService
{
    /// <summary>
    /// Chunk size for saving job items and discovery results, and for each batch of digest lookups.
    /// </summary>
    private const int BatchSize = 500;
    /// <summary>
    /// Key of the summary marker item; file items use keys of the form "file:" plus the relative
    /// path.
    /// </summary>
    private const string InventoryKey = "!inventory";

    private readonly ICatalogStore _catalog;
    private readonly IArchiveCloneCheckpointStore _checkpoints;
    private readonly IFileDigestStore _digests;
    private readonly IPersistentJobStore _jobs;
    private readonly IControlledArchiveWriteService _writer;
    private readonly IArchiveInventoryReader _inventory;
    private readonly IClock _clock;
    /// <summary>
    /// Optional free-space source; when null, `CheckSpace` asks the drive holding the destination.
    /// </summary>
    private readonly Func<string, long>? _availableSpace;
    public ArchiveCloneService(
        ICatalogStore catalog,
        IPersistentJobStore jobs,
        IControlledArchiveWriteService writer,
        IClock clock,
        IArchiveInventoryReader? inventoryReader = null,
        Func<string, long>? availableSpace = null)
    {
        _catalog = catalog;
        _jobs = jobs;
        _writer = writer;
        _clock = clock;
        _availableSpace = availableSpace;
        // The catalog must also implement the checkpoint and digest stores, or construction fails
        // with an `ArgumentException` naming `catalog`.
        _checkpoints = catalog as IArchiveCloneCheckpointStore
            ?? throw new ArgumentException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_checkpoints_CloneRequiresAtomicCatalog_Text), nameof(catalog));
        _digests = catalog as IFileDigestStore
            ?? throw new ArgumentException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_digests_CloneRequiresAlgorithmQualified_Text), nameof(catalog));
        _inventory = inventoryReader ?? new FileSystemArchiveInventoryReader(true);
    }

    private async Task PrepareInventoryAsync(
        Guid jobId,
        ArchiveCloneDefinition definition,
        IProgress<ArchiveScanProgress>? progress,
        CancellationToken token)
    {
        DateTimeOffset now = _clock.UtcNow;

        // Runs before either branch, so both the retry path and a fresh scan start from a reset
        // inventory.
        await _checkpoints.ResetCloneInventoryAsync(jobId, definition.Target.Id, token).ConfigureAwait(false);
        if (definition.RetryOfJobId is Guid retryOf)
        {
            IReadOnlyList<PersistentJobItemRecord> retries = await _checkpoints
                .GetCloneRetryItemsAsync(retryOf, definition.Target.Id, token)
                .ConfigureAwait(false);
            // Space is checked against the retries' expected sizes, and the retried items are
            // copied with only their `JobId` replaced.
            CheckSpace(definition.Target.RootPath, retries.Sum(item => item.ExpectedSize));
            foreach (var batch in retries.Chunk(BatchSize))
            {
                await _jobs.SaveJobItemsAsync(batch.Select(item => item with { JobId = jobId }).ToArray(), token).ConfigureAwait(false);
            }
            // The retry summary counts only the retried items. For example, three retries of 10,
            // 20 and 30 bytes give 3 and 60.
            var summary = new ArchiveCloneSummary(0, 0, 0, 0, 0, retries.Count, retries.Sum(item => item.ExpectedSize), 0, 0, 0, 0);
            await _jobs.SaveJobItemAsync(InventoryMarker(jobId, definition.Target.Id, summary, now), token).ConfigureAwait(false);
            return;
        }
        // A fresh clone needs a target tree with no files at any depth; empty subdirectories are
        // accepted.
        if (Directory.EnumerateFiles(definition.Target.RootPath, "*", SearchOption.AllDirectories).Any())
            throw new IOException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_PrepareInventoryAsync_TheCloneDestinationContains_Text));

        ArchiveInventorySnapshot discovered = await Task.Run(
                () => _inventory.Read(definition.Source.RootPath, progress, token), token)
            .ConfigureAwait(false);
        ArchiveInventoryFile[] selected = discovered.Files
            .Where(file => definition.CopyScope.Evaluate(file.RelativePath) != FileScopeTreatment.InventoryOnly)
            .ToArray();
        // Negative sizes count as zero, so sizes 100, -1 and 50 require 150 bytes.
        long required = selected.Sum(file => Math.Max(0, file.Size));
        CheckSpace(definition.Target.RootPath, required);

        // Maps each error text to a path. File metadata errors overwrite gap entries with the same
        // text, and errors with no entry get a null path.
        var discoveryPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var gap in discovered.Gaps)
            discoveryPaths[gap.Error] = gap.RelativePathPrefix;
        foreach (var file in discovered.Files)
            if (file.MetadataError is { } error)
                discoveryPaths[error] = file.RelativePath;

        // Files marked `InventoryOnly` are recorded as skipped, followed by every discovery error
        // recorded as failed.
        IEnumerable<CloneDiscoveryResult> discoveryResults = discovered.Files
            .Where(file => definition.CopyScope.Evaluate(file.RelativePath) == FileScopeTreatment.InventoryOnly)
            .Select(file => new CloneDiscoveryResult(CloneResultCategory.Skipped, file.RelativePath, LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_PrepareInventoryAsync_SkippedByCopyScope_Text)))
            .Concat(discovered.Errors.Select(error => new CloneDiscoveryResult(CloneResultCategory.Failed, discoveryPaths.GetValueOrDefault(error), error)));
        foreach (var batch in discoveryResults.Chunk(BatchSize))
        {
            await _checkpoints.SaveCloneDiscoveryResultsAsync(jobId, definition.Target.Id, batch, token).ConfigureAwait(false);
        }
        // Keys are case-insensitive and use forward slashes. Pages of 5000 are read until a page
        // comes back short, so a source with exactly 5000 files takes one extra empty query.
        var identities = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        for (long offset = 0; ; offset += 5000)
        {
            IReadOnlyList<FileIntegrityRecord> existing = await _catalog.SearchFilesAsync(new FileSearchQuery(null, definition.Source.Id, null, null, null, 5000, offset, null, null, false, null, null, true, default, false, null, false, null, false, null, null, false, default), token).ConfigureAwait(false);
            foreach (FileIntegrityRecord existingFile in existing) identities[existingFile.RelativePath.Replace('\\', '/')] = existingFile.Id;
            if (existing.Count < 5000) break;
        }
        long preparedItems = 0;
        foreach (var batch in selected.Chunk(BatchSize))
        {
            // Uncataloged paths resolve to `Guid.Empty` and are dropped, so digests are only
            // requested for known files.
            Guid[] existingFileIds = batch.Select(file => identities.GetValueOrDefault(file.RelativePath.Replace('\\', '/')))
                .Where(id => id != Guid.Empty)
                .ToArray();
            ILookup<Guid, FileDigestReference> knownDigests = (await _digests
                .GetActiveFileDigestReferencesAsync(existingFileIds, token)
                .ConfigureAwait(false))
                .ToLookup(reference => reference.FileId);
            var items = new List<PersistentJobItemRecord>();
            foreach (var file in batch)
            {
                Guid existing = identities.GetValueOrDefault(file.RelativePath.Replace('\\', '/'));
                // A known file keeps its catalog id. A new file gets a fresh version 7 id, and its
                // digest lookup yields an empty array.
                Guid identity = existing == Guid.Empty
                    ? Guid.CreateVersion7()
                    : existing;
                Guid targetCandidate = Guid.CreateVersion7();
                var snapshotDigests = knownDigests[identity]
                    .ToArray();
                var plan = new ArchiveCloneItemPlan(identity, targetCandidate, Guid.CreateVersion7(), snapshotDigests);
                // Each item starts as pending with its size and write time, and its plan is stored
                // as JSON in the result field.
                items.Add(new PersistentJobItemRecord(jobId, $"file:{file.RelativePath}", definition.Target.Id, identity, file.RelativePath, PersistentJobItemState.Pending, 0, file.Size, file.LastWriteTimeUtc, 0, JsonSerializer.Serialize(plan), null, null, now, now, null, null));
            }
            await _jobs.SaveJobItemsAsync(items, token).ConfigureAwait(false);
            preparedItems += items.Count;
            // Reports after every batch, so 1200 selected files produce progress of 500, 1000 and
            // 1200.
            progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Cataloging, selected.Length, preparedItems, 0, required, 0, null, new OperationNotice(OperationReason.ArchiveWrite_ArchiveCloneService_PrepareInventoryAsync_PreparingCloneWorkOf_Text, preparedItems, (long)selected.Length), discovered.Errors.Count, "files"));
        }
        foreach (string error in discovered.Errors)
        {
            // Each discovery error is reported on its own, with zero processed items.
            progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Cataloging, selected.Length, 0, 0, required, 0, null, error, discovered.Errors.Count, "files"));
        }
        // Fourth field: files excluded by the copy scope, found by subtracting the selected count
        // from all discovered files. Fifth field: the discovery error count.
        var final = new ArchiveCloneSummary(0, 0, 0, discovered.Files.Count - selected.Length, discovered.Errors.Count, selected.Length, required, 0, 0, 0, 0);
        await _jobs.SaveJobItemAsync(InventoryMarker(jobId, definition.Target.Id, final, now), token).ConfigureAwait(false);
    }

    /// <summary>
    /// The marker is saved already completed, with no file id or path, and with the summary as its
    /// result JSON.
    /// </summary>
    private static PersistentJobItemRecord InventoryMarker(Guid jobId, Guid archiveId, ArchiveCloneSummary summary, DateTimeOffset now)
        => new(jobId, InventoryKey, archiveId, null, null, PersistentJobItemState.Completed, 0, 0, null, 0, JsonSerializer.Serialize(summary), null, null, now, now, now, now);

    internal async Task<PersistentJobItemRecord> CompleteCopyCleanupAsync(PersistentJobItemRecord item, ArchiveCatalog target, CancellationToken token)
    {
        // Items that are not completed are returned unchanged, and only completed items have their
        // plan read.
        if (item.State != PersistentJobItemState.Completed)
        {
            return item;
        }

        var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson!)!;
        ArchiveCopyResult? prepared = plan.PreparedCopy;
        // Cleanup is needed only when the prepared copy still flags rollback cleanup and the sync
        // change has a reviewed target; otherwise the item is returned as is.
        if (prepared is not { RollbackCleanupRequired: true } || plan.SyncChange?.Target is not ReviewedArchiveFile committedTarget)
        {
            return item;
        }

        try
        {
            // When the plan has no target path, the item's own relative path is used.
            await _writer.DiscardCopyRollbackAsync(target, plan.TargetRelativePath ?? item.RelativePath, prepared, committedTarget, token).ConfigureAwait(false);
            // The cleared flag and backup path are persisted, so calling this again for the same
            // item returns early.
            plan = plan with { PreparedCopy = prepared with { RollbackCleanupRequired = false, BackupRelativePath = null } };
            item = item with { ResultJson = JsonSerializer.Serialize(plan), UpdatedAtUtc = _clock.UtcNow };
            await _jobs.SaveJobItemAsync(item, token).ConfigureAwait(false);
            return item;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes a pause request, with the cause's message
            // appended; cancellation propagates unchanged.
            throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_CompleteCopyCleanupAsync_TheVerifiedCopyAnd_Text) + ex.Message);
        }
    }

    internal void CheckSpace(string destination, long required)
    {
        // Without an override, the root of the destination's full path is queried through
        // `DriveInfo`.
        long available = _availableSpace is not null
            ? _availableSpace(destination)
            : new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination))!).AvailableFreeSpace;
        // Exactly enough space passes; the error message reports both the required and the
        // available byte counts.
        if (available < required)
        {
            throw new IOException(string.Format(System.Globalization.CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneService_CheckSpace_TheDestinationNeedsBytes_Text), required, available));
        }
    }

    /// <summary>
    /// Keeps the reported byte count from going backwards. If reports of 400 and then 300 arrive,
    /// 400 is forwarded both times.
    /// </summary>
    private sealed class CopyProgress(Action<HashProgress> report) : IProgress<HashProgress>
    {
        private long _bytes;

        public void Report(HashProgress value)
        {
            _bytes = Math.Max(_bytes, value.BytesRead);
            report(value with { BytesRead = _bytes });
        }
    }
}
