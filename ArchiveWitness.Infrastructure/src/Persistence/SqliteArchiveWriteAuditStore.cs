/*
 * Appends archive write audit entries as rows in the SQLite audit_events table. Each RecordAsync
 * call holds the database runtime's writer lock while it opens a connection and inserts one row,
 * storing the entry's operation id and payload together as one JSON object.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed class SqliteArchiveWriteAuditStore : IArchiveWriteAuditStore
{
    /// <summary>
    /// Initializes the bundled SQLite native provider once, before any connection is opened.
    /// </summary>
    static SqliteArchiveWriteAuditStore() => SQLitePCL.Batteries_V2.Init();

    private readonly SqliteDatabaseRuntime _database;
    public SqliteArchiveWriteAuditStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _database = new(databasePath);
    }

    public async Task RecordAsync(ArchiveWriteAuditEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using var _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);
""";
        // Version 7 GUIDs are time-ordered, so row ids sort roughly in insertion order.
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        // Converted to UTC, every round-trip string carries the same zero offset, so comparing the
        // strings orders events chronologically.
        command.Parameters.AddWithValue("$occurredAtUtc", entry.OccurredAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$eventType", entry.EventType);
        command.Parameters.AddWithValue("$archiveId", entry.ArchiveId.ToString("D"));
        // A missing file id is stored as SQL NULL; the object cast lets the string and
        // DBNull.Value share one expression.
        command.Parameters.AddWithValue("$fileId", entry.FileId?.ToString("D") ?? (object)DBNull.Value);
        // Payload is declared as object, so the serializer writes the payload's runtime properties,
        // not just the declared type's.
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(new { entry.OperationId, entry.Payload }));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
