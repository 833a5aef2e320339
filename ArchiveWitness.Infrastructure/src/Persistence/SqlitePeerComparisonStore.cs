/*
 * Builds a peer comparison between the two archives of a link and keeps the result in SQLite
 * tables on one connection, which the returned SqliteComparisonSession then owns.
 * OpenComparisonAsync first maps every in-scope file path of both archives to a mapping ordinal
 * and relative key in sync_paths. It then walks the distinct keys in batches of 500, runs
 * PeerComparisonService.Compare on each batch, and writes the rows to sync_rows. After that it
 * indexes the rows, pairs accepted renames and builds navigation, all in one transaction that is
 * committed before the session is returned. The helpers here write audit rows, convert timestamps,
 * check identifiers and assemble per-file snapshots.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    /// <summary>
    /// Writes one audit row inside the caller's transaction, so the audit entry commits or rolls
    /// back together with the change it records. The caller supplies the event id and a file id,
    /// and both are stored in "D" form. The payload is serialized with default JsonSerializer
    /// settings.
    /// </summary>
    private static async Task InsertAuditEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid eventId,
        string eventType,
        Guid archiveId,
        Guid fileId,
        object payload,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)\r\nVALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);";
        command.Parameters.AddWithValue("$id", eventId.ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a file-less audit row (file_id is always NULL) in the caller's transaction. It
    /// generates a time-ordered version 7 id itself. When archiveId is null, archive_id is stored
    /// as NULL.
    /// </summary>
    private static async Task InsertAuditEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string eventType,
        Guid? archiveId,
        object payload,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)\r\nVALUES ($id, $occurredAtUtc, $eventType, $archiveId, NULL, $payloadJson);";
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a connection through the shared database object with fixed arguments;
    /// OpenComparisonAsync does not use it and passes false as the last argument instead.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        => await _database.OpenConnectionAsync(cancellationToken, null, true).ConfigureAwait(false);

    /// <summary>
    /// Rejects Guid.Empty with an ArgumentException carrying the caller's parameter name; any other
    /// Guid passes.
    /// </summary>
    private static void EnsureIdentifier(Guid id, string parameterName)
    {
        if (id == Guid.Empty)
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_EnsureIdentifier_ANonEmptyIdentifier_Text, false),
                parameterName);
    }

    /// <summary>
    /// Stores timestamps as UTC round-trip text, so any offset becomes +00:00 before writing and
    /// values written this way sort as text in time order.
    /// </summary>
    private static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads back text written by Format; RoundtripKind keeps the stored offset instead of applying
    /// the local time zone.
    /// </summary>
    private static DateTimeOffset Parse(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Runs the whole build on a pool thread. If the token is already cancelled, Task.Run returns a
    /// cancelled task without opening a connection.
    /// </summary>
    public Task<IComparisonSession> OpenComparisonAsync(Guid linkId, CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            SqliteConnection connection = await _database.OpenConnectionAsync(
                cancellationToken,
                null,
                false).ConfigureAwait(false);
            try
            {
                using CancellationTokenRegistration interrupt = cancellationToken.Register(() =>
                    SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
                await SqliteComparisonSession.CreateStorageAsync(connection, cancellationToken).ConfigureAwait(false);
                // Deferred transaction: no lock is taken until the first statement runs. All reads
                // and all temp-table writes below share it, so they form one unit that is
                // committed at the end.
                await using SqliteTransaction transaction = connection.BeginTransaction(true);
                var link = await GetLinkAsync(connection, transaction, linkId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_CompareAsync_ThePeerLinkNo_Text, false));
                var mappings = await GetMappingsAsync(connection, transaction, linkId, cancellationToken).ConfigureAwait(false);
                var left = await GetArchiveAsync(connection, transaction, link.LeftArchiveId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_CompareAsync_TheLeftArchiveNo_Text, false));
                var right = await GetArchiveAsync(connection, transaction, link.RightArchiveId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_CompareAsync_TheRightArchiveNo_Text, false));
                // Mapping prefixes are normalized and validated once here; the same ordered list
                // is used for every file projection below.
                IReadOnlyList<OrderedPathMapping> ordered = OrderedPathMappingPolicy.NormalizeAndValidate(
                    mappings.Select(m => new OrderedPathMapping(m.Id, m.Ordinal, m.LeftPrefix, m.RightPrefix)).ToArray(),
                    nameof(mappings));
                // Full path sets of both archives are read only when some mapping uses shared
                // patterns; otherwise both stay null and each path is projected on its own.
                HashSet<string>? leftPaths = null;
                HashSet<string>? rightPaths = null;
                if (OrderedPathMappingPolicy.HasSharedPatterns(ordered))
                {
                    leftPaths = await ReadMappingPathsAsync(connection, transaction, left.Id, cancellationToken).ConfigureAwait(false);
                    rightPaths = await ReadMappingPathsAsync(connection, transaction, right.Id, cancellationToken).ConfigureAwait(false);
                }
                await using (var names = connection.CreateCommand())
                await using (var insert = connection.CreateCommand())
                {
                    names.Transaction = insert.Transaction = transaction;
                    // Selects non-excluded files of both archives. A file is skipped only when it
                    // is accepted-missing and its path, after backslashes become slashes, starts
                    // with the retired-folder prefix.
                    names.CommandText = """
SELECT id, archive_id, relative_path FROM files
WHERE archive_id IN ($left, $right) AND scope_treatment <> $excluded AND NOT (presence_state=$accepted AND instr(replace(relative_path,'\','/'),'__ARCHIVE_WITNESS_RETIRED__/')=1);
""";
                    names.Parameters.AddWithValue("$left", left.Id.ToString("D"));
                    names.Parameters.AddWithValue("$right", right.Id.ToString("D"));
                    names.Parameters.AddWithValue("$excluded", (int)FileScopeTreatment.Excluded);
                    names.Parameters.AddWithValue("$accepted", (int)PresenceState.AcceptedMissing);
                    insert.CommandText = "INSERT INTO sync_paths VALUES ($id, $ordinal, $key);";
                    insert.Parameters.Add("$id", SqliteType.Text);
                    insert.Parameters.Add("$ordinal", SqliteType.Integer);
                    insert.Parameters.Add("$key", SqliteType.Text);
                    // The insert is prepared once and reused for every row, and only its three
                    // positional parameter values change.
                    insert.Prepare();
                    await using var reader = await names.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The flag is true for files whose archive id equals right.Id. It is
                        // passed to the policy calls, and when set it also swaps the two path
                        // sets, so rightPaths goes in the fourth position and leftPaths in the
                        // fifth.
                        bool leftSide = Guid.Parse(reader.GetString(1)) == right.Id;
                        OrderedPathMappingMatch? match = leftPaths is null
                            ? OrderedPathMappingPolicy.ProjectToRelativeKey(reader.GetString(2), ordered, leftSide)
                            : OrderedPathMappingPolicy.Resolve(
                                reader.GetString(2),
                                ordered,
                                leftSide,
                                leftSide ? rightPaths! : leftPaths,
                                leftSide ? leftPaths! : rightPaths!).Match;
                        // Files that no mapping covers get no sync_paths row and so never appear
                        // in the comparison.
                        if (match is null) continue;
                        insert.Parameters[0].Value = reader.GetString(0);
                        insert.Parameters[1].Value = match.MappingOrdinal;
                        insert.Parameters[2].Value = match.RelativeKey;
                        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                await using (var names = connection.CreateCommand())
                {
                    names.Transaction = transaction;
                    // sync_keys receives one row per distinct (ordinal, path_key) pair in sorted
                    // order, and the second statement returns how many were stored.
                    names.CommandText = "INSERT INTO sync_keys(ordinal, path_key) SELECT DISTINCT ordinal, path_key FROM sync_paths ORDER BY ordinal, path_key; SELECT COUNT(*) FROM sync_keys;";
                    object? countValue = await names.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    long keyCount = Convert.ToInt64(countValue);
                    const long batchSize = 500;
                    // Walks sync_keys ids in fixed windows and treats them as running from 1 to
                    // keyCount. For example, 1200 keys give windows 1–500, 501–1000 and 1001–1500,
                    // and the last window simply matches fewer ids.
                    for (long first = 1; first <= keyCount; first += batchSize)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Collects every file id from either archive whose key falls in this
                        // window, so both sides of a key are always compared in the same batch.
                        var ids = new List<Guid>();
                        await using (var insert = connection.CreateCommand())
                        {
                            insert.Transaction = transaction;
                            insert.CommandText = """
SELECT p.file_id FROM sync_keys k JOIN sync_paths p ON p.ordinal = k.ordinal AND p.path_key = k.path_key
WHERE k.id BETWEEN $first AND $last;
""";
                            insert.Parameters.AddWithValue("$first", first);
                            insert.Parameters.AddWithValue("$last", first + batchSize - 1);
                            await using var reader = await insert.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                ids.Add(Guid.Parse(reader.GetString(0)));
                        }
                        IReadOnlyList<PeerCatalogFileSnapshot> leftFiles = await GetArchiveFilesAsync(
                            connection, transaction, left.Id, cancellationToken, ids, false).ConfigureAwait(false);
                        IReadOnlyList<PeerCatalogFileSnapshot> rightFiles = await GetArchiveFilesAsync(
                            connection, transaction, right.Id, cancellationToken, ids, false).ConfigureAwait(false);
                        IReadOnlyList<PeerDuplicateRelationshipSnapshot> duplicates = await GetDuplicateRelationshipsAsync(
                            connection, transaction, left.Id, right.Id, cancellationToken, ids).ConfigureAwait(false);
                        // Duplicate relationships may point at source files outside this batch;
                        // those sources are loaded separately from both archives so Compare can
                        // resolve them.
                        Guid[] sourceIds = duplicates.Select(duplicate => duplicate.SourceFileId).Except(ids).Distinct().ToArray();
                        var sources = new List<PeerCatalogFileSnapshot>();
                        if (sourceIds.Length != 0)
                        {
                            sources.AddRange(await GetArchiveFilesAsync(
                                connection, transaction, left.Id, cancellationToken, sourceIds, false).ConfigureAwait(false));
                            sources.AddRange(await GetArchiveFilesAsync(
                                connection, transaction, right.Id, cancellationToken, sourceIds, false).ConfigureAwait(false));
                        }
                        // Each batch is compared on its own, so memory use follows the batch size
                        // rather than the archive size.
                        var result = PeerComparisonService.Compare(
                            link, left, right, mappings, leftFiles, rightFiles, duplicates,
                            null, sources, true,
                            leftPaths, rightPaths);
                        await using (var rows = SqliteComparisonSession.CreateRowCommand(
                            connection,
                            transaction,
                            false))
                        {
                            foreach (ComparisonRow row in result.Rows)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // RowValues must return values in the same order as the parameters
                                // created by CreateRowCommand, because they are assigned by index.
                                object?[] values = SqliteComparisonSession.RowValues(row);
                                for (int index = 0; index < values.Length; index++)
                                    rows.Parameters[index].Value = values[index];
                                await rows.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                }
                await using (var names = connection.CreateCommand())
                {
                    names.Transaction = transaction;
                    // Indexes are created only after all rows are inserted, so the bulk insert
                    // does not have to maintain them. The fold indexes call sync_fold, so that
                    // function must be registered on this connection before this statement runs.
                    names.CommandText = """
CREATE INDEX temp.ix_sync_left ON sync_rows(left_path, id); CREATE INDEX temp.ix_sync_right ON sync_rows(right_path, id); CREATE INDEX temp.ix_sync_left_fold ON sync_rows(sync_fold(left_path)); CREATE INDEX temp.ix_sync_right_fold ON sync_rows(sync_fold(right_path));
""";
                    await names.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                // Rename pairing and navigation indexing run after the indexes exist and inside
                // the same transaction, before the commit.
                await PairAcceptedRenamesAsync(connection, transaction, link, cancellationToken).ConfigureAwait(false);
                await SqliteComparisonSession.IndexNavigationAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // The row count is read after the commit on the same connection, and the session
                // receives that connection together with the link's sync settings.
                await using (var names = connection.CreateCommand())
                {
                    names.CommandText = "SELECT COUNT(*) FROM sync_rows;";
                    object? row = await names.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    long keyCount = Convert.ToInt64(row);
                    return (IComparisonSession)new SqliteComparisonSession(
                        connection, link.Id, keyCount, link.SyncMode, link.SyncMaster, link.SyncArchiveStatus);
                }
            }
            catch
            {
                // On any failure the connection is disposed here, because only a successfully
                // created session takes ownership of it.
                await connection.DisposeAsync().ConfigureAwait(false);
                // If the token was cancelled, any failure, such as an interrupted SQLite
                // statement, is rethrown as OperationCanceledException; otherwise the original
                // exception is rethrown unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }, cancellationToken);

    /// <summary>
    /// Returns the normalized relative paths of one archive's non-excluded files for shared-pattern
    /// mapping. The set ignores case, so paths that differ only in letter case collapse to one
    /// entry.
    /// </summary>
    private static async Task<HashSet<string>> ReadMappingPathsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid archiveId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // char(92) is a backslash; unlike the file query in OpenComparisonAsync, this skips every
        // path under the retired-folder prefix whatever its presence state.
        command.CommandText = "SELECT relative_path FROM files WHERE archive_id=$archive AND scope_treatment<>$excluded AND instr(replace(relative_path,char(92),'/'),'__ARCHIVE_WITNESS_RETIRED__/')<>1;";
        command.Parameters.AddWithValue("$archive", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$excluded", (int)FileScopeTreatment.Excluded);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            paths.Add(OrderedPathMappingPolicy.NormalizeRelativePath(reader.GetString(0)));
        return paths;
    }

    /// <summary>
    /// Collects one catalog file's fields while its rows are read. The caller fills the digest
    /// dictionaries, Media and AcceptedPreviousPaths, and then calls Build.
    /// </summary>
    private sealed class PeerFileBuilder
    {
        /// <summary>
        /// Kept private because these values are only used to capture sync evidence in Build and
        /// are not exposed as properties.
        /// </summary>
        private readonly ArchiveFileRole _fileRole;
        private readonly MediaState _mediaState;
        private readonly long _size;
        private readonly DateTimeOffset _modified;

        public PeerFileBuilder(
            Guid fileId,
            Guid archiveId,
            string relativePath,
            LocationRole locationRole,
            FileScopeTreatment scopeTreatment,
            PresenceState presenceState,
            ChecksumState checksumState,
            VerificationRequirement verificationRequirement,
            DateTimeOffset? lastVerifiedAtUtc,
            ArchiveFileRole fileRole,
            MediaState mediaState,
            long size,
            DateTimeOffset modified)
        {
            _fileRole = fileRole;
            _mediaState = mediaState;
            _size = size;
            _modified = modified;
            FileId = fileId;
            ArchiveId = archiveId;
            RelativePath = relativePath;
            LocationRole = locationRole;
            ScopeTreatment = scopeTreatment;
            PresenceState = presenceState;
            ChecksumState = checksumState;
            VerificationRequirement = verificationRequirement;
            LastVerifiedAtUtc = lastVerifiedAtUtc;
            CurrentDigests = new Dictionary<FileDigestAlgorithm, string>();
            ActiveReferences = new Dictionary<FileDigestAlgorithm, string>();
            AcceptedPreviousPaths = new List<string>();
        }

        public Guid FileId { get; }

        public Guid ArchiveId { get; }

        public string RelativePath { get; }

        public LocationRole LocationRole { get; }

        public FileScopeTreatment ScopeTreatment { get; }

        public PresenceState PresenceState { get; }

        public ChecksumState ChecksumState { get; }

        public VerificationRequirement VerificationRequirement { get; }

        public DateTimeOffset? LastVerifiedAtUtc { get; }

        public Dictionary<FileDigestAlgorithm, string> CurrentDigests { get; }

        public Dictionary<FileDigestAlgorithm, string> ActiveReferences { get; }

        /// <summary>
        /// Optional media validation evidence; it is passed to the evidence capture and may stay
        /// null.
        /// </summary>
        public MediaValidationEvidence? Media { get; set; }

        public List<string> AcceptedPreviousPaths { get; }

        /// <summary>
        /// Copies both digest dictionaries so later changes to the builder do not alter the
        /// snapshot. Media state counts only for a present file whose verification requirement is
        /// Current, and any other file reports NotChecked. Previous paths are de-duplicated without
        /// regard to case, so "A/x" and "a/X" keep only the first.
        /// </summary>
        public PeerCatalogFileSnapshot Build()
            => new(
                FileId,
                ArchiveId,
                RelativePath,
                LocationRole,
                ScopeTreatment,
                PresenceState,
                ChecksumState,
                VerificationRequirement,
                LastVerifiedAtUtc,
                new Dictionary<FileDigestAlgorithm, string>(CurrentDigests),
                new Dictionary<FileDigestAlgorithm, string>(ActiveReferences),
                ArchiveSyncEvidencePolicy.Capture(
                    _fileRole,
                    PresenceState == PresenceState.Present && VerificationRequirement == VerificationRequirement.Current
                        ? _mediaState
                        : MediaState.NotChecked,
                    _size,
                    _modified,
                    CurrentDigests.Select(pair => new FileDigestValue(pair.Key, pair.Value)).ToArray(),
                    Media),
                AcceptedPreviousPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }
}
