/*
 * Stores and reads the archive rows of the SQLite catalog: listing every archive, inserting or
 * updating one, and deleting one together with an audit record. Reads just open a connection.
 * Writes first take the writer handle from the shared database runtime and keep it until they
 * finish. A delete writes its audit event and removes the row in one transaction, and it commits
 * only when exactly one row was removed.
 */
using System.Collections.Concurrent;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>SQLite catalog implementation with WAL mode and a single supported data format.</summary>
public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Sets up the SQLitePCL native provider once per process, before any connection is opened.
    /// </summary>
    static SqliteCatalogStore() => SQLitePCL.Batteries_V2.Init();

    public SqliteCatalogStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // The path is made absolute so that a relative path resolves against the current
        // directory. Its folder is then created so SQLite can create the database file there.
        var filePath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        _database = new SqliteDatabaseRuntime(filePath);
    }

    public async Task<IReadOnlyList<ArchiveCatalog>> GetArchivesAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Names are sorted case-insensitively. SQLite's NOCASE folds only ASCII letters.
        command.CommandText = """
            SELECT id, name, root_path, volume_identity, is_online, created_at_utc, last_seen_at_utc, root_state, suggested_root_path, read_gently
            FROM archives ORDER BY name COLLATE NOCASE;
            """;
        var archives = new List<ArchiveCatalog>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The reader ordinals follow the SELECT column order. Columns 3, 6 and 8 can be NULL
            // and become null. root_state is stored as an integer and cast back to the enum.
            archives.Add(new ArchiveCatalog(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetBoolean(4),
                Parse(reader.GetString(5)),
                reader.IsDBNull(6) ? null : Parse(reader.GetString(6)),
                (ArchiveRootState)reader.GetInt32(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetBoolean(9)));
        }
        return archives;
    }

    public async Task UpsertArchiveAsync(ArchiveCatalog archive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);

        await using var _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // On conflict, every column except created_at_utc is overwritten, so an existing archive
        // keeps its first creation time.
        command.CommandText = """
            INSERT INTO archives(id, name, root_path, volume_identity, is_online, created_at_utc, last_seen_at_utc, root_state, suggested_root_path, read_gently)
            VALUES ($id, $name, $rootPath, $volumeIdentity, $isOnline, $createdAtUtc, $lastSeenAtUtc, $rootState, $suggestedRootPath, $readGently)
            ON CONFLICT(id) DO UPDATE SET
                name = excluded.name, root_path = excluded.root_path,
                volume_identity = excluded.volume_identity, is_online = excluded.is_online,
                last_seen_at_utc = excluded.last_seen_at_utc, root_state = excluded.root_state,
                suggested_root_path = excluded.suggested_root_path,
                read_gently = excluded.read_gently;
            """;
        // The hyphenated "D" format matches what Guid.Parse reads back and what the delete query
        // binds.
        command.Parameters.AddWithValue("$id", archive.Id.ToString("D"));
        command.Parameters.AddWithValue("$name", archive.Name);
        command.Parameters.AddWithValue("$rootPath", archive.RootPath);
        // A null optional value is bound as DBNull.Value so the column receives SQL NULL.
        command.Parameters.AddWithValue("$volumeIdentity", archive.VolumeIdentity ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$isOnline", archive.IsOnline);
        command.Parameters.AddWithValue("$createdAtUtc", Format(archive.CreatedAtUtc));
        // Timestamps are stored as text through Format and read back through Parse.
        command.Parameters.AddWithValue("$lastSeenAtUtc", archive.LastSeenAtUtc.HasValue ? Format(archive.LastSeenAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$rootState", (int)archive.RootState);
        command.Parameters.AddWithValue("$suggestedRootPath", archive.SuggestedRootPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$readGently", archive.ReadGently);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteArchiveAsync(
        Guid archiveId,
        DateTimeOffset deletedAtUtc,
        CancellationToken cancellationToken)
    {
        // An empty identifier is rejected before the writer handle or a connection is taken.
        if (archiveId == Guid.Empty)
        {
            throw new ArgumentException("An archive identifier is required.", nameof(archiveId));
        }

        await using var _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The audit event and the delete share this transaction. If the delete fails, the
        // transaction is disposed without a commit and the audit row is discarded too.
        await using var transaction = connection.BeginTransaction();
        await InsertAuditEventAsync(
            connection,
            transaction,
            "archive.deleted",
            archiveId: archiveId,
            fileId: null,
            new { ArchiveId = archiveId },
            deletedAtUtc,
            cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM archives WHERE id = $archiveId;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        // Zero affected rows means the archive was already gone. Throwing here skips the commit,
        // so no audit event is recorded for a delete that did not happen.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException("The archive no longer exists in the catalog.");
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
