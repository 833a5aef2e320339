/*
 * Reads two kinds of persisted state from the catalog's SQLite database: an archive's file scope
 * policy, and the clone-checkpoint files of a job that still need copying. Each method opens its
 * own connection and runs parameterized queries keyed by GUIDs in "D" format. Audit event payloads
 * are filtered partly in SQL and partly in C#, then rebuilt into pending job items.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore
{
    /// <summary>
    /// Returns null when the archive row is missing or its default treatment is NULL; otherwise
    /// returns the default plus all rules in ordinal order, passed through Normalize.
    /// </summary>
    public async Task<FileScopePolicy?> GetFileScopePolicyAsync(
        Guid archiveId,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        FileScopeTreatment? defaultTreatment;
        List<FileScopeRule>? rules;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT default_file_scope_treatment
                FROM archives
                WHERE id = $archiveId;
                """;
            command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            var value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            // Both a missing row (null) and a NULL column (DBNull) map to null; other values are
            // converted with the invariant culture and cast to the enum.
            defaultTreatment = value is null or DBNull
                ? null
                : (FileScopeTreatment)Convert.ToInt32(
                    value,
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        // Rules are read only after a default is found, so rule rows for an archive without a
        // default are never returned.
        if (defaultTreatment is null)
        {
            return null;
        }

        // An archive with a default but no rule rows yields a policy with an empty rule list.
        rules = [];
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT pattern, treatment
                FROM archive_file_scope_rules
                WHERE archive_id = $archiveId
                ORDER BY ordinal;
                """;
            command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rules.Add(new FileScopeRule(
                    reader.GetString(0),
                    (FileScopeTreatment)reader.GetInt32(1)));
            }
        }

        return new FileScopePolicy(defaultTreatment.Value, rules).Normalize();
    }

    public async Task<IReadOnlyList<PersistentJobItemRecord>>
        GetOrphanedCloneCheckpointItemsAsync(
            Guid targetArchiveId,
            Guid jobId,
            CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // ResultJson is a JSON string nested inside the payload, so json_extract is applied twice;
        // SQLite extracts JSON false as 0. NOT EXISTS keeps only checkpoints whose TargetFileId
        // has no row in files. Ordering by time, then id, keeps results stable when timestamps
        // tie.
        command.CommandText = """
            SELECT payload_json FROM audit_events
            WHERE archive_id = $archive
              AND event_type = 'archive.clone.file_checkpoint'
              AND json_extract(payload_json, '$.JobId') = $job
              AND json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.CopyVerified') = 0
              AND NOT EXISTS
                (SELECT 1 FROM files
                 WHERE id = json_extract(json_extract(payload_json, '$.ResultJson'), '$.TargetFileId'))
            ORDER BY occurred_at_utc, id;
            """;
        command.Parameters.AddWithValue("$archive", targetArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        var items = new List<PersistentJobItemRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            using var document = JsonDocument.Parse(reader.GetString(0));
            var resultJson = document.RootElement.GetProperty("ResultJson").GetString();
            var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(resultJson!);
            // Repeats the SQL check after deserializing: a null plan, a null Result or a true
            // CopyVerified all skip the row, so only an explicit false goes on.
            if (plan?.Result?.CopyVerified != false)
            {
                continue;
            }

            var relativePath = document.RootElement.GetProperty("RelativePath").GetString();
            // One timestamp is read per item so that both time fields of the record match.
            var now = DateTimeOffset.UtcNow;
            // The item key is "file:" plus the relative path, and the item starts Pending with
            // zero counters. The stored plan has PreparedCopy, ObservedAtUtc and Result cleared,
            // so it carries none of the earlier attempt's state.
            items.Add(new PersistentJobItemRecord(
                jobId,
                "file:" + relativePath,
                targetArchiveId,
                plan.SourceFileId,
                relativePath!,
                PersistentJobItemState.Pending,
                0,
                document.RootElement.GetProperty("ExpectedSize").GetInt64(),
                document.RootElement.GetProperty("ExpectedLastWriteTimeUtc").ValueKind
                switch
                {
                    // A JSON null gives no last-write time; any other value must parse as a
                    // DateTimeOffset, and a missing property makes GetProperty throw.
                    JsonValueKind.Null => null,
                    _ => document.RootElement.GetProperty("ExpectedLastWriteTimeUtc")
                        .GetDateTimeOffset()
                },
                0,
                JsonSerializer.Serialize(plan with
                {
                    PreparedCopy = null,
                    ObservedAtUtc = null,
                    Result = null
                }),
                null,
                null,
                now,
                now,
                null,
                null));
        }

        return items;
    }
}
