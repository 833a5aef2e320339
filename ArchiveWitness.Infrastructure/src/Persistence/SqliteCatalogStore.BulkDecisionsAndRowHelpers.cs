/*
 * Applies one bulk decision to many catalog files in a single SQLite transaction, and provides the
 * row and SQL helpers the store uses. ApplyBulkCatalogDecisionAsync takes SQL fragments from its
 * caller and holds the writer lock throughout. It stages the requested ids in a temp table, counts
 * the eligible files and writes their audit events. With a job id, it also records results for
 * files it skipped and settles their job items. Only then does it update the files and check that
 * the row count matches before committing. Rehydrate turns a fixed-order result row into a
 * FileIntegrityRecord, and Format and Parse convert timestamps to and from the UTC text kept in
 * the database.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Reports whether the database holds any table, index, trigger or view whose name does not
    /// match LIKE 'sqlite_%'. SQLite's internal objects are left out of the check.
    /// </summary>
    private static async Task<bool> HasUserSchemaObjectsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        const string Sql = """
SELECT EXISTS(
    SELECT 1
    FROM sqlite_master
    WHERE type IN ('table', 'index', 'trigger', 'view')
      AND name NOT LIKE 'sqlite_%');
""";
        await using var command = connection.CreateCommand();
        command.CommandText = Sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // EXISTS yields integer 0 or 1, which Convert maps to false or true.
        return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes one audit row inside the caller's transaction. Null archive or file ids are stored as
    /// SQL NULL, and the payload is serialized with default System.Text.Json options.
    /// </summary>
    private static async Task InsertAuditEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string eventType,
        Guid? archiveId,
        Guid? fileId,
        object payload,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);";
        // Version-7 GUIDs begin with a Unix millisecond timestamp, so audit ids sort roughly by
        // creation time.
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId is null ? DBNull.Value : archiveId.Value.ToString("D"));
        command.Parameters.AddWithValue("$fileId", fileId is null ? DBNull.Value : fileId.Value.ToString("D"));
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExecuteNonQueryAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The three SQL fragments refer to the files table through the alias file. eligibilitySql is a
    /// WHERE condition, auditPayloadSql is a JSON expression that json_set extends, and updateSql
    /// is a SET list. configure binds any parameters those fragments use, and it is called on every
    /// command that embeds them. The count, audit, job-result and job-state commands all run before
    /// the update, so each one judges eligibility against the rows as they were before any change.
    /// </summary>
    private async Task<BulkCatalogDecisionResult> ApplyBulkCatalogDecisionAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset occurredAtUtc,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId,
        string eventType,
        string auditPayloadSql,
        string eligibilitySql,
        string updateSql,
        Action<SqliteCommand> configure)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // Drops empty ids and duplicates. For example, [a, a, Empty, b] becomes [a, b], so
        // requested.Length is 2. Deduplication also matters because file_id is the temp table's
        // primary key, and a repeated id would make the insert fail.
        var requested = fileIds.Where(id => id != Guid.Empty).Distinct().ToArray();
        // With nothing to apply, progress reports 0 of 0 and the method returns without taking the
        // writer lock or opening a connection.
        if (requested.Length == 0)
        {
            progress?.Report(new BulkCatalogDecisionProgress(0, 0, LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_NothingToApply_Text, false)));
            return new BulkCatalogDecisionResult(0, 0);
        }
        progress?.Report(new BulkCatalogDecisionProgress(0, requested.Length, LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_PreparingDecisions_Text, false)));

        // The writer lock is taken before the connection opens. Disposal runs in reverse order
        // (transaction, connection, then lock), so the lock is held until the transaction ends.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await ExecuteNonQueryAsync(connection, transaction, "DROP TABLE IF EXISTS temp.archive_witness_bulk_decisions; CREATE TEMP TABLE temp.archive_witness_bulk_decisions(file_id TEXT PRIMARY KEY, audit_id TEXT NOT NULL);", cancellationToken).ConfigureAwait(false);
        // Inserts ids 250 at a time, binding two parameters per row, which keeps each statement's
        // parameter count bounded. For example, 600 ids become slices of 250, 250 and 100 at
        // offsets 0, 250 and 500.
        for (var offset = 0; offset < requested.Length; offset += 250)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var slice = requested.Skip(offset).Take(250).ToArray();
            await using var insertIds = connection.CreateCommand();
            insertIds.Transaction = transaction;
            // Builds placeholders ($file0, $audit0), ($file1, $audit1) and so on, matching the
            // indexes bound below.
            insertIds.CommandText = "INSERT INTO temp.archive_witness_bulk_decisions(file_id, audit_id) VALUES " + string.Join(",", slice.Select((_, index) => $"($file{index}, $audit{index})")) + ";";
            for (var index = 0; index < slice.Length; index++)
            {
                insertIds.Parameters.AddWithValue($"$file{index}", slice[index].ToString("D"));
                insertIds.Parameters.AddWithValue($"$audit{index}", Guid.CreateVersion7().ToString("D"));
            }
            await insertIds.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        // The inner join skips requested ids that have no files row. The result is both the
        // progress figure and the row count the update must later match.
        countCommand.CommandText = $"SELECT COUNT(*) FROM files AS file INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id WHERE {eligibilitySql};";
        configure(countCommand);
        var applicable = Convert.ToInt64(await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        progress?.Report(new BulkCatalogDecisionProgress(0, requested.Length, string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_SavingCurrentDecisions_Text, false), applicable)));
        await using (var auditCommand = connection.CreateCommand())
        {
            auditCommand.Transaction = transaction;
            // Writes one audit row for each eligible file, using the staged audit id. json_set
            // overlays JobId, Category 0, the file and archive ids, the archive root path and the
            // message onto the caller's payload. A missing job id is stored as JSON null.
            auditCommand.CommandText = $"""
INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
SELECT requested.audit_id, $occurredAtUtc, $eventType, file.archive_id, file.id,
    json_set({auditPayloadSql}, '$.JobId',$job,'$.Category',0,'$.ItemKey',file.id,'$.FileId',file.id,'$.ArchiveId',file.archive_id,
        '$.ArchiveRoot',(SELECT root_path FROM archives WHERE id=file.archive_id),'$.Message',$message)
FROM files AS file
INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id
WHERE {eligibilitySql};
""";
            auditCommand.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            auditCommand.Parameters.AddWithValue("$eventType", eventType);
            auditCommand.Parameters.AddWithValue("$job", presentationJobId is null ? DBNull.Value : presentationJobId.Value.ToString("D"));
            // The event type file.missing_accepted gets the removal-accepted text, and every other
            // event type gets the bulk-verification text.
            auditCommand.Parameters.AddWithValue("$message", eventType == "file.missing_accepted" ? LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_RemovalAcceptedChecksumHistory_Text, false) : LegacyOperationText.Template(OperationReason.Catalog_BulkVerificationRequested, false));
            configure(auditCommand);
            await auditCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // When a job id is given, each requested id that has no files row or is no longer eligible
        // gets a job.file_result event with Category 4. The left join keeps ids that have no files
        // row, and for those the archive id, path and root are NULL. The event id is 32 hex
        // characters from randomblob, not the dashed GUID form. The file_id column stays NULL,
        // while the payload carries the requested id.
        if (presentationJobId is { } preservedJob)
        {
            await using var resultCommand = connection.CreateCommand();
            resultCommand.Transaction = transaction;
            resultCommand.CommandText = $"""
INSERT INTO audit_events(id,occurred_at_utc,event_type,archive_id,file_id,payload_json)
SELECT lower(hex(randomblob(16))),$occurredAtUtc,'job.file_result',file.archive_id,NULL,
    json_object('JobId',$job,'Category',4,'ItemKey',requested.file_id,'FileId',requested.file_id,'ArchiveId',file.archive_id,
        'RelativePath',file.relative_path,'ArchiveRoot',(SELECT root_path FROM archives WHERE id=file.archive_id),
        'Message','The file no longer met the reviewed decision requirements; no change was applied.')
FROM temp.archive_witness_bulk_decisions AS requested LEFT JOIN files AS file ON file.id=requested.file_id
WHERE file.id IS NULL OR NOT ({eligibilitySql});
""";
            resultCommand.Parameters.AddWithValue("$job", preservedJob.ToString("D"));
            resultCommand.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(resultCommand);
            await resultCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Settles only Pending or Running job items for the staged files. Items whose files are
        // still eligible become Completed, and the rest become Skipped. Items already in another
        // state keep their state and timestamps.
        if (presentationJobId is { } resultJob)
        {
            await using var state = connection.CreateCommand();
            state.Transaction = transaction;
            state.CommandText = $"""
UPDATE job_items SET state = CASE WHEN EXISTS
    (SELECT 1 FROM files AS file WHERE file.id=job_items.file_id AND {eligibilitySql})
    THEN {(int)PersistentJobItemState.Completed} ELSE {(int)PersistentJobItemState.Skipped} END,
    updated_at_utc=$occurredAtUtc, completed_at_utc=$occurredAtUtc
WHERE job_id=$job AND file_id IN (SELECT file_id FROM temp.archive_witness_bulk_decisions)
    AND state IN ({(int)PersistentJobItemState.Pending},{(int)PersistentJobItemState.Running});
""";
            state.Parameters.AddWithValue("$job", resultJob.ToString("D"));
            state.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(state);
            await state.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The SET list is applied only to files that are staged and still eligible. $occurredAtUtc
        // is bound so updateSql can use it.
        update.CommandText = $"""
UPDATE files AS file
SET {updateSql}
WHERE EXISTS (SELECT 1 FROM temp.archive_witness_bulk_decisions AS requested WHERE requested.file_id = file.id)
  AND {eligibilitySql};
""";
        update.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        configure(update);
        var affected = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // If the number of updated rows differs from the earlier count, the method throws before
        // the commit. Disposing the uncommitted transaction then rolls back the audit, job and
        // file changes together.
        if (affected != applicable)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_TheReviewedFilesChanged_Text, false));
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new BulkCatalogDecisionProgress(applicable, requested.Length, LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_ApplyBulkCatalogDecisionAsync_DecisionsSaved_Text, false)));
        // Returns the deduplicated requested count and the applied count. For example, 3 distinct
        // ids with 2 eligible files gives (3, 2).
        return new BulkCatalogDecisionResult(requested.Length, applicable);
    }

    /// <summary>
    /// Holds the fields of one media validation result, including its policy, read arrangement,
    /// source bindings and an optional job log path.
    /// </summary>
    private sealed record MediaValidationRow(
        Guid Id,
        string Validator,
        MediaValidationLevel Level,
        MediaState State,
        DateTimeOffset StartedAtUtc,
        TimeSpan Duration,
        string? Format,
        string? Diagnostic,
        string ValidatorVersion,
        string PolicyId,
        int PolicyVersion,
        MediaReadArrangement ReadArrangement,
        MediaSourceDigestBinding SourceDigest,
        MediaSourceFileObservation SourceFile,
        string? JobLogFilePath);

    /// <summary>
    /// Reads columns by fixed ordinals 0 to 27, so every SELECT passed here must list its columns
    /// in exactly this order. Ids are parsed from text, timestamps go through Parse, and integer
    /// columns are cast to enums without a range check.
    /// </summary>
    private static FileIntegrityRecord Rehydrate(SqliteDataReader reader)
    {
        var id = Guid.Parse(reader.GetString(0));
        var archive = Guid.Parse(reader.GetString(1));
        var relative = reader.GetString(2);
        var size = reader.GetInt64(3);
        var discovered = Parse(reader.GetString(4));
        var lastVerified = reader.IsDBNull(5) ? (ContentHash?)null : ContentHash.Parse(reader.GetString(5));
        var lastAccepted = reader.IsDBNull(6) ? (ContentHash?)null : ContentHash.Parse(reader.GetString(6));
        var verified = reader.IsDBNull(7) ? (DateTimeOffset?)null : Parse(reader.GetString(7));
        var accepted = reader.IsDBNull(8) ? (DateTimeOffset?)null : Parse(reader.GetString(8));
        var checksum = (ChecksumState)reader.GetInt32(9);
        var media = (MediaState)reader.GetInt32(10);
        var duplicate = (DuplicateState)reader.GetInt32(11);
        var peer = (PeerState)reader.GetInt32(12);
        var mediaReason = reader.IsDBNull(13) ? null : reader.GetString(13);
        var presence = (PresenceState)reader.GetInt32(14);
        var requirement = (VerificationRequirement)reader.GetInt32(15);
        var identityDecision = reader.IsDBNull(16) ? null : reader.GetString(16);
        var relocationState = (RelocationReviewState)reader.GetInt32(17);
        var relocationObserved = reader.IsDBNull(18) ? (DateTimeOffset?)null : Parse(reader.GetString(18));
        var relocationGap = reader.IsDBNull(19) ? null : reader.GetString(19);
        var role = (LocationRole)reader.GetInt32(20);
        var successor = reader.IsDBNull(21) ? (Guid?)null : Guid.Parse(reader.GetString(21));
        // Each digest pair (columns 22–23 and 24–25) becomes a normalized FileDigestValue only
        // when both the algorithm and the value are non-null. Otherwise it is null.
        return FileIntegrityRecord.Restore(new FileIntegritySnapshot(
            id, archive, relative, size, discovered, lastVerified, lastAccepted, verified, accepted,
            checksum, media, duplicate, peer, mediaReason, presence, requirement, identityDecision, relocationState, relocationObserved,
            relocationGap, role, successor, reader.IsDBNull(22) || reader.IsDBNull(23) ? null : new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(22), reader.GetString(23)).Normalize(),
            reader.IsDBNull(24) || reader.IsDBNull(25) ? null : new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(24), reader.GetString(25)).Normalize(),
            true, (FileScopeTreatment)reader.GetInt32(26), (ArchiveFileRole)reader.GetInt32(27)));
    }

    /// <summary>
    /// Adds the equality condition and binds its parameter together, or does neither when the value
    /// is null. The column and parameter names are pasted into the SQL text, so they must come from
    /// code rather than from input.
    /// </summary>
    private static void AddPredicate(ICollection<string> predicates, SqliteCommand command, string column, string parameter, object? value)
    {
        if (value is null)
        {
            return;
        }

        predicates.Add($"{column} = {parameter}");
        command.Parameters.AddWithValue(parameter, value);
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added afterwards are not escaped again. For
    /// example, 50%_a\b becomes 50\%\_a\\b. This only has an effect in a LIKE that declares ESCAPE
    /// '\'.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("%", @"\%", StringComparison.Ordinal).Replace("_", @"\_", StringComparison.Ordinal);
    /// <summary>
    /// Converts to UTC and writes the round-trip pattern with a +00:00 offset. The resulting
    /// fixed-width text sorts in time order when compared as strings in SQL.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads text written by Format, keeping the stored offset.
    /// </summary>
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
