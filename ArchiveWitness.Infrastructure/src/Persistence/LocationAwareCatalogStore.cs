/*
 * Writes catalog changes to SQLite, while the read, search and simple write calls are passed
 * unchanged to _inner. Each write path here takes a writer from _database, opens its own
 * connection, runs all its steps in one transaction and commits at the end. An exception before
 * commit disposes the transaction uncommitted, so SQLite rolls those steps back. Metadata refresh
 * is the one path that splits its work, committing upserts and observed removals in chunks of up
 * to 500 per transaction and reporting progress after each commit. The public deletion method and
 * the refresh path share one private deletion helper, so both write the same audit event and run
 * the same guarded delete.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Adds operations specific to the immutable-snapshot data model while delegating the shared catalog behavior
/// to the versioned SQLite store.
/// </summary>
public sealed partial class LocationAwareCatalogStore : ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IArchiveDuplicateCatalogStore,
    IAtomicDuplicateAcceptanceStore,
    IArchiveContentCheckpointStore,
    IFileDigestStore,
    IChecksumManifestStore,
    IChecksumManifestProgressStore,
    IFileScopeStore,
    IMediaEvidenceStore,
    IMediaValidationCheckpointStore,
    IMetadataRefreshCatalogStore,
    IFileFinderStore,
    IBulkCatalogDecisionStore,
    IArchiveCloneCheckpointStore,
    IArchiveRemovalCheckpointStore,
    IArchiveRestoreCandidateStore,
    IArchiveSyncEvidenceCheckpointStore
{
    /// <summary>
    /// Upserts and removals are treated as one sequence of length upserts + removals, with upserts
    /// first. For example, 1200 upserts and 300 removals give a total of 1500, processed in chunks
    /// [0,500), [500,1000) and [1000,1500). The last chunk writes upserts 1000–1199 and then
    /// removals 0–299. Chunks already committed stay committed if a later chunk fails or is
    /// cancelled.
    /// </summary>
    public async Task ApplyMetadataRefreshAsync(
        IReadOnlyList<FileIntegrityRecord> upserts,
        IReadOnlyList<MetadataRefreshObservedRemoval> observedRemovals,
        IProgress<MetadataRefreshCommitProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null,
        IReadOnlyDictionary<Guid, JobFileResult>? presentationResults = null)
    {
        ArgumentNullException.ThrowIfNull(upserts);
        ArgumentNullException.ThrowIfNull(observedRemovals);
        // Each list is checked for repeated Ids on its own, and the method throws before any
        // database work if one repeats.
        if (upserts.Select(static file => file.Id).Distinct().Count() != upserts.Count)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyMetadataRefreshAsync_AMetadataRefreshBatch_Text));
        if (observedRemovals.Select(static removal => removal.File.Id).Distinct().Count() != observedRemovals.Count)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyMetadataRefreshAsync_AMetadataRefreshBatch_Text_Variant2));

        // The inputs are copied to arrays so they can be indexed by position. The long loop index
        // works directly as an array index.
        var uniqueUpserts = upserts.ToArray();
        var uniqueRemovals = observedRemovals.ToArray();
        // The total is summed as long inside checked, so it cannot wrap even when both counts are
        // large.
        var total = checked((long)uniqueUpserts.Length + uniqueRemovals.Length);
        // An empty refresh still reports (0, 0), so a progress listener always gets at least one
        // report.
        if (total == 0)
        {
            progress?.Report(new MetadataRefreshCommitProgress(0, 0));
            return;
        }

        // The committed count only advances after a transaction commits, so it is always the
        // number of items that are durably written.
        long committed = 0;
        while (committed < total)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each chunk covers at most 500 items, and the last chunk is cut short at total.
            var batchEnd = Math.Min(total, committed + 500);
            // The writer, connection and transaction are declared inside the while body, so all
            // three are disposed at the end of each chunk. The next chunk starts fresh with a new
            // writer, connection and transaction.
            await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            for (var index = committed; index < batchEnd; index++)
            {
                // Cancelling mid-chunk throws before the commit, so that chunk's writes are rolled
                // back and no progress is reported for them.
                cancellationToken.ThrowIfCancellationRequested();
                // Indexes below the upsert count select an upsert, and all higher indexes fall
                // through to the removal code.
                if (index < uniqueUpserts.Length)
                {
                    var file = uniqueUpserts[index];
                    // This call passes insertIfMissing: true, while the approval and checkpoint
                    // paths use the default.
                    await UpdateFileAsync(connection, transaction, file, cancellationToken, insertIfMissing: true).ConfigureAwait(false);
                    // Retain this attempt's final outcome in the same transaction as the record update.
                    if (presentationJobId is { } retainedJobId
                        && presentationResults?.TryGetValue(file.Id, out var retainedResult) == true)
                    {
                        // A job result is retained only when a presentation job Id was given and
                        // the dictionary holds an entry for this file. Files without an entry are
                        // written with no retained result.
                        await SqlitePersistentJobStore.RetainResultAsync(
                                connection,
                                transaction,
                                retainedJobId,
                                retainedResult,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }

                    // The pattern binds current only when the file's requirement is Current and it
                    // has a digest. Both conditions must hold for a listing observation to be
                    // recorded.
                    if (file.VerificationRequirement != VerificationRequirement.Current
                        || file.CurrentDigest is not { } current)
                    {
                        // Files that require verification, or have no current digest, are left without a current observation.
                        await using var invalidate = connection.CreateCommand();
                        invalidate.Transaction = transaction;
                        invalidate.CommandText = """
                            UPDATE file_digest_observations
                            SET is_current = 0
                            WHERE file_id = $fileId AND is_current = 1;
                            """;
                        // Ids are bound as "D"-format text, which is the same form every query in
                        // this file uses.
                        invalidate.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                        await invalidate.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        // Skips the listing-observation step for this file.
                        continue;
                    }

                    // This is a listing observation, not a verification.
                    await EnsureCurrentDigestObservationAsync(
                            connection,
                            transaction,
                            file,
                            current,
                            file.LastVerifiedAtUtc ?? DateTimeOffset.UtcNow,
                            LegacyOperationText.Template(OperationReason.Catalog_ObservedInDirectoryListing),
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Without this continue, an upsert would fall into the removal code below and
                    // index the removals array with a negative offset.
                    continue;
                }

                // Converts the combined index to a removal index. For example, with 1200 upserts,
                // index 1200 is removal 0 and index 1499 is removal 299.
                var removal = uniqueRemovals[index - uniqueUpserts.Length];
                var removedFile = removal.File;
                // Removals follow the same rule as upserts: a result is retained only when the job
                // Id is present and the dictionary has an entry for this file.
                if (presentationJobId is { } removedJobId
                    && presentationResults?.TryGetValue(removedFile.Id, out var removedResult) == true)
                {
                    await SqlitePersistentJobStore.RetainResultAsync(
                            connection,
                            transaction,
                            removedJobId,
                            removedResult,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // Same wrapped transaction, audit, and deletion as the manual path.
                await DeleteObservedFileAsync(
                        connection,
                        transaction,
                        removedFile,
                        removal.DisappearedAtUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Progress is reported only after the commit succeeds, so every reported count
            // reflects written data.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = batchEnd;
            progress?.Report(new MetadataRefreshCommitProgress(committed, total));
        }
    }

    /// <summary>
    /// From here through GetFolderDescendantsAsync, calls are forwarded to _inner without taking
    /// the writer or opening a connection in this class.
    /// </summary>
    public Task<FileIntegrityRecord> GetFileAsync(Guid fileId, CancellationToken cancellationToken)
        => _inner.GetFileAsync(fileId, cancellationToken);

    /// <summary>
    /// Bulk removal acceptance is forwarded with the presentation job Id unchanged.
    /// </summary>
    public Task<BulkCatalogDecisionResult> ApplyAcceptedRemovalsAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string note,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null)
        => _inner.ApplyAcceptedRemovalsAsync(fileIds, acceptedAtUtc, note, progress, cancellationToken, presentationJobId);

    /// <summary>
    /// Bulk location acceptance is forwarded in the same way as ApplyAcceptedRemovalsAsync.
    /// </summary>
    public Task<BulkCatalogDecisionResult> ApplyObservedLocationAcceptanceAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string reason,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null)
        => _inner.ApplyObservedLocationAcceptanceAsync(fileIds, acceptedAtUtc, reason, progress, cancellationToken, presentationJobId);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetFilesForArchiveAsync(Guid archiveId, CancellationToken cancellationToken)
        => _inner.GetFilesForArchiveAsync(archiveId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetFilesAsync(
        IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken)
        => _inner.GetFilesAsync(fileIds, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetRelationshipCandidatesAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue> digests,
        CancellationToken cancellationToken)
        => _inner.GetRelationshipCandidatesAsync(archiveId, digests, cancellationToken);

    public Task<int> CountRelocationCandidatesAsync(Guid archiveId, CancellationToken cancellationToken)
        => _inner.CountRelocationCandidatesAsync(archiveId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SearchFilesAsync(query, cancellationToken);

    public Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SearchFilePageAsync(query, cancellationToken);

    public Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, long? knownTotalCount, CancellationToken cancellationToken)
        => _inner.SearchFilePageAsync(query, knownTotalCount, cancellationToken);

    public Task<FileSelectionSummary> SummarizeFileSelectionAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SummarizeFileSelectionAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFileExtensionsAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.GetFileExtensionsAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderChildrenAsync(
        FileSearchQuery query,
        string? parentFolder,
        CancellationToken cancellationToken)
        => _inner.GetFolderChildrenAsync(query, parentFolder, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderDescendantsAsync(
        FileSearchQuery query,
        string parentFolder,
        int levels,
        CancellationToken cancellationToken)
        => _inner.GetFolderDescendantsAsync(query, parentFolder, levels, cancellationToken);

    /// <summary>
    /// Updates the file, records the approved version, and optionally supersedes every active
    /// digest reference. It then records the approved digest as both the current observation and an
    /// approved reference. Unless all references were superseded, it also re-approves the file's
    /// other current digests under the same reason and time. All of this happens in a single
    /// transaction.
    /// </summary>
    public async Task ApproveFileAsync(
        FileIntegrityRecord file,
        ApprovedVersionChange change,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(change);
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await InsertApprovedVersionAsync(connection, transaction, file, change, cancellationToken).ConfigureAwait(false);

        // IsReferenceReplacement decides whether the existing accepted references are all
        // superseded before the new ones are approved.
        var replacesAcceptedContent = IsReferenceReplacement(change);
        if (replacesAcceptedContent)
        {
            // Superseding happens before the new reference is approved, so the new reference is
            // not caught by the supersede step.
            await SupersedeAllActiveDigestReferencesAsync(
                    connection,
                    transaction,
                    file.Id,
                    change.ApprovedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // A change with no approved digest skips both the observation and the reference, and only
        // the re-approval below can add references.
        if (change.ApprovedDigest is { } approvedDigest)
        {
            await EnsureCurrentDigestObservationAsync(
                    connection,
                    transaction,
                    file,
                    approvedDigest,
                    change.ApprovedAtUtc,
                    change.Reason,
                    cancellationToken)
                .ConfigureAwait(false);
            await ApproveDigestReferenceAsync(
                    connection,
                    transaction,
                    file.Id,
                    approvedDigest,
                    change.Reason,
                    change.ApprovedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // When references were replaced, this list stays empty, and no other digest is carried
        // forward.
        var currentSecondary = new List<FileDigestValue>();
        if (!replacesAcceptedContent)
        {
            await using var observations = connection.CreateCommand();
            observations.Transaction = transaction;
            // This query runs after the approved digest was made current, and SQLite returns the
            // transaction's own writes. The approved algorithm's row therefore appears in the
            // results, which is why the filter below is needed.
            observations.CommandText = """
                SELECT algorithm, digest
                FROM file_digest_observations
                WHERE file_id = $fileId AND is_current = 1
                ORDER BY algorithm;
                """;
            observations.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            await using var reader = await observations.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var digest = new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1));
                // For example, if the current observations hold algorithms A and B and the
                // approved digest uses A, only B is collected. With no approved digest, both are
                // collected.
                if (change.ApprovedDigest is null || digest.Algorithm != change.ApprovedDigest.Algorithm)
                    currentSecondary.Add(digest.Normalize());
            }
        }

        // The reader was declared inside the if block, so it is already disposed before these
        // commands run on the same connection.
        foreach (var digest in currentSecondary)
        {
            await ApproveDigestReferenceAsync(
                    connection,
                    transaction,
                    file.Id,
                    digest,
                    change.Reason,
                    change.ApprovedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // None of the steps above take effect unless this commit is reached.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saving media validation outside a checkpoint is forwarded to _inner.
    /// </summary>
    public Task SaveMediaValidationAsync(
        FileIntegrityRecord file,
        MediaValidationResult result,
        CancellationToken cancellationToken)
        => _inner.SaveMediaValidationAsync(file, result, cancellationToken);

    public Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(
        Guid fileId,
        CancellationToken cancellationToken)
        => _inner.GetMediaValidationHistoryAsync(fileId, cancellationToken);

    /// <summary>
    /// Commits a media validation result and its job item state together. Either the file update,
    /// the validation row and the item state are all stored, or none of them is.
    /// </summary>
    public async Task CommitMediaValidationCheckpointAsync(
        MediaValidationCheckpointCommit commit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(commit.Item);
        ArgumentNullException.ThrowIfNull(commit.File);
        ArgumentNullException.ThrowIfNull(commit.Result);

        // An item that belongs to a different file is rejected before the writer is taken.
        if (commit.Item.FileId != commit.File.Id)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_CommitMediaValidationCheckpointAsync_AMediaValidationCheckpoint_Text));

        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // A cancelled lease may have been superseded before this transaction begins. An item whose
        // SAVED state is already terminal may not mutate the catalog (the item passed in carries
        // the new, terminal state this commit records).
        await using (var stored = connection.CreateCommand())
        {
            stored.Transaction = transaction;
            stored.CommandText = "SELECT state FROM job_items WHERE job_id = $job AND item_key = $item;";
            stored.Parameters.AddWithValue("$job", commit.Item.JobId.ToString("D"));
            stored.Parameters.AddWithValue("$item", commit.Item.ItemKey);
            // SQLite returns INTEGER columns as long. If the job_items row is missing, the scalar
            // is null, the pattern fails, and the commit goes ahead.
            if (await stored.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long state
                && (PersistentJobItemState)state is PersistentJobItemState.Completed
                    or PersistentJobItemState.Failed
                    or PersistentJobItemState.Cancelled)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_CommitMediaValidationCheckpointAsync_TheMediaValidationCheckpoint_Text));
            }
        }
        // The binding check runs before any write. If it throws, the still-empty transaction is
        // rolled back when it is disposed.
        await ValidateMediaSourceBindingAsync(connection, transaction, commit.File, commit.Result, cancellationToken).ConfigureAwait(false);
        await UpdateFileAsync(connection, transaction, commit.File, cancellationToken).ConfigureAwait(false);
        // The validation row is tied to the job Id of the item, not to any value taken from the
        // result.
        await InsertMediaValidationAsync(connection, transaction, commit.File, commit.Result, commit.Item.JobId, cancellationToken).ConfigureAwait(false);
        // The item state is saved last, in the same transaction, so a terminal state is never
        // stored without the catalog changes it describes.
        await SaveJobItemAsync(connection, transaction, commit.Item, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepting a missing file is forwarded to _inner.
    /// </summary>
    public Task AcceptMissingAsync(
        FileIntegrityRecord file,
        DateTimeOffset acceptedAtUtc,
        string note,
        CancellationToken cancellationToken)
        => _inner.AcceptMissingAsync(file, acceptedAtUtc, note, cancellationToken);

    /// <summary>
    /// Promotes the archive's present, observed-only files to expected files and clears their
    /// relationship and relocation-review fields. Excluded files are skipped. The method returns
    /// the number of rows changed.
    /// </summary>
    public async Task<int> AdoptCurrentInventoryAsync(
        Guid archiveId,
        DateTimeOffset adoptedAtUtc,
        CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // last_error is overwritten only for rows with no approved digest, and all other rows keep
        // their existing error.
        command.CommandText = """
            UPDATE files
            SET location_role = $expected,
                related_expected_file_id = NULL,
                previous_relative_path = NULL,
                relocation_review_state = $none,
                last_error = CASE
                    WHEN approved_digest IS NULL THEN 'Adopted as an expected location during initial archive inventory.'
                    ELSE last_error
                END
            WHERE archive_id = $archiveId
              AND presence_state = $present
              AND location_role = $observed
              AND scope_treatment != $excludedScope;
            """;
        command.Parameters.AddWithValue("$expected", (int)LocationRole.Expected);
        command.Parameters.AddWithValue("$none", (int)RelocationReviewState.None);
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$observed", (int)LocationRole.ObservedOnly);
        command.Parameters.AddWithValue("$excludedScope", (int)FileScopeTreatment.Excluded);
        // The affected-row count is the number of files adopted. For example, 10 present
        // observed-only files of which 2 are excluded give 8.
        var adopted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The audit event records the count and is written even when the count is 0. It commits or
        // rolls back together with the update.
        await InsertAuditEventAsync(
                connection,
                transaction,
                "archive.inventory_adopted",
                archiveId,
                null,
                new { Adopted = adopted },
                adoptedAtUtc,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return adopted;
    }

    /// <summary>
    /// Public entry point that gives the shared deletion helper its own writer and transaction.
    /// </summary>
    public async Task DeleteObservedFileAsync(
        FileIntegrityRecord file,
        DateTimeOffset disappearedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await DeleteObservedFileAsync(connection, transaction, file, disappearedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Audits and deletes one observed-only file inside the caller's transaction. externalCheck
    /// adds extra data to the audit payload and is left null by both callers in this file.
    /// </summary>
    private static async Task DeleteObservedFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        DateTimeOffset disappearedAtUtc,
        CancellationToken cancellationToken,
        object? externalCheck = null)
    {
        // The guard reads the in-memory record, so it fails before any write.
        if (!file.IsObservedOnly)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_DeleteObservedFileAsync_OnlyAnObservedOnly_Text));

        // The audit payload is taken from the record as the caller passed it, not re-read from the
        // database.
        await InsertAuditEventAsync(
                connection,
                transaction,
                "file.observation_disappeared",
                file.ArchiveId,
                file.Id,
                    new
                    {
                        file.RelativePath,
                        CurrentSha256 = file.CurrentSha256?.Value,
                        file.RelatedExpectedFileId,
                        RelocationReviewState = file.RelocationReviewState.ToString(),
                        ExternalCheck = externalCheck
                    },
                disappearedAtUtc,
                cancellationToken)
            .ConfigureAwait(false);
        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        // Requiring the observed-only role in the stored row means a row that was promoted after
        // the record was read is not deleted.
        delete.CommandText = "DELETE FROM files WHERE id = $id AND location_role = $observed;";
        delete.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        delete.Parameters.AddWithValue("$observed", (int)LocationRole.ObservedOnly);
        // Anything other than exactly one deleted row throws. The caller's transaction then rolls
        // back the audit event written above.
        if (await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_DeleteObservedFileAsync_TheObservedOnlyFile_Text));
    }
}
