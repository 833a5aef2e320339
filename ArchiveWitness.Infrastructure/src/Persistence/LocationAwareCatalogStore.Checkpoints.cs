/*
 * Keeps job progress and file records consistent in SQLite for scans, clones and sync renames, and
 * answers the read queries around them. Every write takes the database runtime's writer lock, then
 * opens a connection and, where several rows must change together, one transaction, so a resumed
 * job finds a file change and its job item either both saved or both absent. The read queries open
 * their own connection without that lock. Guids are stored and compared as "D"-format strings
 * throughout, which lets the clone reset match the JobId that discovery results write into their
 * audit payload.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Job checkpoints of scans, clones and sync renames, the archive hash policy, the file finder's
/// catalogue view and restore candidates.
/// </summary>
public sealed partial class LocationAwareCatalogStore
{
    /// <summary>Item states of a clone copy that a retry takes up again.</summary>
    internal static readonly PersistentJobItemState[] CloneRetryStates =
    [
        PersistentJobItemState.Failed, PersistentJobItemState.TimedOut, PersistentJobItemState.PermissionDenied,
        PersistentJobItemState.Missing, PersistentJobItemState.ChangedDuringRead, PersistentJobItemState.Interrupted,
    ];

    /// <summary>
    /// Writes one scanned file's outcome and the job item that records it in one transaction, so
    /// a resumed scan sees either both or neither.
    /// </summary>
    public async Task CommitArchiveContentCheckpointAsync(ArchiveContentCheckpointCommit commit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commit);
        var file = commit.File;
        // Lock, connection, transaction are disposed in reverse order, so an exception before
        // CommitAsync disposes the uncommitted transaction, which rolls it back, before the lock
        // is released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Action None changes no file row, yet the job item below is still saved, so the
        // checkpoint advances.
        switch (commit.Action)
        {
            case ArchiveContentCheckpointAction.DeleteObservedFile:
                await DeleteObservedFileAsync(connection, transaction, file, commit.OccurredAtUtc, cancellationToken).ConfigureAwait(false);
                break;
            case ArchiveContentCheckpointAction.UpsertFile:
            // Cross-certifying writes the file row like a plain upsert; the difference lies only
            // in the digests below, which are not marked approved for these two actions.
            case ArchiveContentCheckpointAction.CrossCertifyDigests:
                await UpdateFileAsync(connection, transaction, file, cancellationToken, insertIfMissing: true).ConfigureAwait(false);
                break;
            case ArchiveContentCheckpointAction.ApproveFile:
            case ArchiveContentCheckpointAction.AcceptCurrentVersion:
                await UpdateFileAsync(connection, transaction, file, cancellationToken, insertIfMissing: true).ConfigureAwait(false);
                // The approved version is written after the file row, from the approval carried by
                // the commit.
                await InsertApprovedVersionAsync(connection, transaction, file, commit.Approval, cancellationToken).ConfigureAwait(false);
                break;
        }

        // Digests are saved for every action except None and DeleteObservedFile, and only when at
        // least one is given.
        if (commit.Action is not (ArchiveContentCheckpointAction.None or ArchiveContentCheckpointAction.DeleteObservedFile)
            && commit.Digests is { Count: > 0 } digests)
        {
            var approve = commit.Action is ArchiveContentCheckpointAction.ApproveFile or ArchiveContentCheckpointAction.AcceptCurrentVersion;
            // Example: a commit with neither EvidenceSource nor CalculatedAtUtc records the
            // approval's reason as evidence and OccurredAtUtc as both the calculation and the
            // event time.
            await SaveCalculatedDigestsAsync(connection, transaction, file, digests, approve,
                commit.EvidenceSource ?? commit.Approval.Reason, commit.CalculatedAtUtc ?? commit.OccurredAtUtc,
                commit.OccurredAtUtc, cancellationToken).ConfigureAwait(false);
        }

        // Saved last inside the same transaction, so the item never shows as done without the file
        // changes above.
        await SaveJobItemAsync(connection, transaction, commit.Item, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AcceptCalculatedDigestVersionAsync(
        FileIntegrityRecord file,
        ApprovedVersionChange change,
        IReadOnlyList<FileDigestValue> configuredDigests,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(configuredDigests);
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Same order as an ApproveFile checkpoint but without a job item: file row, approved
        // version, then digests, all in one transaction.
        await UpdateFileAsync(connection, transaction, file, cancellationToken, insertIfMissing: true).ConfigureAwait(false);
        await InsertApprovedVersionAsync(connection, transaction, file, change, cancellationToken).ConfigureAwait(false);
        // With no configured digests only the file row and approved version are written; digests
        // that are written are marked approved, with the change's reason as evidence.
        if (configuredDigests.Count > 0)
            await SaveCalculatedDigestsAsync(connection, transaction, file, configuredDigests, true, change.Reason, occurredAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The archive's stored algorithms, primary first; an archive without its own set gets the
    /// default policy.
    /// </summary>
    public async Task<DigestAlgorithmPolicy> GetArchiveHashPolicyAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The archive's preference mode rides along on every algorithm row through the subquery;
        // rows come primary first, then by algorithm number.
        command.CommandText = """
            SELECT algorithm, is_primary, (SELECT digest_preference_mode FROM archives WHERE id = $archiveId)
            FROM archive_hash_algorithms WHERE archive_id = $archiveId ORDER BY is_primary DESC, algorithm;
            """;
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        FileDigestAlgorithm? primary = null;
        var secondary = new List<FileDigestAlgorithm>();
        // Stays Automatic when the archive row is missing or its mode is null.
        var preference = DigestPreferenceMode.Automatic;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var algorithm = (FileDigestAlgorithm)reader.GetInt32(0);
            if (!reader.IsDBNull(2)) preference = (DigestPreferenceMode)reader.GetInt32(2);
            // Only the first primary-flagged row becomes primary and any later one joins the
            // secondaries; example: rows (3, primary), (1), (2) give primary 3 and secondaries [1,
            // 2].
            if (primary is null && reader.GetBoolean(1)) primary = algorithm;
            else secondary.Add(algorithm);
        }

        // With no algorithm rows the default policy is returned, even when the archive has its own
        // preference mode.
        if (primary is null && secondary.Count == 0) return DigestAlgorithmPolicy.Default;
        // Without a flagged primary the lowest-numbered algorithm is promoted and filtered out of
        // the secondaries; example: rows (1), (2) give primary 1 and secondaries [2].
        primary ??= secondary[0];
        return new DigestAlgorithmPolicy(primary.Value, secondary.Where(algorithm => algorithm != primary.Value).ToArray(), preference).Normalize();
    }

    public async Task<IReadOnlyList<FileFinderCatalogFile>> GetFileFinderCatalogAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        // An empty archive id is rejected before any connection is opened.
        if (archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_GetFileFinderCatalogAsync_ATargetArchiveIs_Text, false), nameof(archiveId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Ordered by path ignoring ASCII case; ReadFileFinderFile depends on this exact column
        // order.
        command.CommandText = "SELECT id, archive_id, relative_path, size, location_role, scope_treatment, presence_state FROM files WHERE archive_id = $archiveId ORDER BY relative_path COLLATE NOCASE;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        return await ReadFileFinderFilesAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FileFinderCatalogFile?> GetFileFinderCatalogFileAsync(Guid archiveId, string relativePath, CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_GetFileFinderCatalogFileAsync_ATargetArchiveIs_Text, false), nameof(archiveId));
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Both sides have backslashes turned into forward slashes and compare with NOCASE, so
        // "Photos\A.JPG" finds a row stored as "photos/a.jpg"; NOCASE folds only ASCII letters.
        command.CommandText = "SELECT id, archive_id, relative_path, size, location_role, scope_treatment, presence_state FROM files WHERE archive_id = $archiveId AND replace(relative_path, '\\', '/') = replace($path, '\\', '/') COLLATE NOCASE;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$path", relativePath);
        // Null when no row matches.
        return (await ReadFileFinderFilesAsync(command, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Clears the clone job's item rows for the target archive, so preparing the inventory again
    /// starts from nothing.
    /// </summary>
    public async Task ResetCloneInventoryAsync(Guid jobId, Guid archiveId, CancellationToken cancellationToken)
    {
        // Either id being Guid.Empty throws before the writer lock is taken.
        if (jobId == Guid.Empty || archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_ResetCloneInventoryAsync_CloneInventoryCannotBe_Text, false));
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Job items without an archive are cleared along with the target's, and discovery audit
        // events are found through the JobId inside their JSON payload, which
        // SaveCloneDiscoveryResultsAsync writes as a "D" string.
        command.CommandText = """
            DELETE FROM job_items WHERE job_id = $job AND (archive_id = $archive OR archive_id IS NULL);
            DELETE FROM audit_events WHERE event_type = 'archive.clone.discovery_result' AND archive_id = $archive AND json_extract(payload_json, '$.JobId') = $job;
            """;
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        command.Parameters.AddWithValue("$archive", archiveId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records files that discovery skipped or could not read as results of the clone job, and
    /// saves the skipped item when one is given, in one transaction.
    /// </summary>
    public async Task SaveCloneDiscoveryResultsAsync(
        Guid jobId,
        Guid archiveId,
        IReadOnlyList<CloneDiscoveryResult> results,
        CancellationToken cancellationToken,
        PersistentJobItemRecord? skippedItem = null)
    {
        ArgumentNullException.ThrowIfNull(results);
        if (jobId == Guid.Empty || archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_SaveCloneDiscoveryResultsAsync_DiscoveryResultsMustBe_Text, false));
        // A skipped item from another job or archive is refused, so the transaction can only touch
        // this clone's rows.
        if (skippedItem is not null && (skippedItem.JobId != jobId || skippedItem.ArchiveId != archiveId))
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_SaveCloneDiscoveryResultsAsync_OnlyThisCloneS_Text, false), nameof(skippedItem));
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // All events written by one call share this timestamp.
        var now = DateTimeOffset.UtcNow;
        foreach (var result in results)
        {
            // One audit event per result, with the category stored as its integer value; an empty
            // list writes no events.
            await InsertAuditEventAsync(connection, transaction, "archive.clone.discovery_result", archiveId, null,
                new { JobId = jobId.ToString("D"), Category = (int)result.Category, result.RelativePath, result.Message },
                now, cancellationToken).ConfigureAwait(false);
        }

        // With no results and no skipped item the transaction commits without changes.
        if (skippedItem is not null)
            await SaveJobItemAsync(connection, transaction, skippedItem, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PersistentJobItemRecord>> GetCloneRetryItemsAsync(Guid jobId, Guid targetArchiveId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The state list is spliced in as invariant integers taken from CloneRetryStates, so only
        // those fixed values enter the SQL text.
        command.CommandText = $"""
            SELECT job_id, item_key, archive_id, file_id, relative_path, state, attempts, expected_size,
                expected_last_write_time_utc, completed_bytes, result_json, error_kind, error_message,
                created_at_utc, updated_at_utc, started_at_utc, completed_at_utc
            FROM job_items WHERE job_id = $job AND archive_id = $archive AND state IN ({string.Join(", ", CloneRetryStates.Select(static state => ((int)state).ToString(CultureInfo.InvariantCulture)))})
            ORDER BY item_key;
            """;
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        command.Parameters.AddWithValue("$archive", targetArchiveId.ToString("D"));
        var now = DateTimeOffset.UtcNow;
        // Nothing is written back here; the rows keep their old states until a record is saved
        // again.
        var items = new List<PersistentJobItemRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Attempts, completed bytes and errors are reset while expected size and write time are
        // kept, and the saved plan is reserialized without its prepared copy, observation time and
        // result. The archive column is read as non-null, which the archive filter guarantees.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A retried item starts again as pending, with its progress and outcome cleared.
            items.Add(new PersistentJobItemRecord(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                Guid.Parse(reader.GetString(2)),
                reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                PersistentJobItemState.Pending,
                0,
                reader.GetInt64(7),
                reader.IsDBNull(8) ? null : Parse(reader.GetString(8)),
                0,
                reader.IsDBNull(10) ? null : JsonSerializer.Serialize(JsonSerializer.Deserialize<ArchiveCloneItemPlan>(reader.GetString(10))! with { PreparedCopy = null, ObservedAtUtc = null, Result = null }),
                null,
                null,
                now,
                now,
                null,
                null));
        }

        return items;
    }

    public async Task<long> GetCloneRetryCountAsync(Guid jobId, Guid targetArchiveId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Same filter as GetCloneRetryItemsAsync, so the count equals the number of items that
        // call would return.
        command.CommandText = $"SELECT COUNT(*) FROM job_items WHERE job_id = $job AND archive_id = $archive AND state IN ({string.Join(", ", CloneRetryStates.Select(static state => ((int)state).ToString(CultureInfo.InvariantCulture)))});";
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        command.Parameters.AddWithValue("$archive", targetArchiveId.ToString("D"));
        // COUNT(*) always yields exactly one row, which Convert turns into a long.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Records a reviewed sync rename after the file was renamed on disk: the target record moves
    /// to the new path under the destination scope, and the item is saved, in one transaction.
    /// </summary>
    public async Task<PersistentJobItemRecord> CommitSyncRenameAsync(
        PersistentJobItemRecord item,
        FileScopeTreatment destinationScope,
        DateTimeOffset atUtc,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A missing ResultJson is read as the JSON literal null, so it throws the same way as a
        // saved null plan.
        var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson ?? "null")
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_CommitSyncRenameAsync_TheSavedRenameItem_Text, false));
        // The source and target records are read before the writer lock is taken.
        var (source, target) = await ReadReviewedRenameAsync(item, plan, token).ConfigureAwait(false);
        // The plan's target path wins over the item's own path; with neither set the call throws
        // before anything is written.
        var destination = plan.TargetRelativePath ?? item.RelativePath
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_CommitSyncRenameAsync_ReviewedArchiveSyncRename_Text, false));
        // Both changes are made to the in-memory target and reach the database only through
        // UpdateFileAsync inside the transaction below.
        target.AcceptSynchronizedRename(destination);
        target.SetScopeTreatment(destinationScope);
        // Error fields are cleared so a rename that failed before ends without its old error.
        var completed = item with
        {
            State = PersistentJobItemState.Completed,
            UpdatedAtUtc = atUtc,
            CompletedAtUtc = atUtc,
            ErrorKind = null,
            ErrorMessage = null,
        };
        await using var writer = await _database.AcquireWriterAsync(token).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpdateFileAsync(connection, transaction, target, token).ConfigureAwait(false);
        await InsertAuditEventAsync(connection, transaction, "archive.sync.rename_committed", target.ArchiveId, target.Id,
            new { item.JobId, item.ItemKey, SourceFileId = source.Id, target.RelativePath, DestinationScope = destinationScope },
            atUtc, token).ConfigureAwait(false);
        // Saved in the same transaction and returned only after commit, so the completed item
        // never exists without the moved record.
        await SaveJobItemAsync(connection, transaction, completed, token).ConfigureAwait(false);
        await transaction.CommitAsync(token).ConfigureAwait(false);
        return completed;
    }

    /// <summary>
    /// Files of other archives whose active references hold the target file's saved version; with
    /// allArchives off only the target's peer-linked archives are searched.
    /// </summary>
    public async Task<ArchiveRestoreCandidatePage> FindRestoreCandidatesAsync(Guid targetFileId, bool allArchives, int offset, int limit, CancellationToken cancellationToken)
    {
        // Example: offset -5 becomes 0 and limit 0 becomes 1, so a page always asks for at least
        // one row.
        offset = Math.Max(offset, 0);
        limit = Math.Max(limit, 1);
        var target = await GetFileAsync(targetFileId, cancellationToken).ConfigureAwait(false);
        // An unknown target gives an empty page; a target with no active references returns that
        // empty reference list and no candidates.
        if (target is null) return new ArchiveRestoreCandidatePage([], [], false);
        var targetReferences = await GetActiveFileDigestReferencesAsync([targetFileId], cancellationToken).ConfigureAwait(false);
        if (targetReferences.Count == 0) return new ArchiveRestoreCandidatePage(targetReferences, [], false);
        // Loaded once and keyed by id for the online check and the notice below.
        var archives = (await GetArchivesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(static archive => archive.Id);

        var candidateIds = new List<Guid>();
        await using (var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            var referenceTerms = new List<string>();
            // One OR term with a pair of numbered parameters per reference; example: two
            // references give ($algorithm0, $digest0) OR ($algorithm1, $digest1).
            for (var index = 0; index < targetReferences.Count; index++)
            {
                referenceTerms.Add($"(reference.algorithm = $algorithm{index} AND reference.digest = $digest{index})");
                command.Parameters.AddWithValue($"$algorithm{index}", (int)targetReferences[index].Algorithm);
                command.Parameters.AddWithValue($"$digest{index}", targetReferences[index].Digest);
            }

            // A candidate is another present file outside the target's archive that shares any
            // active digest; when $all is 0 its archive must also be peer-linked to the target's
            // archive in either direction.
            command.CommandText = $"""
                SELECT DISTINCT candidate.id FROM files AS candidate
                JOIN file_digest_references AS reference ON reference.file_id = candidate.id AND reference.superseded_at_utc IS NULL
                WHERE candidate.id <> $target AND candidate.archive_id <> $archive AND candidate.presence_state = $present
                  AND ({string.Join(" OR ", referenceTerms)})
                  AND ($all = 1 OR candidate.archive_id IN (
                      SELECT right_archive_id FROM peer_archive_links WHERE left_archive_id = $archive
                      UNION SELECT left_archive_id FROM peer_archive_links WHERE right_archive_id = $archive))
                ORDER BY candidate.archive_id, candidate.relative_path COLLATE NOCASE
                LIMIT $limit OFFSET $offset;
                """;
            command.Parameters.AddWithValue("$target", targetFileId.ToString("D"));
            command.Parameters.AddWithValue("$archive", target.ArchiveId.ToString("D"));
            command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            command.Parameters.AddWithValue("$all", allArchives ? 1 : 0);
            // One row more than asked tells whether another page follows.
            command.Parameters.AddWithValue("$limit", limit + 1);
            command.Parameters.AddWithValue("$offset", offset);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) candidateIds.Add(Guid.Parse(reader.GetString(0)));
        }

        // Example: limit 20 with 21 rows read sets hasMore and keeps the first 20.
        var hasMore = candidateIds.Count > limit;
        var files = await GetFilesAsync(candidateIds.Take(limit).ToArray(), cancellationToken).ConfigureAwait(false);
        var references = (await GetActiveFileDigestReferencesAsync(files.Select(static file => file.Id).ToArray(), cancellationToken).ConfigureAwait(false))
            .ToLookup(static reference => reference.FileId);
        var candidates = new List<ArchiveRestoreCandidate>();
        foreach (var file in files)
        {
            // A file whose archive is not in the loaded list is dropped, so a page can hold fewer
            // candidates than the limit.
            if (!archives.TryGetValue(file.ArchiveId, out var archive)) continue;
            var fileReferences = references[file.Id].ToArray();
            // A candidate whose current content was seen to differ from its saved version is shown
            // but cannot be used.
            var consistent = file.ChecksumState is ChecksumState.Match or ChecksumState.BaselineCreated;
            // Restoring needs both an online archive and a consistent checksum state.
            var canRestore = archive.IsOnline && consistent;
            // Offline takes precedence: an offline archive whose checksums also conflict is shown
            // with the offline notice.
            var notice = !archive.IsOnline
                ? new OperationNotice(OperationReason.Catalog_LocationAwareCatalogStore_Restoration_FindRestoreCandidatesAsync_ArchiveIsOfflineOr_Text)
                : !consistent
                    ? new OperationNotice(OperationReason.Catalog_LocationAwareCatalogStore_Restoration_FindRestoreCandidatesAsync_CurrentSourceChecksumsConflict_Text)
                    : new OperationNotice(OperationReason.Catalog_LocationAwareCatalogStore_Restoration_FindRestoreCandidatesAsync_MatchesTheSavedVersion_Text);
            candidates.Add(new ArchiveRestoreCandidate(file, archive, fileReferences, canRestore, notice));
        }

        // The target's own references are returned with the page alongside the candidates.
        return new ArchiveRestoreCandidatePage(targetReferences, candidates, hasMore);
    }

    /// <summary>
    /// Reads every row in the command's order; the command must select the seven columns
    /// ReadFileFinderFile expects.
    /// </summary>
    private static async Task<IReadOnlyList<FileFinderCatalogFile>> ReadFileFinderFilesAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var files = new List<FileFinderCatalogFile>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) files.Add(ReadFileFinderFile(reader));
        return files;
    }

    /// <summary>Reads the file columns id, archive, path, size, role, scope and presence, in that order.</summary>
    private static FileFinderCatalogFile ReadFileFinderFile(SqliteDataReader reader) => new(
        Guid.Parse(reader.GetString(0)),
        Guid.Parse(reader.GetString(1)),
        reader.GetString(2),
        reader.GetInt64(3),
        (LocationRole)reader.GetInt32(4),
        (FileScopeTreatment)reader.GetInt32(5),
        (PresenceState)reader.GetInt32(6));

    /// <summary>
    /// Reads every row the statement selects for the file as column-name to value maps, kept in
    /// the audit record of a removed observed copy.
    /// </summary>
    private static async Task<IReadOnlyList<Dictionary<string, object?>>> ReadRemovalHistoryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        Guid fileId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The command has to join the connection's open transaction; the SQL passed in must use
        // the $file parameter.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$file", fileId.ToString("D"));
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Keys are exact column names, so a name that occurs twice keeps the later column's
            // value.
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (var index = 0; index < reader.FieldCount; index++)
                row[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            rows.Add(row);
        }

        return rows;
    }
}
