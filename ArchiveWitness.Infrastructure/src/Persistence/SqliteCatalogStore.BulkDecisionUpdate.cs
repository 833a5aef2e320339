/*
 * Applies one caller-supplied bulk decision to a set of catalog files inside a single write
 * transaction. The requested ids are staged in a temporary table, each paired with a pre-generated
 * audit id. The eligible files are then counted, one audit event is written per eligible file, and
 * the files are updated. Every step filters with the same eligibilitySql, and the configure
 * callback binds the caller's parameters on each command. If the update touches a different number
 * of rows than were counted, the method throws before commit, so nothing is saved.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ArchiveWitness.Core.Models;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    public async Task<BulkCatalogDecisionResult> ApplyBulkCatalogDecisionUpdateAsync(
        IReadOnlyList<Guid> fileIds,
        string auditPayloadSql,
        string updateSql,
        string eligibilitySql,
        Action<DbCommand> configure,
        string eventType,
        DateTime occurredAtUtc,
        IProgress<BulkCatalogDecisionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // Empty GUIDs are dropped and duplicates removed, so [a, a, Empty] becomes [a]; the result
        // reports this deduplicated count, not fileIds.Count.
        Guid[] uniqueFileIds = fileIds.Where(static id => id != Guid.Empty).Distinct().ToArray();
        if (uniqueFileIds.Length == 0)
        {
            progress?.Report(new BulkCatalogDecisionProgress(0, 0, "Nothing to apply"));
            return new BulkCatalogDecisionResult(0, 0);
        }

        progress?.Report(new BulkCatalogDecisionProgress(0, uniqueFileIds.Length, "Preparing decisions"));
        // The writer lock is declared first, so it is disposed last, after the transaction and
        // connection are released.
        await using IAsyncDisposable _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        // Dropping first keeps CREATE from failing when the temp table already exists on this
        // connection.
        await ExecuteNonQueryAsync(
            connection,
            transaction,
            "DROP TABLE IF EXISTS temp.archive_witness_bulk_decisions; CREATE TEMP TABLE temp.archive_witness_bulk_decisions(file_id TEXT PRIMARY KEY, audit_id TEXT NOT NULL);",
            cancellationToken).ConfigureAwait(false);

        // Each batch is one multi-row INSERT of up to 250 rows, using two parameters per row; for
        // example, 600 ids become batches of 250, 250 and 100.
        for (int offset = 0; offset < uniqueFileIds.Length; offset += 250)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Guid[] batch = uniqueFileIds.Skip(offset).Take(250).ToArray();
            await using SqliteCommand insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = "INSERT INTO temp.archive_witness_bulk_decisions(file_id, audit_id) VALUES " + string.Join(",", batch.Select((_, index) => $"($file{index}, $audit{index})")) + ";";
            for (int index = 0; index < batch.Length; index++)
            {
                insertCommand.Parameters.AddWithValue($"$file{index}", batch[index].ToString("D"));
                // The audit id is created here so the audit INSERT can copy it per file; version 7
                // GUIDs are time-ordered.
                insertCommand.Parameters.AddWithValue($"$audit{index}", Guid.CreateVersion7().ToString("D"));
            }
            await insertCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        long savedCount;
        await using (SqliteCommand countCommand = connection.CreateCommand())
        {
            countCommand.Transaction = transaction;
            // eligibilitySql and the SQL fragments must refer to the aliases file and requested.
            // configure runs on each command because parameters belong to a single command.
            countCommand.CommandText = $"SELECT COUNT(*) FROM files AS file INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id WHERE {eligibilitySql};";
            configure(countCommand);
            savedCount = Convert.ToInt64(await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        }
        // At this point savedCount is only the number of files that pass eligibilitySql; files
        // that fail it are neither audited nor updated.
        progress?.Report(new BulkCatalogDecisionProgress(0, uniqueFileIds.Length, $"Saving {savedCount:N0} current decisions"));

        await using (SqliteCommand auditCommand = connection.CreateCommand())
        {
            auditCommand.Transaction = transaction;
            auditCommand.CommandText = $"""
INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
SELECT requested.audit_id, $occurredAtUtc, $eventType, file.archive_id, file.id, {auditPayloadSql}
FROM files AS file
INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id
WHERE {eligibilitySql};
""";
            auditCommand.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            auditCommand.Parameters.AddWithValue("$eventType", eventType);
            configure(auditCommand);
            await auditCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand updateCommand = connection.CreateCommand())
        {
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = $"""
UPDATE files AS file
SET {updateSql}
WHERE EXISTS (SELECT 1 FROM temp.archive_witness_bulk_decisions AS requested WHERE requested.file_id = file.id)
  AND {eligibilitySql};
""";
            // Only $occurredAtUtc is bound here, so updateSql may use it but not $eventType.
            updateCommand.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(updateCommand);
            int changed = await updateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The count, audit and update all use the same filter, so a mismatch means the rows no
            // longer match the count. Throwing skips CommitAsync, and disposing the uncommitted
            // transaction discards the audit rows and the update.
            if (changed != savedCount)
                throw new InvalidOperationException("The reviewed files changed while Archive Witness was saving your decisions. Review them again and retry.");
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new BulkCatalogDecisionProgress(savedCount, uniqueFileIds.Length, "Decisions saved"));
        // The first value is the unique requested ids and the second is the files actually saved;
        // for example, 10 requested with 7 eligible gives (10, 7).
        BulkCatalogDecisionResult result = new(uniqueFileIds.Length, savedCount);
        return result;
    }
}
