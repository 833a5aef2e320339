/*
 * Records, in a SQLite catalog, a decision to authorize files that share one content digest as
 * accepted duplicates. The static constructor sets up the SQLite native provider, and each
 * instance wraps one database path in a runtime that hands out a writer handle and connections.
 * AuthorizeMembersAsync holds the writer and one transaction while it checks each requested file.
 * For each file that matches, it upserts an authorization row and marks the file authorized. It
 * then writes a single audit event and commits, so an exception before the commit keeps none of
 * these writes.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Globalization;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed class SqliteDuplicateDecisionService : IDuplicateDecisionService
{
    private readonly SqliteDatabaseRuntime _database;

    static SqliteDuplicateDecisionService()
    {
        // Runs once for the type, before any instance is created, so the bundled SQLite native
        // library is registered before any connection opens.
        Batteries_V2.Init();
    }

    public SqliteDuplicateDecisionService(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _database = new SqliteDatabaseRuntime(databasePath);
    }

    public async Task AuthorizeMembersAsync(
        Guid archiveId,
        FileDigestValue digest,
        IReadOnlyCollection<Guid> fileIds,
        DateTimeOffset authorizedAtUtc,
        string? note,
        CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_SqliteDuplicateDecisionService_AuthorizeMembersAsync_AnArchiveIdentifierIs_Text, false), nameof(archiveId));
        }

        ArgumentNullException.ThrowIfNull(fileIds);
        ArgumentNullException.ThrowIfNull(digest);
        // The normalized digest is the one compared against files and written to both tables.
        digest = digest.Normalize();

        // Empty GUIDs and repeats are dropped, so {A, A, Empty} becomes {A}. An input holding only
        // empty GUIDs throws below.
        var authorizedIds = fileIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        if (authorizedIds.Length == 0)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_SqliteDuplicateDecisionService_AuthorizeMembersAsync_AtLeastOneDuplicate_Text, false), nameof(fileIds));
        }

        // With await using, disposal runs in reverse order: the transaction first, then the
        // connection, then the writer, so the writer is held until all work has ended.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var live = await _database.OpenConnectionAsync(cancellationToken, null, true).ConfigureAwait(false);
        await using var transaction = live.BeginTransaction();
        var acceptedFileIds = new List<Guid>();
        // A file that fails verification is skipped silently. Only when every file fails does the
        // method throw.
        foreach (var fileId in authorizedIds)
        {
            await using var verify = live.CreateCommand();
            verify.Transaction = transaction;
            // Returns a row only if the file belongs to this archive, is currently present, and
            // its current digest matches both the algorithm and the value.
            verify.CommandText = """
                SELECT id FROM files
                WHERE id = $fileId
                  AND archive_id = $archiveId
                  AND presence_state = $present
                  AND current_digest_algorithm = $algorithm
                  AND current_digest = $digest
                LIMIT 1;
                """;
            verify.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            verify.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            verify.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            verify.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            verify.Parameters.AddWithValue("$digest", digest.Value);
            if (await verify.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                continue;
            }

            acceptedFileIds.Add(fileId);
            await using var insert = live.CreateCommand();
            insert.Transaction = transaction;
            // Keyed on (digest_algorithm, digest, file_id), so authorizing the same file again for
            // the same digest only refreshes the time and note and keeps the first row's id.
            insert.CommandText = """
                INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
                VALUES ($id, $digest, $fileId, $authorizedAtUtc, $note, $algorithm)
                ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET
                    authorized_at_utc = excluded.authorized_at_utc,
                    note = excluded.note;
                """;
            insert.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            insert.Parameters.AddWithValue("$digest", digest.Value);
            insert.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            insert.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            // Stored as a round-trip ISO 8601 string in UTC, for example
            // 2000-01-01T00:00:00.0000000+00:00, so string order matches time order.
            insert.Parameters.AddWithValue("$authorizedAtUtc", authorizedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            // A null note is written as SQL NULL.
            insert.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            await using var promote = live.CreateCommand();
            promote.Transaction = transaction;
            promote.CommandText = "UPDATE files SET duplicate_state = $authorized WHERE id = $fileId;";
            promote.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
            promote.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await promote.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The transaction is disposed without a commit here, so no authorization or state change
        // from the loop is kept.
        if (acceptedFileIds.Count == 0)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_SqliteDuplicateDecisionService_AuthorizeMembersAsync_TheSelectedFilesNo_Text, false));
        }

        await using var auditCommand = live.CreateCommand();
        auditCommand.Transaction = transaction;
        auditCommand.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, NULL, $payloadJson);";
        auditCommand.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        auditCommand.Parameters.AddWithValue("$occurredAtUtc", authorizedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        auditCommand.Parameters.AddWithValue("$eventType", "duplicate.members_authorized");
        auditCommand.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        // The payload lists only the accepted file ids, not every id that was requested.
        auditCommand.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(new
        {
            algorithm = digest.Algorithm.ToString(),
            digest = digest.Value,
            fileIds = acceptedFileIds,
            note
        }));
        await auditCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Committing last makes the authorizations, the duplicate_state updates and the audit row
        // take effect together.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
