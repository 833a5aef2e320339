/*
 * Records a probable file move as one atomic write. The code takes the store's writer scope, opens
 * a connection that has a SQL "reverse" function registered, and starts a transaction. It then
 * upserts the file row and adds a matching audit event in that transaction before committing, so
 * both writes land together or neither does.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.IO;
using ArchiveWitness.Core.Services;
using System.Threading.Tasks;

namespace ArchiveWitness.Infrastructure.Persistence;


/// <summary>SQLite catalog backed by a single-writer serializer.</summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Inserts one audit_events row inside the caller's transaction. The row id is a time-ordered
    /// version 7 GUID, and the payload object is stored as JSON text.
    /// </summary>
    private static async Task InsertAuditEventAsync(SqliteConnection connection, SqliteTransaction transaction, string eventType, Guid? archiveId, Guid? fileId, object payload, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires commands on a connection with a pending transaction to be
        // bound to that transaction.
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);";
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        // A missing id is stored as SQL NULL rather than as an empty string.
        command.Parameters.AddWithValue("$archiveId", archiveId is { } id ? id.ToString("D") : DBNull.Value);
        command.Parameters.AddWithValue("$fileId", fileId is { } filePayloadId ? filePayloadId.ToString("D") : DBNull.Value);
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask RecordProbableMoveAsync(FileRecord file, string previousRelativePath, DateTimeOffset detectedAtUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentException.ThrowIfNullOrWhiteSpace(previousRelativePath);

        // The writer scope is acquired before the connection and released last. If commit is never
        // reached, disposing the transaction rolls back both the upsert and the audit row.
        await using IAsyncDisposable writerScope = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // Default serializer options keep the property names as written. For example, it produces
        // {"previousRelativePath":"a/x.jpg","RelativePath":"b/x.jpg","NewSha256":null}.
        await InsertAuditEventAsync(connection, transaction, "file.probable_move", file.ArchiveId, file.Id, new { previousRelativePath, file.RelativePath, NewSha256 = file.CurrentSha256?.Value }, detectedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }


    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        // Reverses UTF-16 code units, so "abc" becomes "cba". Null or empty input gives an empty
        // string.
        static string Reverse(string value) => string.IsNullOrEmpty(value) ? string.Empty : new string(value.Reverse().ToArray());
        SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken, conn => conn.CreateFunction<string, string>("reverse", Reverse, false)).ConfigureAwait(false);
        return connection;
    }
}
