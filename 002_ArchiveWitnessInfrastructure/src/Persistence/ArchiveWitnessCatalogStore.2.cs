using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Coordinates single-writer mutations with the shared SQLite connection
/// policy. Read operations retain their independent connection contract, so
/// one significant write transaction cannot hide unrelated reads.
/// </summary>
public sealed class ArchiveWitnessCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMoveMergeCatalogStore, IArchiveDuplicateCatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Keeps all ordinary catalog work here, while the duplicate, move and cross-archive operations
    /// below run their own SQL through _database.
    /// </summary>
    private readonly SqliteCatalogStore _inner;
    private readonly SqliteDatabaseRuntime _database;

    /// <summary>
    /// Resolves the path once so both the inner store and the runtime open the same database file,
    /// even when a relative path is given and the working directory later changes.
    /// </summary>
    public ArchiveWitnessCatalogStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        string fullPath = Path.GetFullPath(databasePath);
        _inner = new SqliteCatalogStore(fullPath);
        // The runtime supplies both the single-writer gate and the connections used by the
        // operations written in this class.
        _database = new SqliteDatabaseRuntime(fullPath);
    }

    public Task InitializeAsync(CancellationToken cancellationToken) =>
        _inner.InitializeAsync(cancellationToken);

    public Task<IReadOnlyList<ArchiveCatalog>> GetArchivesAsync(CancellationToken cancellationToken) =>
        _inner.GetArchivesAsync(cancellationToken);

    public Task UpsertArchiveAsync(ArchiveCatalog archive, CancellationToken cancellationToken) =>
        _inner.UpsertArchiveAsync(archive, cancellationToken);

    public Task DeleteArchiveAsync(Guid archiveId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken) =>
        _inner.DeleteArchiveAsync(archiveId, deletedAtUtc, cancellationToken);

    public Task<ArchiveStatistics> GetArchiveStatisticsAsync(Guid? archiveId, CancellationToken cancellationToken) =>
        _inner.GetArchiveStatisticsAsync(archiveId, cancellationToken);

    public Task<ArchiveStatisticsSnapshot> GetArchiveStatisticsSnapshotAsync(CancellationToken cancellationToken) =>
        _inner.GetArchiveStatisticsSnapshotAsync(cancellationToken);

    public Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken) =>
        _inner.UpsertFileAsync(file, cancellationToken);

    public Task MoveFileAsync(
        FileIntegrityRecord file,
        string previousRelativePath,
        DateTimeOffset detectedAtUtc,
        CancellationToken cancellationToken) => _inner.MoveFileAsync(
            file, previousRelativePath, detectedAtUtc, cancellationToken);

    public Task AcceptProbableMoveAsync(
        FileIntegrityRecord file, DateTimeOffset acceptedAtUtc, CancellationToken cancellationToken) =>
        _inner.AcceptProbableMoveAsync(file, acceptedAtUtc, cancellationToken);

    public Task DeferProbableMoveAsync(
        FileIntegrityRecord file, DateTimeOffset deferredAtUtc, CancellationToken cancellationToken) =>
        _inner.DeferProbableMoveAsync(file, deferredAtUtc, cancellationToken);

    public Task AcceptMissingAsync(
        FileIntegrityRecord file, DateTimeOffset acceptedAtUtc, string? note, CancellationToken cancellationToken) =>
        _inner.AcceptMissingAsync(file, acceptedAtUtc, note, cancellationToken);

    public Task<BulkCatalogDecisionResult> ApplyAcceptedRemovalsAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string note,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken) => _inner.ApplyAcceptedRemovalsAsync(
            fileIds, acceptedAtUtc, note, progress, cancellationToken);

    public Task<BulkCatalogDecisionResult> ApplyObservedLocationAcceptanceAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string reason,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken) => _inner.ApplyObservedLocationAcceptanceAsync(
            fileIds, acceptedAtUtc, reason, progress, cancellationToken);

    public Task<FileIntegrityRecord?> GetFileAsync(Guid fileId, CancellationToken cancellationToken) =>
        _inner.GetFileAsync(fileId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetFilesForArchiveAsync(
        Guid archiveId,
        CancellationToken cancellationToken) => _inner.GetFilesForArchiveAsync(archiveId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(
        FileSearchQuery query, CancellationToken cancellationToken) =>
        _inner.SearchFilesAsync(query, cancellationToken);

    public Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, CancellationToken cancellationToken) =>
        _inner.SearchFilePageAsync(query, cancellationToken);

    public Task<FileSearchPage> SearchFilePageAsync(
        FileSearchQuery query, long? knownTotalCount, CancellationToken cancellationToken) =>
        _inner.SearchFilePageAsync(query, knownTotalCount, cancellationToken);

    public Task<FileSelectionSummary> SummarizeFileSelectionAsync(
        FileSearchQuery query, CancellationToken cancellationToken) =>
        _inner.SummarizeFileSelectionAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFileExtensionsAsync(
        FileSearchQuery query, CancellationToken cancellationToken) =>
        _inner.GetFileExtensionsAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderChildrenAsync(
        FileSearchQuery query, string parentFolder, CancellationToken cancellationToken) =>
        _inner.GetFolderChildrenAsync(query, parentFolder, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderDescendantsAsync(
        FileSearchQuery query,
        string parentFolder,
        int levels,
        CancellationToken cancellationToken) =>
        _inner.GetFolderDescendantsAsync(query, parentFolder, levels, cancellationToken);

    public Task ApproveFileAsync(
        FileIntegrityRecord file, ApprovedVersionChange change, CancellationToken cancellationToken) =>
        _inner.ApproveFileAsync(file, change, cancellationToken);

    /// <summary>Writes media validation and its immutable attempt history atomically using the shared state-transition APIs.</summary>
    public Task SaveMediaValidationAsync(
        FileIntegrityRecord file,
        MediaValidationResult result,
        CancellationToken cancellationToken) => _inner.SaveMediaValidationAsync(file, result, cancellationToken);

    /// <summary>Reads bounded immutable media-check history newest first, independently of the current decode truth.</summary>
    public Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(
        Guid fileId, CancellationToken cancellationToken) => _inner.GetMediaValidationHistoryAsync(fileId, cancellationToken);

    /// <summary>Refreshes duplicate-state classifications catalog-wide.</summary>
    public Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken) =>
        RefreshDuplicateStatesCoreAsync(null, cancellationToken);

    /// <summary>Refreshes duplicate-state classifications for one archive.</summary>
    public Task RefreshDuplicateStatesAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        // Guid.Empty would otherwise fall through as a real filter and match no rows, so it is
        // refused rather than silently refreshing nothing.
        if (archiveId == Guid.Empty)
            throw new ArgumentException("An archive identifier is required.", nameof(archiveId));
        return RefreshDuplicateStatesCoreAsync(archiveId, cancellationToken);
    }

    private async Task RefreshDuplicateStatesCoreAsync(Guid? archiveId, CancellationToken cancellationToken)
    {
        // The writer gate is taken before the connection and transaction are opened, so a second
        // writer waits without holding an open transaction. Disposal runs in reverse order, so the
        // transaction ends before the gate is released.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await RefreshPresentDuplicateStatesAsync(connection, transaction, archiveId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Internal and static so other writers can reclassify inside a transaction they already hold.
    /// The caller must own the writer gate and commit.
    /// </summary>
    internal static async Task RefreshPresentDuplicateStatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid? archiveId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The three statements must run in this order. The first resets every row in scope to
        // Unique so stale classifications from earlier content or membership cannot survive. The
        // second marks a row unauthorized only when another row in the same archive has the same
        // algorithm and digest, and both are present, protected and in a trusted checksum state.
        // The third lifts only those rows to authorized, and only when an authorization exists for
        // the row's current algorithm and digest. An authorization recorded for older content
        // therefore stops counting once the file's digest changes.
        command.CommandText = """
            UPDATE files SET duplicate_state = $unique
            WHERE ($archiveId IS NULL OR archive_id = $archiveId)
              AND duplicate_state != $unique;

            UPDATE files AS target SET duplicate_state = $unauthorized
            WHERE ($archiveId IS NULL OR target.archive_id = $archiveId)
              AND target.current_digest IS NOT NULL
              AND target.scope_treatment = $protectedScope
              AND target.presence_state = $present
              AND target.checksum_state IN ($baselineCreated, $match, $mismatch)
              AND target.duplicate_state != $unauthorized
              AND EXISTS (
                  SELECT 1 FROM files AS peer
                  WHERE peer.archive_id = target.archive_id
                    AND peer.id <> target.id
                    AND peer.scope_treatment = $protectedScope
                    AND peer.current_digest_algorithm = target.current_digest_algorithm
                    AND peer.current_digest = target.current_digest
                    AND peer.presence_state = $present
                    AND peer.checksum_state IN ($baselineCreated, $match, $mismatch)
              );

            UPDATE files AS target SET duplicate_state = $authorized
            WHERE ($archiveId IS NULL OR target.archive_id = $archiveId)
              AND target.duplicate_state = $unauthorized
              AND EXISTS (
                  SELECT 1 FROM duplicate_authorizations AS authorization
                  WHERE authorization.file_id = target.id
                    AND authorization.digest_algorithm = target.current_digest_algorithm
                    AND authorization.digest = target.current_digest
              );
            """;
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.UnauthorizedDuplicate);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
        command.Parameters.AddWithValue("$present", (int)FilePresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.ProtectedSource);
        // A null archive binds SQL NULL, which makes every "$archiveId IS NULL" test true, so the
        // same statement refreshes the whole catalog.
        command.Parameters.AddWithValue("$archiveId", archiveId?.ToString("D") ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }


    /// <summary>Refuses SHA-256-only authorization, since duplicate groups are scoped to one archive.</summary>
    public Task AuthorizeDuplicateGroupAsync(
        ContentHash sha256, DateTimeOffset authorizedAtUtc, string? note, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Duplicate authorization requires an archive identifier.");

    /// <summary>Authorizes duplicate group membership inside one archive for every current trusted peer identified by checksum identity.</summary>
    public async Task AuthorizeDuplicateGroupAsync(
        Guid archiveId, FileDigestValue digest, DateTimeOffset authorizedAtUtc,
        string? note, CancellationToken cancellationToken)
    {
        // Normalizes before any SQL runs, so the select, the authorization rows and the classify
        // update all compare the same digest form.
        digest = (digest ?? throw new ArgumentNullException(nameof(digest))).Normalize();
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        var fileIds = new List<Guid>();
        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Stricter than the refresh: a Mismatch checksum state or a verification requirement
            // other than CurrentVersion excludes a file from the group being approved. ORDER BY id
            // keeps the insert order repeatable.
            select.CommandText = """
                SELECT id FROM files
                WHERE archive_id = $archiveId
                  AND scope_treatment = $protectedScope
                  AND current_digest_algorithm = $algorithm
                  AND current_digest = $digest
                  AND presence_state = $present
                  AND verification_requirement = $currentVerification
                  AND checksum_state IN ($baselineCreated, $match)
                ORDER BY id;
                """;
            select.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            select.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            select.Parameters.AddWithValue("$digest", digest.Value);
            select.Parameters.AddWithValue("$present", (int)FilePresenceState.Present);
            select.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            select.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            select.Parameters.AddWithValue("$currentVerification", (int)FileVerificationRequirement.CurrentVersion);
            select.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.ProtectedSource);
            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                fileIds.Add(Guid.Parse(reader.GetString(0)));
        }

        // Fewer than two qualifying peers means the group has no duplicate left to approve.
        // Throwing here leaves the transaction uncommitted, so disposal rolls it back and nothing
        // is written.
        if (fileIds.Count < 2)
            throw new InvalidOperationException("The selected checksum no longer identifies a duplicate group inside this archive.");
        foreach (Guid fileId in fileIds)
        {
            await using SqliteCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // Approving the same group again keeps the existing row and its id, and only replaces
            // the time and note. This works because algorithm, digest and file form the conflict
            // key.
            insert.CommandText = """
                INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
                VALUES ($id, $digest, $fileId, $authorizedAtUtc, $note, $algorithm)
                ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET
                    authorized_at_utc = excluded.authorized_at_utc,
                    note = excluded.note;
                """;
            // Version 7 identifiers are time-ordered, so new rows sort roughly by creation. The id
            // is ignored when the upsert hits an existing row.
            insert.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            insert.Parameters.AddWithValue("$digest", digest.Value);
            insert.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            insert.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            insert.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            insert.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand classify = connection.CreateCommand())
        {
            classify.Transaction = transaction;
            // Sets the authorized state at once inside the same transaction, so callers see the
            // approval without waiting for the next refresh. A later refresh reaches the same
            // result through the authorization rows.
            classify.CommandText = """
                UPDATE files SET duplicate_state = $authorized
                WHERE archive_id = $archiveId
                  AND current_digest_algorithm = $algorithm
                  AND current_digest = $digest
                  AND presence_state = $present
                  AND verification_requirement = $currentVerification
                  AND checksum_state IN ($baselineCreated, $match);
                """;
            classify.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
            classify.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            classify.Parameters.AddWithValue("$present", (int)FilePresenceState.Present);
            classify.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            classify.Parameters.AddWithValue("$digest", digest.Value);
            classify.Parameters.AddWithValue("$currentVerification", (int)FileVerificationRequirement.CurrentVersion);
            classify.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            classify.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            await classify.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The audit row is written in the same transaction, so it exists only if the authorization
        // commits, and the reverse also holds.
        await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", archiveId, null,
            new { algorithm = digest.Algorithm.ToString(), digest = digest.Value, count = fileIds.Count, note },
            authorizedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns current records whose checksums match a separate archive.</summary>
    public async Task<IReadOnlyList<FileIntegrityRecord>> GetCrossArchiveContentMatchesAsync(
        CancellationToken cancellationToken)
    {
        // This is a read-only path, so it takes no writer gate and uses its own connection.
        var ids = new List<Guid>();
        await using (SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (SqliteCommand command = connection.CreateCommand())
        {
            // Unlike the per-archive duplicate check, this query ignores scope treatment and
            // accepts Mismatch rows. Any present copy in another archive with the same algorithm
            // and digest counts. The sort groups matching content together, then orders by archive
            // and case-insensitive path inside each group.
            command.CommandText = """
                SELECT target.id
                FROM files AS target
                WHERE target.current_digest IS NOT NULL
                  AND target.presence_state = $present
                  AND target.checksum_state IN ($baselineCreated, $match, $mismatch)
                  AND EXISTS (
                      SELECT 1 FROM files AS peer
                      WHERE peer.archive_id <> target.archive_id
                        AND peer.current_digest_algorithm = target.current_digest_algorithm
                        AND peer.current_digest = target.current_digest
                        AND peer.presence_state = $present
                        AND peer.checksum_state IN ($baselineCreated, $match, $mismatch)
                  )
                ORDER BY target.current_digest_algorithm, target.current_digest,
                    target.archive_id, target.relative_path COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$present", (int)FilePresenceState.Present);
            command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                ids.Add(Guid.Parse(reader.GetString(0)));
        }

        // Each record is loaded again through the inner store after the id query closes. A file
        // removed in between comes back null and is skipped, so the result can be shorter than the
        // id list.
        var matches = new List<FileIntegrityRecord>(ids.Count);
        foreach (Guid id in ids)
        {
            FileIntegrityRecord? record = await _inner.GetFileAsync(id, cancellationToken).ConfigureAwait(false);
            if (record is not null)
                matches.Add(record);
        }
        return matches;
    }

    /// <summary>Counts present observed locations in protected scope that still await duplicate review.</summary>
    public async Task<int> CountUnauthorizedDuplicateFilesAsync(
        Guid archiveId, CancellationToken cancellationToken)
    {
        // Same guard as the refresh: Guid.Empty is rejected rather than returning zero for a
        // nonexistent archive.
        if (archiveId == Guid.Empty)
            throw new ArgumentException("An archive identifier is required.", nameof(archiveId));
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // Only the ObservedLocation role is counted, so rows in other location roles never add to
        // the review backlog, even when they are unauthorized duplicates.
        command.CommandText = """
            SELECT COUNT(*)
            FROM files
            WHERE archive_id = $archiveId
              AND location_role = $observed
              AND scope_treatment = $protectedScope
              AND presence_state = $present
              AND duplicate_state = $unauthorized;
            """;
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$observed", (int)ArchiveLocationRole.ObservedLocation);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.ProtectedSource);
        command.Parameters.AddWithValue("$present", (int)FilePresenceState.Present);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.UnauthorizedDuplicate);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT as a 64-bit integer. Converting with the invariant culture narrows
        // it to int and throws on overflow rather than wrapping.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Preserves the original at its prior path and catalogs the duplicate separately as new.</summary>
    public async Task RejectProbableMoveAsync(
        FileIntegrityRecord originalFile,
        FileIntegrityRecord destinationFile,
        DateTimeOffset rejectedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(originalFile);
        ArgumentNullException.ThrowIfNull(destinationFile);
        // Rejecting a move turns one identity into two rows. The same id for both would make the
        // insert below collide with the update.
        if (originalFile.Id == destinationFile.Id)
            throw new InvalidOperationException("A rejected move requires separate source and destination identities.");
        // Both records must belong to one archive, because the audit event is filed under the
        // source's archive only.
        if (originalFile.ArchiveId != destinationFile.ArchiveId)
            throw new InvalidOperationException("A rejected move cannot cross archive catalogs.");

        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        await using (SqliteCommand updateSource = connection.CreateCommand())
        {
            updateSource.Transaction = transaction;
            // Writes the whole source record back under its own id, restoring its prior path and
            // state. The id itself is only the key and is never changed.
            updateSource.CommandText = """
                UPDATE files SET
                    archive_id = $archiveId,
                    relative_path = $relativePath,
                    size = $size,
                    last_write_time_utc = $lastWriteTimeUtc,
                    approved_at_utc = $approvedAtUtc,
                    last_verified_at_utc = $lastVerifiedAtUtc,
                    checksum_state = $checksumState,
                    media_state = $mediaState,
                    duplicate_state = $duplicateState,
                    peer_state = $peerState,
                    last_error = $lastError,
                    presence_state = $presenceState,
                    verification_requirement = $verificationRequirement,
                    previous_relative_path = $previousRelativePath,
                    relocation_review_state = $relocationReviewState,
                    accepted_missing_at_utc = $acceptedMissingAtUtc,
                    accepted_missing_note = $acceptedMissingNote,
                    approved_digest_algorithm = $approvedDigestAlgorithm,
                    approved_digest = $approvedDigest,
                    current_digest_algorithm = $currentDigestAlgorithm,
                    current_digest = $currentDigest
                WHERE id = $id;
                """;
            AddFileParameters(updateSource, originalFile);
            // Exactly one row must change. Zero means the source is gone, and throwing before
            // commit rolls back the entire rejection.
            if (await updateSource.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The source record changed before the possible move could be rejected.");
        }

        await using (SqliteCommand insertDestination = connection.CreateCommand())
        {
            insertDestination.Transaction = transaction;
            // A plain insert with no conflict clause, so an existing row with the destination id
            // makes this fail rather than overwrite it.
            insertDestination.CommandText = """
                INSERT INTO files(
                    id, archive_id, relative_path, size, last_write_time_utc,
                    approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                    duplicate_state, peer_state, last_error,
                    presence_state, verification_requirement, previous_relative_path,
                    relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                    approved_digest_algorithm, approved_digest,
                    current_digest_algorithm, current_digest)
                VALUES (
                    $id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                    $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                    $duplicateState, $peerState, $lastError,
                    $presenceState, $verificationRequirement, $previousRelativePath,
                    $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                    $approvedDigestAlgorithm, $approvedDigest,
                    $currentDigestAlgorithm, $currentDigest);
                """;
            AddFileParameters(insertDestination, destinationFile);
            if (await insertDestination.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The separate destination record could not be created.");
        }

        // The event is keyed to the source file. The destination id is stored in the payload so
        // both sides of the rejection can be traced.
        await InsertAuditEventAsync(connection, transaction, "file.move_rejected", originalFile.ArchiveId, originalFile.Id, new
        {
            sourcePath = originalFile.RelativePath,
            destinationPath = destinationFile.RelativePath,
            id = destinationFile.Id,
            sha256 = destinationFile.CurrentSha256?.Value
        }, rejectedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically replaces the refreshed destination placeholder with the
    /// resumable Probable move identity and records the audit event. The
    /// rollback source remains untouched so Reject can always preserve it.
    /// </summary>
    public async Task ReplaceNewFileWithProbableMoveAsync(
        FileIntegrityRecord movedFile,
        Guid destinationPlaceholderId,
        string previousRelativePath,
        DateTimeOffset detectedAtUtc,
        CancellationToken cancellationToken)
    {
        // Guard order: a null file, an empty placeholder id, then a blank previous path each fail
        // before the writer gate is taken.
        ArgumentNullException.ThrowIfNull(movedFile);
        if (destinationPlaceholderId == Guid.Empty)
            throw new ArgumentException("A destination placeholder identifier is required.", nameof(destinationPlaceholderId));
        ArgumentException.ThrowIfNullOrWhiteSpace(previousRelativePath);

        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        // The placeholder is deleted first, and only within the moved file's archive, so a
        // placeholder id from another archive matches nothing. A count other than one aborts
        // before the moved identity is written.
        await using (SqliteCommand deletePlaceholder = connection.CreateCommand())
        {
            deletePlaceholder.Transaction = transaction;
            deletePlaceholder.CommandText = "DELETE FROM files WHERE id = $id AND archive_id = $archiveId;";
            deletePlaceholder.Parameters.AddWithValue("$id", destinationPlaceholderId.ToString("D"));
            deletePlaceholder.Parameters.AddWithValue("$archiveId", movedFile.ArchiveId.ToString("D"));
            if (await deletePlaceholder.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The refreshed destination placeholder no longer exists.");
        }

        // Upsert rather than insert, because the moved identity may already exist as a row and
        // must be overwritten in place under its own id.
        await UpsertMovedFileAsync(connection, transaction, movedFile, cancellationToken).ConfigureAwait(false);
        // Records that the rollback source was left untouched. This method never writes the source
        // row, and the reject path relies on that row still being there.
        await InsertAuditEventAsync(connection, transaction, "file.probable_move", movedFile.ArchiveId, movedFile.Id, new
        {
            previousPath = previousRelativePath,
            currentPath = movedFile.RelativePath,
            sha256 = movedFile.CurrentSha256?.Value,
            destinationPlaceholderId,
            rollbackSourcePreserved = true
        }, detectedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken) =>
        await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Every column is replaced on conflict, so the stored row matches the given record exactly,
    /// with nothing kept from earlier state.
    /// </summary>
    private static async Task UpsertMovedFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO files(
                id, archive_id, relative_path, size, last_write_time_utc,
                approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                duplicate_state, peer_state, last_error,
                presence_state, verification_requirement, previous_relative_path,
                relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                approved_digest_algorithm, approved_digest,
                current_digest_algorithm, current_digest)
            VALUES (
                $id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                $duplicateState, $peerState, $lastError,
                $presenceState, $verificationRequirement, $previousRelativePath,
                $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                $approvedDigestAlgorithm, $approvedDigest,
                $currentDigestAlgorithm, $currentDigest)
            ON CONFLICT(id) DO UPDATE SET
                archive_id = excluded.archive_id, relative_path = excluded.relative_path,
                size = excluded.size, last_write_time_utc = excluded.last_write_time_utc,
                approved_at_utc = excluded.approved_at_utc, last_verified_at_utc = excluded.last_verified_at_utc,
                checksum_state = excluded.checksum_state, media_state = excluded.media_state,
                duplicate_state = excluded.duplicate_state, peer_state = excluded.peer_state,
                last_error = excluded.last_error, presence_state = excluded.presence_state,
                verification_requirement = excluded.verification_requirement,
                previous_relative_path = excluded.previous_relative_path,
                relocation_review_state = excluded.relocation_review_state,
                accepted_missing_at_utc = excluded.accepted_missing_at_utc,
                accepted_missing_note = excluded.accepted_missing_note,
                approved_digest_algorithm = excluded.approved_digest_algorithm,
                approved_digest = excluded.approved_digest,
                current_digest_algorithm = excluded.current_digest_algorithm,
                current_digest = excluded.current_digest;
            """;
        AddFileParameters(command, file);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's transaction is passed in, so the audit entry commits or rolls back together
    /// with the change it describes.
    /// </summary>
    private static async Task InsertAuditEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string eventType,
        Guid? archiveId,
        Guid? fileId,
        object payload,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
            VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);
            """;
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$fileId", fileId?.ToString("D") ?? (object)DBNull.Value);
        // The payload is an anonymous object serialized with default options, so property names
        // appear as written, such as "count" and "note".
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds every column used by the update, insert and upsert statements above. The parameter
    /// names here must stay in step with all three.
    /// </summary>
    private static void AddFileParameters(SqliteCommand command, FileIntegrityRecord file)
    {
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        // Optional timestamps and text become DBNull, which stores SQL NULL rather than an empty
        // string.
        command.Parameters.AddWithValue("$approvedAtUtc", file.ApprovedAtUtc is { } approvedAt ? Format(approvedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$lastVerifiedAtUtc", file.LastVerifiedAtUtc is { } verifiedAt ? Format(verifiedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        command.Parameters.AddWithValue("$lastError", (object?)file.LastError ?? DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", (object?)file.PreviousRelativePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue("$acceptedMissingAtUtc", file.AcceptedMissingAtUtc is { } acceptedMissingAt
            ? Format(acceptedMissingAt)
            : DBNull.Value);
        command.Parameters.AddWithValue("$acceptedMissingNote", (object?)file.AcceptedMissingNote ?? DBNull.Value);
        // The algorithm and the digest value are both null or both set, taken from the same digest
        // object.
        command.Parameters.AddWithValue("$approvedDigestAlgorithm", file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest", (object?)file.ApprovedDigest?.Value ?? DBNull.Value);
        command.Parameters.AddWithValue("$currentDigestAlgorithm", file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest", (object?)file.CurrentDigest?.Value ?? DBNull.Value);
    }

    /// <summary>
    /// Round-trip format in UTC, so the stored text compares in time order. For example, a time of
    /// 14:00 at offset +02:00 is stored as 12:00 with offset +00:00.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
