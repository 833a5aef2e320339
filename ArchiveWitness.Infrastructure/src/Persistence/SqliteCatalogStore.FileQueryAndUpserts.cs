/*
 * Writes and reads catalog rows for files and archives in SQLite. Each public method opens its own
 * connection from OpenConnectionAsync and disposes it when done. A file upsert pairs the row write
 * with an audit event inside one transaction. The file query builds a WHERE clause from the
 * optional filters on a CatalogQuery and then hands the finished command to ReadFilesAsync. The
 * archive upsert is a single statement that inserts the row or updates it.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using ArchiveWitness.Core.DailyWorkspace;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ControlIo = ArchiveWitness.Core.ControlIo;
using CoreScopeSummary = ArchiveWitness.Core.Domain.ScopeSummary;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    public async Task UpsertFileAsync(FileIntegrityRecord file, string eventType, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The row write and its audit event share one transaction, so they commit together. If
        // either throws, CommitAsync is never reached and the transaction is disposed without
        // being committed.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // The audit payload records the previous path, the current path and the relocation review
        // state as its enum name rather than its number.
        await InsertAuditEventAsync(connection, transaction, eventType, file.ArchiveId, file.Id, new { file.PreviousRelativePath, file.RelativePath, Reason = file.RelocationReviewState.ToString() }, occurredAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FileIntegrityRecord>> QueryFilesAsync(CatalogQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The filters below are joined with AND and appended to the SELECT text that
        // CreateFileSelectCommand starts.
        await using var command = CreateFileSelectCommand(connection);
        var predicates = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // One search term is matched as a substring across seven path, digest and error
            // columns. The backslash is declared as the LIKE escape character so that EscapeLike
            // can mark characters in the term that must match literally.
            predicates.Add("(relative_path LIKE $text ESCAPE '\\' OR previous_relative_path LIKE $text ESCAPE '\\' OR current_digest LIKE $text ESCAPE '\\' OR approved_digest LIKE $text ESCAPE '\\' OR current_sha256 LIKE $text ESCAPE '\\' OR approved_sha256 LIKE $text ESCAPE '\\' OR last_error LIKE $text ESCAPE '\\')");
            command.Parameters.AddWithValue("$text", $"%{EscapeLike(query.Text.Trim())}%");
        }
        AddPredicate(predicates, command, "archive_id", "$archiveId", query.ArchiveId?.ToString("D"));
        // Enum filters are compared as integers because the state columns store the enum's numeric
        // value.
        AddPredicate(predicates, command, "checksum_state", "$checksumState", query.ChecksumState is null ? null : (int)query.ChecksumState);
        AddPredicate(predicates, command, "media_state", "$mediaState", query.MediaState is null ? null : (int)query.MediaState);
        AddPredicate(predicates, command, "duplicate_state", "$duplicateState", query.DuplicateState is null ? null : (int)query.DuplicateState);
        AddPredicate(predicates, command, "presence_state", "$presenceState", query.PresenceState is null ? null : (int)query.PresenceState);
        AddPredicate(predicates, command, "relocation_review_state", "$relocationReviewState", query.RelocationReviewState is null ? null : (int)query.RelocationReviewState);
        AddPredicate(predicates, command, "location_role", "$locationRole", query.LocationRole is null ? null : (int)query.LocationRole);
        AddPredicate(predicates, command, "scope_treatment", "$scopeTreatment", query.ScopeTreatment is null ? null : (int)query.ScopeTreatment);
        // Excluded files are hidden by default. They appear only when the caller opts in, or when
        // the caller filters on scope treatment explicitly, which may itself ask for Excluded.
        if (!query.IncludeExcluded && query.ScopeTreatment is null)
        {
            predicates.Add("scope_treatment != $excludedScope");
            command.Parameters.AddWithValue("$excludedScope", (int)FileScopeTreatment.Excluded);
        }
        // Files accepted as missing are hidden in the same way, unless a presence state is
        // requested or IncludeAcceptedMissing is set.
        if (query.PresenceState is null && !query.IncludeAcceptedMissing)
        {
            predicates.Add("presence_state != $acceptedMissing");
            command.Parameters.AddWithValue("$acceptedMissing", (int)PresenceState.AcceptedMissing);
        }
        var where = predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);
        // Sorting paths without regard to case gives a fixed order for LIMIT/OFFSET paging to walk
        // through.
        command.CommandText += $" {where} ORDER BY relative_path COLLATE NOCASE LIMIT $limit OFFSET $offset;";
        // The page size is forced into the range 1 to 10000. For example, a Limit of 0 becomes 1
        // and a Limit of 50000 becomes 10000. A negative offset becomes 0.
        command.Parameters.AddWithValue("$limit", Math.Clamp(query.Limit, 1, 10000));
        command.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0));
        return await ReadFilesAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpsertArchiveAsync(ArchiveContext archive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // On conflict, created_at_utc is left out of the update, so a repeat upsert keeps the
        // archive's first creation time and refreshes every other column.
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
        command.Parameters.AddWithValue("$id", archive.Id.ToString("D"));
        command.Parameters.AddWithValue("$name", archive.Name);
        command.Parameters.AddWithValue("$rootPath", archive.RootPath);
        // Optional values are passed as DBNull so that their columns store SQL NULL.
        command.Parameters.AddWithValue("$volumeIdentity", (object?)archive.VolumeIdentity ?? DBNull.Value);
        command.Parameters.AddWithValue("$isOnline", archive.IsOnline);
        command.Parameters.AddWithValue("$createdAtUtc", Format(archive.CreatedAtUtc));
        command.Parameters.AddWithValue("$lastSeenAtUtc", archive.LastSeenAtUtc is null ? DBNull.Value : Format(archive.LastSeenAtUtc.Value));
        command.Parameters.AddWithValue("$rootState", (int)archive.RootState);
        command.Parameters.AddWithValue("$suggestedRootPath", (object?)archive.SuggestedRootPath ?? DBNull.Value);
        command.Parameters.AddWithValue("$readGently", archive.ReadGently);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
