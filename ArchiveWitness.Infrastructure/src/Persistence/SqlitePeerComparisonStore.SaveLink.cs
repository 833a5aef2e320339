/*
 * Saves a peer archive link and its subtree mappings in one SQLite transaction, holding a writer
 * lock taken before the connection opens. The link row is upserted, all mapping rows for the link
 * are deleted, and the normalized mappings are inserted. An audit event is then written and the
 * transaction committed. If the stored link already matches the input (ignoring timestamps and
 * whitespace around the name) and its mappings match in order, nothing is written and the stored
 * link is returned.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    public async Task<PeerArchiveLink> SaveLinkAsync(
        PeerArchiveLink link,
        IReadOnlyList<PeerSubtreeMapping> mappings,
        CancellationToken cancellationToken = default)
    {
        // Validation and normalization run before the writer lock is taken, so bad input fails
        // without waiting on other writers.
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(mappings);
        ValidateLink(link);

        var normalizedMappings = NormalizeMappings(link.Id, mappings);

        // Declaration order matters: disposal runs in reverse, so the transaction ends and the
        // connection closes before the writer lock is released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // These checks run inside the transaction; if either throws, disposing the uncommitted
        // transaction discards it.
        await EnsureArchivesExistAsync(
                connection,
                transaction,
                link.LeftArchiveId,
                link.RightArchiveId,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureLinkPairIsUniqueAsync(connection, transaction, link, cancellationToken)
            .ConfigureAwait(false);

        var existing = await GetLinkAsync(link.Id, cancellationToken).ConfigureAwait(false);
        // Stored timestamps are copied in so record equality compares only the other members. For
        // example, an input named " Docs " equals a stored "Docs" whose UpdatedAtUtc differs.
        if (existing is not null && link with
        {
            Name = link.Name.Trim(),
            CreatedAtUtc = existing.CreatedAtUtc,
            UpdatedAtUtc = existing.UpdatedAtUtc
        } == existing)
        {
            var existingMappings = await GetMappingsAsync(link.Id, cancellationToken)
                .ConfigureAwait(false);
            // SequenceEqual is order-sensitive, so the same mappings in a different normalized
            // order still cause a rewrite.
            if (normalizedMappings.SequenceEqual(existingMappings))
            {
                // Returning here leaves the transaction uncommitted, so an unchanged save writes
                // no rows and no audit event.
                return existing;
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // created_at_utc is left out of the conflict update, so later saves keep the first
            // stored creation time.
            command.CommandText = """
                INSERT INTO peer_archive_links(
                    id, left_archive_id, right_archive_id, name, created_at_utc, updated_at_utc)
                VALUES ($id, $leftArchiveId, $rightArchiveId, $name, $createdAtUtc, $updatedAtUtc)
                ON CONFLICT(id) DO UPDATE SET
                    left_archive_id = excluded.left_archive_id,
                    right_archive_id = excluded.right_archive_id,
                    name = excluded.name,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            // Guids are written in the hyphenated "D" form, matching the delete and mapping
            // inserts below.
            command.Parameters.AddWithValue("$id", link.Id.ToString("D"));
            command.Parameters.AddWithValue("$leftArchiveId", link.LeftArchiveId.ToString("D"));
            command.Parameters.AddWithValue("$rightArchiveId", link.RightArchiveId.ToString("D"));
            command.Parameters.AddWithValue("$name", link.Name.Trim());
            command.Parameters.AddWithValue("$createdAtUtc", Format(link.CreatedAtUtc));
            command.Parameters.AddWithValue("$updatedAtUtc", Format(link.UpdatedAtUtc));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Deleting every mapping before reinserting replaces the set wholesale, so mappings
            // missing from the input are removed.
            command.CommandText = "DELETE FROM peer_subtree_mappings WHERE link_id = $linkId;";
            command.Parameters.AddWithValue("$linkId", link.Id.ToString("D"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var mapping in normalizedMappings)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO peer_subtree_mappings(
                    id, link_id, ordinal, left_prefix, right_prefix)
                VALUES ($id, $linkId, $ordinal, $leftPrefix, $rightPrefix);
                """;
            command.Parameters.AddWithValue("$id", mapping.Id.ToString("D"));
            command.Parameters.AddWithValue("$linkId", link.Id.ToString("D"));
            command.Parameters.AddWithValue("$ordinal", mapping.Ordinal);
            command.Parameters.AddWithValue("$leftPrefix", mapping.LeftPrefix);
            command.Parameters.AddWithValue("$rightPrefix", mapping.RightPrefix);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The event is logged against the left archive with the trimmed name and normalized
        // mappings. It shares the transaction, so it commits or rolls back with the data.
        await InsertAuditEventAsync(
                connection,
                transaction,
                "peer.link_saved",
                link.LeftArchiveId,
                new
                {
                    linkId = link.Id,
                    left = link.LeftArchiveId,
                    right = link.RightArchiveId,
                    name = link.Name.Trim(),
                    syncMode = link.SyncMode,
                    syncMaster = link.SyncMaster,
                    syncArchiveStatus = link.SyncArchiveStatus,
                    removalMode = link.RemovalMode,
                    mappings = normalizedMappings.Select(mapping => new
                    {
                        mapping.Ordinal,
                        mapping.LeftPrefix,
                        mapping.RightPrefix
                    })
                },
                link.UpdatedAtUtc,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The returned link keeps the caller's timestamps; only the name is trimmed.
        return link with
        {
            Name = link.Name.Trim()
        };
    }
}
