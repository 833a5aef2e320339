using ArchiveWitness.Core.Catalog;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Persists the local catalog in one SQLite-backed SQL schema. Every write is serialized through
/// the catalog writer lock and surfaces a typed operation key instead of raw SQLite detail.
/// </summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Marks every present SHA-256 copy of one digest as an approved duplicate in a single
    /// transaction, writing one approval row per file and one audit entry. Throws when fewer than
    /// two eligible files share the digest, leaving the catalog unchanged because the transaction
    /// is never committed.
    /// </summary>
    public async Task AuthorizeSha256DuplicateAsync(
        Sha256Digest sha256,
        DateTimeOffset authorizedAtUtc,
        string? note,
        CancellationToken cancellationToken)
    {
        // The writer lock is taken before the connection opens so the select, inserts and update
        // see no interleaved catalog write.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var fileIds = new List<Guid>();
        await using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            // Only present files with a baseline, match or mismatch checksum state qualify;
            // ordering by id keeps the approval rows in a stable order.
            selectCommand.CommandText = """
                                        SELECT id FROM files
                                        WHERE current_digest_algorithm = $sha256Algorithm
                                          AND current_digest = $sha256
                                          AND presence_state = $present
                                          AND checksum_state IN ($baselineCreated, $match, $mismatch)
                                        ORDER BY id;
                                        """;
            selectCommand.Parameters.AddWithValue("$sha256", sha256.Value);
            selectCommand.Parameters.AddWithValue("$sha256Algorithm", (int)HashAlgorithm.Sha256);
            selectCommand.Parameters.AddWithValue("$present", (int)FileCatalogPresenceState.Present);
            selectCommand.Parameters.AddWithValue("$baselineCreated", (int)ChecksumBaselineState.BaselineCreated);
            selectCommand.Parameters.AddWithValue("$match", (int)ChecksumVerificationState.Match);
            selectCommand.Parameters.AddWithValue("$mismatch", (int)ChecksumVerificationState.Mismatch);
            await using (var reader = await selectCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    fileIds.Add(Guid.Parse(reader.GetString(0)));
                }
            }
        }

        // One matching file is not a duplicate, so zero or one file is rejected before anything is
        // written.
        if (fileIds.Count < 2)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.DuplicateAuthorizationRequiresSharedDigest, false));
        }

        foreach (var fileId in fileIds)
        {
            // The conflict clause makes a repeat approval refresh the time and note of the
            // existing row instead of failing, so the per-file row id from the first approval is
            // kept.
            await using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = """
                                        INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
                                        VALUES ($id, $sha256, $fileId, $authorizedAtUtc, $note, $sha256Algorithm)
                                        ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET authorized_at_utc = excluded.authorized_at_utc, note = excluded.note;
                                        """;
            insertCommand.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            insertCommand.Parameters.AddWithValue("$sha256", sha256.Value);
            insertCommand.Parameters.AddWithValue("$sha256Algorithm", (int)HashAlgorithm.Sha256);
            insertCommand.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            insertCommand.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            // A null note is stored as SQL NULL, and on a repeat approval it overwrites an earlier
            // note.
            insertCommand.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
            await insertCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        // This update omits the checksum-state filter, so it also marks present files with this
        // digest that the select excluded and that got no approval row.
        updateCommand.CommandText = "UPDATE files SET duplicate_state = $authorized WHERE current_digest_algorithm = $sha256Algorithm AND current_digest = $sha256 AND presence_state = $present;";
        updateCommand.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
        updateCommand.Parameters.AddWithValue("$present", (int)FileCatalogPresenceState.Present);
        updateCommand.Parameters.AddWithValue("$sha256", sha256.Value);
        updateCommand.Parameters.AddWithValue("$sha256Algorithm", (int)HashAlgorithm.Sha256);
        await updateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The audit entry records the digest, the count of approved files and the note, not the
        // individual file ids.
        await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", null, null, new { sha256.Value, Files = fileIds.Count, Note = note }, authorizedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the filter clause from the same query onto this command, so its parameters bind to
    /// the count it runs inside the caller's transaction.
    /// </summary>
    public static async Task<long> CountFilesMatchingAsync(SqliteTransaction transaction, SqliteConnection connection, FileSearchQuery query, CancellationToken cancellationToken)
    {
        await using var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        countCommand.CommandText = "SELECT COUNT(*) FROM files " + ConfigureFileSearchPredicates(countCommand, query) + ";";
        var countResult = await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back as a SQLite integer, converted without culture dependence.
        return Convert.ToInt64(countResult, CultureInfo.InvariantCulture);
    }
}
