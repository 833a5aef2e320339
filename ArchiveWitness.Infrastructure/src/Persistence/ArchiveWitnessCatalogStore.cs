/*
 * Serves as the catalog store behind eight catalog interfaces, passing most calls through to an
 * inner SQLite store and running duplicate-state work directly against the same database file.
 * Duplicate classification runs in three ordered SQL steps: reset to Unique, mark protected
 * present peers sharing a digest as Unauthorized, then promote files with a matching authorization
 * row to Authorized. Each write path takes the database writer lock, opens a connection and a
 * transaction, and commits only after every statement succeeds. Declaring these with await using
 * disposes them in reverse order, so an uncommitted transaction is discarded before the connection
 * closes and the lock is released. Digest scoping goes through a per-connection temp table that
 * the targeted refresh fills before its update runs.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class ArchiveWitnessCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IArchiveDuplicateCatalogStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Receives every pass-through member below; this class adds no logic around those calls.
    /// </summary>
    private readonly SqliteCatalogStore _inner;
    /// <summary>
    /// Supplies the writer lock and the connections used by the duplicate-state, authorization and
    /// lookup SQL written in this class.
    /// </summary>
    private readonly SqliteDatabaseRuntime _database;

    /// <summary>
    /// Both collaborators are built from the same resolved path, so the pass-through calls and the
    /// SQL in this class reach one database file.
    /// </summary>
    public ArchiveWitnessCatalogStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // The path is resolved once against the current directory, so a later change of working
        // directory cannot point the two collaborators at different files.
        var full = Path.GetFullPath(databasePath);
        _inner = new SqliteCatalogStore(full);
        _database = new SqliteDatabaseRuntime(full);
    }

    /// <summary>
    /// Schema setup and the other plain forwards leave ordering and validation to the inner store;
    /// nothing here checks their arguments.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken)
        => _inner.InitializeAsync(cancellationToken);

    public Task<IReadOnlyList<ArchiveCatalog>> GetArchivesAsync(CancellationToken cancellationToken)
        => _inner.GetArchivesAsync(cancellationToken);

    public Task UpsertArchiveAsync(ArchiveCatalog archive, CancellationToken cancellationToken)
        => _inner.UpsertArchiveAsync(archive, cancellationToken);

    public Task DeleteArchiveAsync(Guid archiveId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken)
        => _inner.DeleteArchiveAsync(archiveId, deletedAtUtc, cancellationToken);

    public Task<ArchiveStatistics> GetArchiveStatisticsAsync(Guid? archiveId, CancellationToken cancellationToken)
        => _inner.GetArchiveStatisticsAsync(archiveId, cancellationToken);

    public Task<ArchiveStatisticsSnapshot> GetArchiveStatisticsSnapshotAsync(CancellationToken cancellationToken)
        => _inner.GetArchiveStatisticsSnapshotAsync(cancellationToken);

    public Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken)
        => _inner.UpsertFileAsync(file, cancellationToken);

    public Task AcceptMissingAsync(FileIntegrityRecord file, DateTimeOffset acceptedAtUtc, string? note, CancellationToken cancellationToken)
        => _inner.AcceptMissingAsync(file, acceptedAtUtc, note, cancellationToken);

    /// <summary>
    /// The optional presentationJobId keeps its null default and is forwarded with the progress
    /// reporter and token unchanged.
    /// </summary>
    public Task<BulkCatalogDecisionResult> ApplyAcceptedRemovalsAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string? note,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null)
        => _inner.ApplyAcceptedRemovalsAsync(
            fileIds,
            acceptedAtUtc,
            note,
            progress,
            cancellationToken,
            presentationJobId);

    public Task<BulkCatalogDecisionResult> ApplyObservedLocationAcceptanceAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string? reason,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null)
        => _inner.ApplyObservedLocationAcceptanceAsync(
            fileIds,
            acceptedAtUtc,
            reason,
            progress,
            cancellationToken,
            presentationJobId);

    public Task<FileIntegrityRecord?> GetFileAsync(Guid fileId, CancellationToken cancellationToken)
        => _inner.GetFileAsync(fileId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetFilesForArchiveAsync(Guid archiveId, CancellationToken cancellationToken)
        => _inner.GetFilesForArchiveAsync(archiveId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetFilesAsync(IReadOnlyCollection<Guid> fileIds, CancellationToken cancellationToken)
        => _inner.GetFilesAsync(fileIds, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetRelationshipCandidatesAsync(
        Guid archiveId, IReadOnlyCollection<FileDigestValue> digests, CancellationToken cancellationToken)
        => _inner.GetRelationshipCandidatesAsync(archiveId, digests, cancellationToken);

    public Task<int> CountRelocationCandidatesAsync(Guid archiveId, CancellationToken cancellationToken)
        => _inner.CountRelocationCandidatesAsync(archiveId, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SearchFilesAsync(query, cancellationToken);

    public Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SearchFilePageAsync(query, cancellationToken);

    public Task<long?> GetFileResultIndexAsync(Guid fileId, FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.GetFileResultIndexAsync(fileId, query, cancellationToken);

    /// <summary>
    /// This overload forwards a caller-supplied total, so the inner store can use a count the
    /// caller already holds.
    /// </summary>
    public Task<FileSearchPage> SearchFilePageAsync(
        FileSearchQuery query,
        long? knownTotalCount,
        CancellationToken cancellationToken)
        => _inner.SearchFilePageAsync(query, knownTotalCount, cancellationToken);

    public Task<FileSelectionSummary> SummarizeFileSelectionAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.SummarizeFileSelectionAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFileExtensionsAsync(FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.GetFileExtensionsAsync(query, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderChildrenAsync(
        FileSearchQuery query,
        string? parentFolder,
        CancellationToken cancellationToken)
        => _inner.GetFolderChildrenAsync(query, parentFolder, cancellationToken);

    public Task<IReadOnlyList<string>> GetFolderDescendantsAsync(
        FileSearchQuery query,
        string parentFolder,
        int levels,
        CancellationToken cancellationToken)
        => _inner.GetFolderDescendantsAsync(query, parentFolder, levels, cancellationToken);

    public Task ApproveFileAsync(FileIntegrityRecord file, ApprovedVersionChange change, CancellationToken cancellationToken)
        => _inner.ApproveFileAsync(file, change, cancellationToken);

    public Task SaveMediaValidationAsync(FileIntegrityRecord file, MediaValidationResult result, CancellationToken cancellationToken)
        => _inner.SaveMediaValidationAsync(file, result, cancellationToken);

    public Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(Guid fileId, CancellationToken cancellationToken)
        => _inner.GetMediaValidationHistoryAsync(fileId, cancellationToken);

    /// <summary>
    /// Passing null makes the SQL filter "$archiveId IS NULL" true for every row, so this refresh
    /// covers all archives.
    /// </summary>
    public Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken)
        => RefreshDuplicateStatesCoreAsync(archiveId: null, cancellationToken);

    public Task RefreshDuplicateStatesAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        // Guid.Empty is rejected so that an archive-scoped refresh always names a real archive; a
        // refresh over every archive goes through the overload without an id.
        if (archiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_ArchiveWitnessCatalogStore_RefreshDuplicateStatesAsync_AnArchiveIdentifierIs_Text), nameof(archiveId));

        return RefreshDuplicateStatesCoreAsync(archiveId, cancellationToken);
    }

    /// <summary>
    /// Reclassifies only the files in one archive whose current digest is in the given set, instead
    /// of rescanning the whole archive.
    /// </summary>
    public async Task RefreshDuplicateStatesAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue> digests,
        CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty)
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_ArchiveWitnessCatalogStore_RefreshDuplicateStatesAsync_AnArchiveIdentifierIs_Text),
                nameof(archiveId));
        ArgumentNullException.ThrowIfNull(digests);

        // Normalizing before Distinct makes two spellings of one digest collapse into one entry,
        // and the stored text matches what the SQL compares against.
        var affected = digests
            .Select(static value => value.Normalize())
            .Distinct()
            .ToArray();
        // An empty set returns before the writer lock is taken, so an empty call does no database
        // work at all.
        if (affected.Length == 0)
            return;

        // The lock is taken before the connection and transaction, so it is released last and
        // covers the whole write; if commit is not reached, disposing the transaction discards
        // every change.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The temp table must be filled first because each statement in the targeted update joins
        // against affected_digests.
        await CreateAffectedDigestTableAsync(connection, transaction, affected, cancellationToken).ConfigureAwait(false);
        await RefreshAffectedPresentDuplicateStatesAsync(connection, transaction, archiveId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs three statements in order on the caller's transaction, and it needs affected_digests
    /// filled on the same connection. Step one resets matching files to Unique, so stale states are
    /// cleared before they are recomputed. Step two marks Unauthorized. Step three can only promote
    /// rows that step two has just marked. For example, take A, B and C sharing digest d, with A
    /// and B protected, present and matched, and C missing. A and B become Unauthorized while C
    /// stays Unique. If only A has an authorization row for d, A ends as Authorized and B stays
    /// Unauthorized.
    /// </summary>
    internal static async Task RefreshAffectedPresentDuplicateStatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid archiveId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only files whose current digest is in affected_digests are touched, so a file whose
        // digest moved away from a listed value keeps its earlier state unless its new digest is
        // listed too. A NULL digest never equals a listed one, so such files are skipped.
        command.CommandText = """
            UPDATE files AS target SET duplicate_state = $unique
            WHERE target.archive_id = $archiveId
              AND EXISTS (
                  SELECT 1 FROM affected_digests AS affected
                  WHERE affected.algorithm = target.current_digest_algorithm
                    AND affected.digest = target.current_digest)
              AND target.duplicate_state != $unique;

            UPDATE files AS target SET duplicate_state = $unauthorized
            WHERE target.archive_id = $archiveId
              AND target.current_digest IS NOT NULL
              AND target.scope_treatment = $protectedScope
              AND target.presence_state = $present
              AND target.checksum_state IN ($baselineCreated, $match, $mismatch)
              AND target.duplicate_state != $unauthorized
              AND EXISTS (
                  SELECT 1 FROM affected_digests AS affected
                  WHERE affected.algorithm = target.current_digest_algorithm
                    AND affected.digest = target.current_digest)
              AND EXISTS (
                  SELECT 1 FROM files AS peer
                  WHERE peer.archive_id = target.archive_id
                    AND peer.id <> target.id
                    AND peer.scope_treatment = $protectedScope
                    AND peer.current_digest_algorithm = target.current_digest_algorithm
                    AND peer.current_digest = target.current_digest
                    AND peer.presence_state = $present
                    AND peer.checksum_state IN ($baselineCreated, $match, $mismatch));

            UPDATE files AS target SET duplicate_state = $authorized
            WHERE target.archive_id = $archiveId
              AND target.duplicate_state = $unauthorized
              AND EXISTS (
                  SELECT 1 FROM affected_digests AS affected
                  WHERE affected.algorithm = target.current_digest_algorithm
                    AND affected.digest = target.current_digest)
              AND EXISTS (
                  SELECT 1 FROM duplicate_authorizations AS authorization
                  WHERE authorization.file_id = target.id
                    AND authorization.digest_algorithm = target.current_digest_algorithm
                    AND authorization.digest = target.current_digest);
            """;
        // The enums are bound as their integer values because the state columns hold integers; the
        // archive id is bound in "D" text form, so the comparison depends on archive_id being
        // stored in that same form.
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.Unauthorized);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same lock, connection and transaction sequence as the targeted refresh, but without
    /// a temp table, since the full refresh does not filter by digest.
    /// </summary>
    private async Task RefreshDuplicateStatesCoreAsync(Guid? archiveId, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await RefreshPresentDuplicateStatesAsync(connection, transaction, archiveId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the same three passes as the targeted refresh, but the first statement resets every
    /// file in scope whatever its digest or presence. A file that went missing or lost its digest
    /// therefore drops back to Unique. Peers must share the archive, the protected scope, presence
    /// and a checksum state of BaselineCreated, Match or Mismatch. The peer's own duplicate state
    /// is not consulted.
    /// </summary>
    internal static async Task RefreshPresentDuplicateStatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid? archiveId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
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
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.Unauthorized);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        // DBNull makes the "$archiveId IS NULL" branch true, so one command text serves both the
        // all-archive and the single-archive refresh.
        command.Parameters.AddWithValue("$archiveId", archiveId is null ? DBNull.Value : archiveId.Value.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A temp table lives as long as its connection, so it is dropped and recreated first to
    /// guarantee that only this call's digests are in it. The primary key on (algorithm, digest)
    /// together with INSERT OR IGNORE means repeated values store one row.
    /// </summary>
    internal static async Task CreateAffectedDigestTableAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<FileDigestValue> digests,
        CancellationToken cancellationToken)
    {
        await using (var create = connection.CreateCommand())
        {
            create.Transaction = transaction;
            create.CommandText = """
                DROP TABLE IF EXISTS affected_digests;
                CREATE TEMP TABLE affected_digests(
                    algorithm INTEGER NOT NULL,
                    digest TEXT NOT NULL,
                    PRIMARY KEY(algorithm, digest));
                """;
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT OR IGNORE INTO affected_digests(algorithm, digest) VALUES ($algorithm, $digest);
            """;
        // The parameters are typed once and the command prepared once; each loop pass only
        // reassigns the values, so the statement is not recompiled per digest.
        var algorithm = insert.Parameters.Add("$algorithm", SqliteType.Integer);
        var digest = insert.Parameters.Add("$digest", SqliteType.Text);
        insert.Prepare();
        foreach (var value in digests)
        {
            algorithm.Value = (int)value.Algorithm;
            digest.Value = value.Value;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This overload throws InvalidOperationException on every call; authorization goes through the
    /// overload that takes an archive id and a typed digest.
    /// </summary>
    public Task AuthorizeDuplicateGroupAsync(ContentHash sha256, DateTimeOffset authorizedAtUtc, string? note, CancellationToken cancellationToken)
        => throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_ArchiveWitnessCatalogStore_AuthorizeDuplicateGroupAsync_DuplicateAuthorizationRequiresAn_Text));

    /// <summary>
    /// Authorizes a group of duplicates inside one transaction. It selects the eligible files,
    /// requires at least two, upserts one authorization row per file, sets those files to
    /// Authorized and writes an audit event. Eligibility here is stricter than in refresh: the file
    /// must also require current verification, and Mismatch is excluded. A failure at any step
    /// commits nothing.
    /// </summary>
    public async Task AuthorizeDuplicateGroupAsync(Guid archiveId, FileDigestValue digest, DateTimeOffset authorizedAtUtc, string? note, CancellationToken cancellationToken)
    {
        // A null digest throws before the lock is taken; normalizing keeps the stored
        // authorization digest comparable with the value that refresh step three matches against.
        digest = (digest ?? throw new ArgumentNullException(nameof(digest))).Normalize();
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // ORDER BY id fixes the order in which the authorization rows are written.
        var fileIds = new List<Guid>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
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
            select.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            select.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            select.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            select.Parameters.AddWithValue("$currentVerification", (int)VerificationRequirement.Current);
            select.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                fileIds.Add(Guid.Parse(reader.GetString(0)));
        }
        // With fewer than two eligible files there is no group to authorize, so this throws before
        // any write and the transaction is discarded uncommitted.
        if (fileIds.Count < 2)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_ArchiveWitnessCatalogStore_AuthorizeDuplicateGroupAsync_TheSelectedChecksumNo_Text));
        foreach (var id in fileIds)
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = """
                INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
                VALUES ($id, $digest, $fileId, $authorizedAtUtc, $note, $algorithm)
                ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET
                    authorized_at_utc = excluded.authorized_at_utc,
                    note = excluded.note;
                """;
            // A new id is generated each time, but on a conflict over (digest_algorithm, digest,
            // file_id) the existing row keeps its id and only the time and note change.
            // Authorizing the same two-file group twice therefore still leaves two rows.
            select.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            select.Parameters.AddWithValue("$digest", digest.Value);
            select.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            select.Parameters.AddWithValue("$fileId", id.ToString("D"));
            select.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            // A null note is stored as SQL NULL rather than as an empty string.
            select.Parameters.AddWithValue("$note", note is null ? DBNull.Value : note);
            await select.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Uses the same filter as the select, so the files that received authorization rows
            // are the ones set to Authorized, whatever their duplicate state was before.
            select.CommandText = """
                UPDATE files SET duplicate_state = $authorized
                WHERE archive_id = $archiveId
                  AND scope_treatment = $protectedScope
                  AND current_digest_algorithm = $algorithm
                  AND current_digest = $digest
                  AND presence_state = $present
                  AND verification_requirement = $currentVerification
                  AND checksum_state IN ($baselineCreated, $match);
                """;
            select.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
            select.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            select.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            select.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            select.Parameters.AddWithValue("$digest", digest.Value);
            select.Parameters.AddWithValue("$currentVerification", (int)VerificationRequirement.Current);
            select.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            select.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            select.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
            await select.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // The event records the archive but no single file id; the payload carries the algorithm
        // name, the digest text, the file count and the note, serialized to JSON.
        await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", archiveId, null, new
        {
            DigestAlgorithm = digest.Algorithm.ToString(),
            DigestValue = digest.Value,
            FileCount = fileIds.Count,
            Note = note
        }, authorizedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works in two phases. The first collects the ids of present, checksummed files whose digest
    /// also appears in another archive, ordered by algorithm, digest, archive and case-insensitive
    /// path. That connection is closed before each record is loaded through the inner store. A
    /// record that returns null in between is skipped, so the result can be shorter than the id
    /// list. No writer lock is taken, and scope treatment is not filtered.
    /// </summary>
    public async Task<IReadOnlyList<FileIntegrityRecord>> GetCrossArchiveContentMatchesAsync(CancellationToken cancellationToken)
    {
        var ids = new List<Guid>();
        await using (var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
            await using var command = connection.CreateCommand();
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
                ORDER BY target.current_digest_algorithm, target.current_digest, target.archive_id, target.relative_path COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                ids.Add(Guid.Parse(reader.GetString(0)));
        }
        var matches = new List<FileIntegrityRecord>(ids.Count);
        foreach (var id in ids)
        {
            var record = await _inner.GetFileAsync(id, cancellationToken).ConfigureAwait(false);
            if (record is not null) matches.Add(record);
        }
        return matches;
    }

    /// <summary>
    /// Counts only files that are observed-only, protected, present and Unauthorized in one
    /// archive; an empty id is rejected before any connection opens.
    /// </summary>
    public async Task<int> CountUnauthorizedDuplicateFilesAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_ArchiveWitnessCatalogStore_CountUnauthorizedDuplicateFilesAsync_AnArchiveIdentifierIs_Text), nameof(archiveId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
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
        command.Parameters.AddWithValue("$observed", (int)LocationRole.ObservedOnly);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.Unauthorized);
        // SQLite returns COUNT(*) as a 64-bit integer, which is converted here to int.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        => await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Adds an audit row on the caller's transaction, so the event commits or rolls back with the
    /// change it describes. Null archive or file ids are stored as SQL NULL, and the payload object
    /// is serialized to JSON.
    /// </summary>
    private static async Task InsertAuditEventAsync(SqliteConnection connection, SqliteTransaction transaction, string eventType, Guid? archiveId, Guid? fileId, object payload, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);
            """;
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId is null ? DBNull.Value : archiveId.Value.ToString("D"));
        command.Parameters.AddWithValue("$fileId", fileId is null ? DBNull.Value : fileId.Value.ToString("D"));
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts to UTC before writing the round-trip "O" form, so stored times share a +00:00
    /// offset; an input at +02:00 is shifted back two hours.
    /// </summary>
    private static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

}
