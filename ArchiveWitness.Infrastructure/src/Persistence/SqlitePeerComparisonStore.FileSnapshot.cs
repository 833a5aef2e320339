/*
 * Builds one file's comparison snapshot from SQLite. The file row, its current digest observations
 * and its active digest references are read under one deferred transaction and gathered into a
 * PeerFileBuilder. After the commit, the latest media validation is fetched through a
 * SqliteCatalogStore opened on the same database path, and the builder produces the result.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// SQLite implementation of all comparison stores.
/// </summary>
public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    /// <summary>
    /// Returns null when no files row has this id; the digest and media lookups run only after a
    /// row is found.
    /// </summary>
    public async Task<PeerCatalogFileSnapshot?> GetFileSnapshotAsync(Guid fileId, CancellationToken cancellationToken)
    {
        EnsureIdentifier(fileId, nameof(fileId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        PeerFileBuilder? builder = null;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT id, archive_id, relative_path, location_role, scope_treatment,
                       presence_state, checksum_state, verification_requirement, last_verified_at_utc, file_role, media_state, size, last_write_time_utc
                FROM files
                WHERE id = $fileId;
                """;
            // The id is bound as hyphenated "D" text, so only rows whose id column holds that
            // exact form will match.
            command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns are read by position, so the argument order must follow the SELECT list.
                // Enum columns are stored as integers and cast directly, and only
                // last_verified_at_utc may be NULL.
                builder = new PeerFileBuilder(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    (LocationRole)reader.GetInt32(3),
                    (FileScopeTreatment)reader.GetInt32(4),
                    (PresenceState)reader.GetInt32(5),
                    (ChecksumState)reader.GetInt32(6),
                    (VerificationRequirement)reader.GetInt32(7),
                    reader.IsDBNull(8) ? null : Parse(reader.GetString(8)),
                    (ArchiveFileRole)reader.GetInt32(9),
                    (MediaState)reader.GetInt32(10),
                    reader.GetInt64(11),
                    Parse(reader.GetString(12)));
            }
        }

        if (builder is null)
        {
            // Committing ends the read transaction before returning when nothing was found.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        await using (var digestCommand = connection.CreateCommand())
        {
            digestCommand.Transaction = transaction;
            // Sorting by algorithm and then newest observation first matters because of the TryAdd
            // below. For example, two current SHA rows observed at 10:00 and 09:00 leave the 10:00
            // digest in CurrentDigests.
            digestCommand.CommandText = """
                SELECT algorithm, digest
                FROM file_digest_observations
                WHERE file_id = $fileId AND is_current = 1
                ORDER BY algorithm, observed_at_utc DESC;
                """;
            digestCommand.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await digestCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                builder.CurrentDigests.TryAdd((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1));
            }
        }

        await using (var referenceCommand = connection.CreateCommand())
        {
            referenceCommand.Transaction = transaction;
            referenceCommand.CommandText = """
                SELECT algorithm, digest
                FROM file_digest_references
                WHERE file_id = $fileId AND superseded_at_utc IS NULL
                ORDER BY algorithm;
                """;
            referenceCommand.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await referenceCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // TryAdd keeps the first unsuperseded reference returned for each algorithm and
                // ignores any later ones.
                builder.ActiveReferences.TryAdd((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1));
            }
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The media lookup runs after the commit, so it is not part of the transaction above.
        var persistence = new SqliteCatalogStore(this._database.DatabasePath);
        var validations = await persistence.GetLatestMediaValidationsAsync([fileId], cancellationToken).ConfigureAwait(false);
        // SingleOrDefault leaves Media null when no validation exists and throws if more than one
        // is returned.
        builder.Media = validations.SingleOrDefault();
        return builder.Build();
    }
}
