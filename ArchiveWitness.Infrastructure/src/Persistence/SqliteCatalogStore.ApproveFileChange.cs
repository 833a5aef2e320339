/*
 * Records a file approval in SQLite: the file row is upserted, a version row is added only when
 * the change carries an approved SHA-256, and an audit event is appended. All writes share one
 * connection and transaction, committed after the last write.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Saves the file record, optionally records an approved version, and writes an audit entry,
    /// all in one transaction under the writer lock so either every write lands or none does.
    /// </summary>
    public async Task ApproveFileChangeAsync(
        FileRecord file,
        FileApprovalChange change,
        CancellationToken cancellationToken)
    {
        // Declared first so it is disposed last, keeping the writer lock held until the
        // transaction and connection are released.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // If any later step throws, disposing this uncommitted transaction rolls back the upsert
        // and any version row.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // When ApprovedSha256 is null, no version row is written, but the audit event is still
        // recorded.
        if (change.ApprovedSha256 is { } approvedSha256)
        {
            await using SqliteCommand command = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires each command to reference the connection's pending
            // transaction.
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO file_versions(id, file_id, sha256, approved_at_utc, reason) VALUES ($id, $fileId, $sha256, $approvedAtUtc, $reason);";
            // A version 7 GUID is time-ordered, and the "D" format gives the hyphenated form also
            // used for file_id.
            command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            command.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            command.Parameters.AddWithValue("$sha256", approvedSha256.Value);
            command.Parameters.AddWithValue("$approvedAtUtc", Format(change.ApprovedAtUtc));
            command.Parameters.AddWithValue("$reason", change.Reason);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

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
                change.Reason,
            },
            change.ApprovedAtUtc,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
