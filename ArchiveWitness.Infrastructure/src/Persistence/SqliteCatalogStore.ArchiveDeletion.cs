/*
 * Counts and deletes per-archive catalog data in SQLite. The count query reads file rows flagged
 * for relocation review. Deletion takes the database writer lock, writes an audit event and
 * removes the archive row, all inside one transaction. A helper runs a caller-supplied delete
 * statement in a caller's transaction. The queries here bind archive ids as hyphenated "D"-format
 * strings.
 */
using System.Text.Json;

using ArchiveWitness.Core;
using ArchiveWitness.Core.Identity;
using ArchiveWitness.Core.Manifests;
using ArchiveWitness.Core.Models;
using ArchiveWitness.Core.Persistence;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.IntegrityProof;

using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    public async Task<int> GetReplacedInactiveFileCountAsync(Guid archiveId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        // Only rows whose relocation_review_state equals 1, the value bound as $pending, are
        // counted.
        command.CommandText = "SELECT COUNT(*) FROM files WHERE archive_id = $archiveId AND relocation_review_state = $pending;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$pending", 1);
        // SQLite returns COUNT(*) as a 64-bit integer, so it is narrowed to int here.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    public async Task DeleteArchiveAsync(Guid archiveId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken = default)
    {
        // Guid.Empty is rejected before any lock or connection is taken.
        if (archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.RequiredIdentifierMissing), nameof(archiveId));

        // The writer lock is held until the method returns, so the audit insert and the delete
        // cannot interleave with other writers that take the same lock.
        await using var locked = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        // The audit row shares the delete's transaction, so if the delete throws, disposing the
        // uncommitted transaction discards the audit row too.
        await InsertAuditEventAsync(connection, transaction, "archive.deleted", archiveId, null, new { archiveId }, deletedAtUtc, cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM archives WHERE id = $archiveId;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        // Exactly one row must be removed; zero means no archive had that id, and the exception
        // leaves nothing committed.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.NoChangedRowsAfterAppend));

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The given SQL must use the $archiveId parameter, which is the only value bound.
    /// </summary>
    private static async Task DeleteByArchiveAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, string archiveId, CancellationToken cancellationToken)
    {
        await using SqliteCommand deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = sql;
        deleteCommand.Parameters.AddWithValue("$archiveId", archiveId);
        // The affected-row count is discarded, so deleting nothing is not an error here, unlike in
        // DeleteArchiveAsync.
        _ = await deleteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
