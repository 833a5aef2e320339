/*
 * Writes a catalog file's core row and its projected digest evidence to SQLite as one unit of
 * work, and for approvals also records an audit event in the same transaction. Each write path
 * first acquires the database's writer, then opens a connection and begins a transaction, so the
 * file row, the digest evidence and any audit row either all commit or none do. Because the await
 * using declarations dispose in reverse order, the transaction ends and the connection closes
 * before the writer is released.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using BlueprintHash = ArchiveWitness.Core.Domain.Blueprint.BlueprintHash;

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
    /// Ordinary catalog upsert path; the digest evidence is passed the literal "catalog" where the
    /// approval path passes the change's reason.
    /// </summary>
    private async Task UpsertFileCoreAndDigestEvidenceAsync(CatalogFile file, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            // The file row is written before its digest evidence, inside the same transaction, so
            // both reflect one file state.
            await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            await PersistProjectedDigestEvidenceAsync(connection, transaction, file, "catalog", cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposing an uncommitted SqliteTransaction rolls it back, so a failed upsert leaves
            // no partial rows; the original exception is then rethrown unchanged.
            await transaction.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// There is no explicit catch here: if any step throws, disposing the uncommitted transaction
    /// rolls back the file row, the evidence and the audit event together.
    /// </summary>
    private async Task PersistApprovedFileAsync(CatalogFile file, FileApprovalChange change, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await PersistProjectedDigestEvidenceAsync(connection, transaction, file, change.Reason, cancellationToken).ConfigureAwait(false);
        // The payload carries both previous and approved values so the audit row records the
        // transition; a missing SHA-256 serializes as JSON null.
        await InsertAuditEventAsync(
            connection,
            transaction,
            "file.approved",
            file.ArchiveId,
            file.Id,
            new
            {
                change.PreviousDigest,
                change.ApprovedDigest,
                PreviousSha256 = change.PreviousSha256?.Value,
                ApprovedSha256 = change.ApprovedSha256?.Value,
                change.Reason
            },
            change.ApprovedAtUtc,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task InsertAuditEventAsync(SqliteConnection connection, SqliteTransaction transaction, string eventType, Guid? archiveId, Guid? fileId, object payload, DateTimeOffset createdAtUtc, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO audit_events(id, event_type, archive_id, file_id, payload_json, created_at_utc)
            VALUES ($id, $event_type, $archive_id, $file_id, $payload_json, $created_at_utc);
            """;
        // Version 7 GUIDs are time-ordered, so audit ids sort roughly by creation time.
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString());
        command.Parameters.AddWithValue("$event_type", eventType);
        // A missing id is stored as SQL NULL, not as an empty string.
        command.Parameters.AddWithValue("$archive_id", archiveId?.ToString("D") as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$file_id", fileId?.ToString("D") as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(payload));
        // The round-trip "O" format keeps the offset and full fractional precision, so the stored
        // text parses back to the same instant.
        command.Parameters.AddWithValue("$created_at_utc", createdAtUtc.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
