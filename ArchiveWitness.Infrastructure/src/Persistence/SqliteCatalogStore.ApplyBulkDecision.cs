/*
 * Applies one bulk decision to a set of catalog files inside a single SQLite write transaction,
 * holding the store's writer for the whole run. Requested ids are staged in a per-connection temp
 * table. One caller-supplied eligibility predicate is then reused to count the files, write audit
 * events, record per-file job results and update the files. Every step inside the transaction runs
 * before the file update, so each sees the files as they were. A final count check rolls the whole
 * batch back if the update touched a different number of rows than were counted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Archives;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Security;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// The SQL fragments refer to the aliases `file` and `requested`. `configure` binds any
    /// parameters they use and is called on every command that embeds them. The result pairs the
    /// number of distinct requested ids with the number of files changed.
    /// </summary>
    private async Task<BulkCatalogDecisionResult> ApplyBulkDecisionAsync(IReadOnlyList<Guid> fileIds, string eligibilitySql, string updateSql, string auditPayloadSql, string eventType, Action<SqliteCommand> configure, DateTimeOffset occurredAtUtc, Guid? presentationJobId, IProgress<BulkCatalogDecisionProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // Empty GUIDs are dropped and duplicates collapsed, because the temp table's primary key
        // would reject a repeated id. For example, [a, a, Empty, b] leaves 2 identifiers.
        Guid[] identifiers = [.. fileIds.Where(id => id != Guid.Empty).Distinct()];
        // With nothing to do, the method reports and returns (0, 0) without taking the writer or
        // opening a connection.
        if (identifiers.Length == 0)
        {
            progress?.Report(new(0, 0, LegacyOperationText.Template(OperationReason.MissingNoMatchingFiles)));
            return new(0, 0);
        }
        progress?.Report(new(0, identifiers.Length, LegacyOperationText.Template(OperationReason.MissingPreparingBulkCommit)));
        // `await using` disposes in reverse order: transaction, then connection, then writer. An
        // uncommitted transaction is therefore rolled back before the writer is released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Dropping and recreating the table clears any ids staged by an earlier run on the same
        // connection.
        await ExecuteNonQueryAsync(connection, transaction, "DROP TABLE IF EXISTS temp.archive_witness_bulk_decisions; CREATE TEMP TABLE temp.archive_witness_bulk_decisions(file_id TEXT PRIMARY KEY, audit_id TEXT NOT NULL);", cancellationToken).ConfigureAwait(false);
        // Each chunk of 250 rows binds 500 parameters. For example, 600 ids are sent as chunks of
        // 250, 250 and 100.
        for (int offset = 0; offset < identifiers.Length; offset += 250)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = identifiers.Skip(offset).Take(250).ToArray();
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // Placeholder numbers restart at zero in every chunk. Each chunk uses a new command,
            // so the names never clash.
            insert.CommandText = "INSERT INTO temp.archive_witness_bulk_decisions(file_id, audit_id) VALUES " + string.Join(",", chunk.Select((_, index) => string.Format(System.Globalization.CultureInfo.CurrentCulture, "($file{0}, $audit{1})", index, index))) + ";";
            for (int index = 0; index < chunk.Length; index++)
            {
                insert.Parameters.AddWithValue($"$file{index}", chunk[index].ToString("D"));
                // Each staged file gets a fresh version-7 GUID, which later becomes the id of its
                // audit event.
                insert.Parameters.AddWithValue($"$audit{index}", Guid.CreateVersion7().ToString("D"));
            }
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        long changed;
        await using (var count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            // The count runs before any row is modified. It is used both as the progress figure
            // and as the expected row count of the final update.
            count.CommandText = $"SELECT COUNT(*) FROM files AS file INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id WHERE {eligibilitySql};";
            configure(count);
            changed = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
        }
        progress?.Report(new(0, identifiers.Length, string.Format(System.Globalization.CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.MissingApplyingBulkDecision), changed)));
        await using (var audits = connection.CreateCommand())
        {
            audits.Transaction = transaction;
            // Audit rows use the same join and predicate as the count, so exactly `changed` events
            // are written, each keyed by its staged audit_id. json_set adds job, file, archive and
            // message fields on top of the caller's payload.
            audits.CommandText = $"INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)\r\nSELECT requested.audit_id, $occurredAtUtc, $eventType, file.archive_id, file.id,\r\n    json_set({auditPayloadSql}, '$.JobId',$job,'$.Category',0,'$.ItemKey',file.id,'$.FileId',file.id,'$.ArchiveId',file.archive_id,\r\n        '$.ArchiveRoot',(SELECT root_path FROM archives WHERE id=file.archive_id),'$.Message',$message)\r\nFROM files AS file\r\nINNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id\r\nWHERE {eligibilitySql};";
            audits.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            audits.Parameters.AddWithValue("$eventType", eventType);
            audits.Parameters.AddWithValue("$job", presentationJobId is null ? DBNull.Value : presentationJobId.Value.ToString("D"));
            // Only the event type "file.missing_accepted" gets the accepted message; any other
            // type gets the exempted one.
            audits.Parameters.AddWithValue("$message", eventType == "file.missing_accepted" ? LegacyOperationText.Template(OperationReason.MissingAcceptedBulk) : LegacyOperationText.Template(OperationReason.MissingExemptedBulk));
            configure(audits);
            await audits.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        if (presentationJobId is Guid job)
        {
            await using var missing = connection.CreateCommand();
            missing.Transaction = transaction;
            // The LEFT JOIN with `file.id IS NULL` also catches requested ids that no longer exist
            // in files. Their archive and path fields come out NULL. These result events leave
            // file_id NULL and get a random hex id.
            missing.CommandText = $"INSERT INTO audit_events(id,occurred_at_utc,event_type,archive_id,file_id,payload_json)\r\nSELECT lower(hex(randomblob(16))),$occurredAtUtc,'job.file_result',file.archive_id,NULL,\r\n    json_object('JobId',$job,'Category',4,'ItemKey',requested.file_id,'FileId',requested.file_id,'ArchiveId',file.archive_id,\r\n        'RelativePath',file.relative_path,'ArchiveRoot',(SELECT root_path FROM archives WHERE id=file.archive_id),\r\n        'Message','The file no longer met the reviewed decision requirements; no change was applied.')\r\nFROM temp.archive_witness_bulk_decisions AS requested LEFT JOIN files AS file ON file.id=requested.file_id\r\nWHERE file.id IS NULL OR NOT ({eligibilitySql});";
            missing.Parameters.AddWithValue("$job", job.ToString("D"));
            missing.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(missing);
            await missing.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        if (presentationJobId is Guid resultJob)
        {
            await using var results = connection.CreateCommand();
            results.Transaction = transaction;
            // Only job items still queued or in progress are touched; finished items keep their
            // state. An item becomes Succeeded when its file still meets the predicate and Failed
            // otherwise.
            results.CommandText = $"UPDATE job_items SET state = CASE WHEN EXISTS\r\n    (SELECT 1 FROM files AS file WHERE file.id=job_items.file_id AND {eligibilitySql})\r\n    THEN {(int)SecretScannerJobState.Succeeded} ELSE {(int)SecretScannerJobState.Failed} END,\r\n    updated_at_utc=$occurredAtUtc, completed_at_utc=$occurredAtUtc\r\nWHERE job_id=$job AND file_id IN (SELECT file_id FROM temp.archive_witness_bulk_decisions)\r\n    AND state IN ({(int)SecretScannerJobState.Queued},{(int)SecretScannerJobState.InProgress});";
            results.Parameters.AddWithValue("$job", resultJob.ToString("D"));
            results.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(results);
            await results.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // `updateSql` may use `$occurredAtUtc`, which is bound here before `configure` adds
            // the caller's parameters.
            update.CommandText = $"UPDATE files AS file\r\nSET {updateSql}\r\nWHERE EXISTS (SELECT 1 FROM temp.archive_witness_bulk_decisions AS requested WHERE requested.file_id = file.id)\r\n  AND {eligibilitySql};";
            update.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(update);
            // A different row count means the files changed since they were counted. Throwing
            // skips the commit, so disposal rolls back the staged rows, audits and job updates
            // together.
            if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != changed)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.MissingModifiedStateChanged));
            }
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new(changed, identifiers.Length, LegacyOperationText.Template(OperationReason.MissingDecisionApplied)));
        // The requested count excludes empty and duplicate ids, so it can be smaller than
        // `fileIds.Count`.
        return new((long)identifiers.Length, changed);
    }
}
