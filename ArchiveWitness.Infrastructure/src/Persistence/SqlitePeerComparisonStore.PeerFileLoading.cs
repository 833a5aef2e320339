/*
 * Reads one archived file's catalog row and its digests from SQLite to produce a peer comparison
 * snapshot. The caller supplies an open connection and transaction, and every query runs inside
 * that transaction. The file row is read first and seeds a builder. Current digest observations
 * and active digest references are then added to that builder, and the result is built at the end.
 */
using System.Data;
using System.Runtime.CompilerServices;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    /// <summary>
    /// Returns null when no files row has this id; otherwise every snapshot carries the row's
    /// fields plus the digest maps, which may be empty.
    /// </summary>
    public static async Task<PeerCatalogFileSnapshot?> LoadPeerFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        CancellationToken cancellationToken)
    {
        PeerFileBuilder? builder = null;
        await using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
            // unless the command is enrolled in it.
            command.Transaction = transaction;
            command.CommandText = """
                SELECT id, archive_id, relative_path, location_role, scope_treatment,
                       presence_state, checksum_state, verification_requirement, last_verified_at_utc, file_role, media_state, size, last_write_time_utc
                FROM files WHERE id = $fileId;
                """;
            // Ids are stored as text, so the parameter must use the same hyphenated "D" form or
            // the equality match finds nothing.
            command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ordinals follow the SELECT column order, and enum columns are stored as
                // integers. last_verified_at_utc may be NULL, while last_write_time_utc is read as
                // always present.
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
        // A missing file row ends the load before any digest query runs.
        if (builder is null)
        {
            return null;
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT algorithm, digest FROM file_digest_observations
                WHERE file_id = $fileId AND is_current = 1
                ORDER BY algorithm, observed_at_utc DESC;
                """;
            command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows arrive newest-first within each algorithm, so TryAdd keeps the latest
                // current observation. For example, if two current rows exist for one algorithm,
                // the older one is ignored.
                builder.CurrentDigests.TryAdd((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1));
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT algorithm, digest FROM file_digest_references
                WHERE file_id = $fileId AND superseded_at_utc IS NULL
                ORDER BY algorithm;
                """;
            command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only references not yet superseded are read, and TryAdd keeps the first row
                // returned for each algorithm.
                builder.ActiveReferences.TryAdd((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1));
            }
        }

        return builder.Build();
    }
}
