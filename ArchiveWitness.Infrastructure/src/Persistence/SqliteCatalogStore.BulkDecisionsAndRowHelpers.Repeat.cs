/*
 * Applies a bulk catalog decision to many files in one write transaction, and turns SQLite rows
 * into domain records, with helpers for filter predicates, LIKE escaping and timestamp text. The
 * bulk method stages the requested ids, each with a fresh audit id, in a temp table. It then
 * counts the eligible rows, writes one audit event per eligible file and updates those same rows.
 * Before committing, it checks that the update touched exactly the counted number. Callers supply
 * SQL fragments plus a configure callback that binds their own parameters to each of the three
 * commands.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ArchiveWitness.Core;

using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Domain;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>SQLite metadata store.</summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// The eligibility, audit payload and update fragments are spliced into SQL text, so any
    /// parameters they use must be added by configure, which runs on the count, audit and update
    /// commands. The method itself binds $occurredAtUtc only on the audit and update commands, and
    /// $eventType only on the audit command.
    /// </summary>
    private async Task<BulkCatalogDecisionResult> ApplyBulkCatalogDecisionAsync(IReadOnlyList<Guid> fileIds, DateTimeOffset occurredAtUtc, IProgress<BulkCatalogDecisionProgress>? progress, CancellationToken cancellationToken, string eventType, string auditPayloadSql, string eligibilitySql, string updateSql, Action<SqliteCommand> configure)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // Empty ids are dropped and duplicates removed, so the temp table's primary key is never
        // violated; for example [A, A, Empty, B] becomes [A, B] with Length 2.
        var requested = fileIds.Where(id => id != Guid.Empty).Distinct().ToArray();
        if (requested.Length == 0)
        {
            progress?.Report(new BulkCatalogDecisionProgress(0, 0, "Nothing to apply"));
            return new BulkCatalogDecisionResult(0, 0);
        }
        progress?.Report(new BulkCatalogDecisionProgress(0, requested.Length, "Preparing decisions"));
        // The writer is disposed only when the method returns, so it spans the whole transaction,
        // including the commit.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Temp tables belong to the connection, so a table left over from earlier use of the same
        // connection is dropped before it is recreated.
        await ExecuteNonQueryAsync(connection, transaction, """
            DROP TABLE IF EXISTS temp.archive_witness_bulk_decisions;
            CREATE TEMP TABLE temp.archive_witness_bulk_decisions(file_id TEXT PRIMARY KEY, audit_id TEXT NOT NULL);
            """, cancellationToken).ConfigureAwait(false);
        // Each row binds two parameters, so one insert never exceeds 500; for 600 ids the offsets
        // are 0, 250 and 500, inserting 250, 250 and 100 rows.
        for (var offset = 0; offset < requested.Length; offset += 250)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = requested.Skip(offset).Take(250).ToArray();
            await using var insertIds = connection.CreateCommand();
            insertIds.Transaction = transaction;
            insertIds.CommandText = "INSERT INTO temp.archive_witness_bulk_decisions(file_id, audit_id) VALUES "
                + string.Join(",", batch.Select((_, index) => $"($file{index}, $audit{index})")) + ";";
            for (var index = 0; index < batch.Length; index++)
            {
                insertIds.Parameters.AddWithValue($"$file{index}", batch[index].ToString("D"));
                // Every staged file gets its own version 7 Guid, which later becomes the id of its
                // audit event.
                insertIds.Parameters.AddWithValue($"$audit{index}", Guid.CreateVersion7().ToString("D"));
            }
            await insertIds.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        long applicable;
        await using (var count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            // This uses the same join and eligibility fragment as the audit insert and the update,
            // so the count is the number of rows both are expected to touch.
            count.CommandText = $"SELECT COUNT(*) FROM files AS file INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id WHERE {eligibilitySql};";
            configure(count);
            var scalar = await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // The scalar arrives as an object, so Convert turns it into a long whatever numeric
            // type the provider returns.
            applicable = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        }
        progress?.Report(new BulkCatalogDecisionProgress(0, requested.Length, $"Saving {applicable:N0} current decisions"));
        await using (var audit = connection.CreateCommand())
        {
            audit.Transaction = transaction;
            // The audit rows are written before the update because the eligibility fragment is
            // evaluated against the pre-update values, and updated rows may no longer match it.
            audit.CommandText = $"""
                INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
                SELECT requested.audit_id, $occurredAtUtc, $eventType, file.archive_id, file.id, {auditPayloadSql}
                FROM files AS file
                INNER JOIN temp.archive_witness_bulk_decisions AS requested ON requested.file_id = file.id
                WHERE {eligibilitySql};
                """;
            audit.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            audit.Parameters.AddWithValue("$eventType", eventType);
            configure(audit);
            await audit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = $"""
                UPDATE files AS file
                SET {updateSql}
                WHERE EXISTS (SELECT 1 FROM temp.archive_witness_bulk_decisions AS requested WHERE requested.file_id = file.id)
                  AND {eligibilitySql};
                """;
            update.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
            configure(update);
            var changed = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // A mismatch means rows changed between the count and the update; throwing skips the
            // commit, so the transaction is disposed uncommitted and rolled back, leaving no audit
            // events or updates behind.
            if (changed != applicable)
            {
                throw new InvalidOperationException("The reviewed files changed while Archive Witness was saving your decisions. Review them again and retry.");
            }
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new BulkCatalogDecisionProgress(applicable, requested.Length, "Decisions saved"));
        // With 3 distinct requested ids of which 2 are eligible, the result is (3, 2).
        return new BulkCatalogDecisionResult(requested.Length, applicable);
    }

    /// <summary>
    /// Columns are read by fixed ordinals 0 to 27, so the SELECT feeding this reader must list them
    /// in exactly this order. Integer columns are cast straight to their enums without range
    /// checks. Each digest is built only when both its algorithm and value columns are non-null,
    /// and is then normalized.
    /// </summary>
    private static FileIntegrityRecord Rehydrate(SqliteDataReader reader)
    {
        var archive = Guid.Parse(reader.GetString(0));
        var id = Guid.Parse(reader.GetString(1));
        var path = reader.GetString(2);
        var size = reader.GetInt64(3);
        var observed = Parse(reader.GetString(4));
        ContentHash? presence = reader.IsDBNull(5) ? null : ContentHash.Parse(reader.GetString(5));
        ContentHash? content = reader.IsDBNull(6) ? null : ContentHash.Parse(reader.GetString(6));
        DateTimeOffset? hashedAt = reader.IsDBNull(7) ? null : Parse(reader.GetString(7));
        DateTimeOffset? peerAt = reader.IsDBNull(8) ? null : Parse(reader.GetString(8));
        var checksum = (ChecksumState)reader.GetInt32(9);
        var media = (MediaState)reader.GetInt32(10);
        var duplicate = (DuplicateState)reader.GetInt32(11);
        var peer = (PeerState)reader.GetInt32(12);
        var peerHash = reader.IsDBNull(13) ? null : reader.GetString(13);
        var presenceState = (PresenceState)reader.GetInt32(14);
        var verificationRequirement = (VerificationRequirement)reader.GetInt32(15);
        var verificationNote = reader.IsDBNull(16) ? null : reader.GetString(16);
        var reviewState = (RelocationReviewState)reader.GetInt32(17);
        DateTimeOffset? reviewedAt = reader.IsDBNull(18) ? null : Parse(reader.GetString(18));
        var reviewNote = reader.IsDBNull(19) ? null : reader.GetString(19);
        var roleValue = reader.GetInt32(20);
        var location = reader.IsDBNull(21) ? (Guid?)null : Guid.Parse(reader.GetString(21));
        var participation = reader.IsDBNull(22) || reader.IsDBNull(23) ? null : new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(22), reader.GetString(23)).Normalize();
        var observationDigest = reader.IsDBNull(24) || reader.IsDBNull(25) ? null : new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(24), reader.GetString(25)).Normalize();
        return FileIntegrityRecord.Restore(new FileIntegritySnapshot(
            archive, id, path, size, observed, presence, content, hashedAt, peerAt,
            checksum, media, duplicate, peer, peerHash, presenceState, verificationRequirement, verificationNote, reviewState, reviewedAt, reviewNote,
            (LocationRole)roleValue, location, participation, observationDigest, true, (FileScopeTreatment)reader.GetInt32(26),
            (ArchiveFileRole)reader.GetInt32(27)));
    }

    private static void AddPredicate(ICollection<string> predicates, SqliteCommand command, string column, string parameter, object? value)
    {
        // A null value adds neither a predicate nor a parameter, so null means "do not filter"
        // rather than "IS NULL".
        if (value is null) { return; }
        predicates.Add($"{column} = {parameter}");
        command.Parameters.AddWithValue(parameter, value);
    }

    /// <summary>
    /// The backslash is doubled first; otherwise the backslashes added before % and _ would be
    /// doubled too. For example 50%_a\b becomes 50\%\_a\\b, which suits a LIKE that declares
    /// backslash as its escape character.
    /// </summary>
    private static string EscapeLike(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Values are converted to UTC and written in the round-trip pattern, so every stored timestamp
    /// carries the same offset and keeps its full precision for Parse to read back.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    /// <summary>
    /// Holds one media validation result's columns as typed values, including the policy, read
    /// arrangement and the source digest and file observation it was bound to.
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
        MediaSourceFileObservation SourceFile);
}
