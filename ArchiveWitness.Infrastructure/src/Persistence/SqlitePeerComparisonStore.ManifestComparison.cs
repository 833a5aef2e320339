/*
 * Builds a stored manifest comparison by projecting each checksum manifest entry through the
 * profile's ordered path mappings onto an archive-relative comparison path and grouping entries
 * that land on the same path. Those paths are merged with the archive's file rows into a temporary
 * name table. The table is then walked in path order, one page at a time, and each name becomes
 * one comparison row whose final status comes from ManifestComparisonPolicy. All work after
 * storage creation runs in one deferred transaction on a single connection, which the returned
 * SqliteComparisonSession keeps open. On failure, that connection is disposed before the exception
 * is rethrown.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    /// <summary>
    /// Returns a session over the connection this call opens, with the count of rows written. The
    /// connection is not closed on success, so its lifetime passes to the session.
    /// </summary>
    public async Task<IComparisonSession> OpenManifestComparisonAsync(
        ManifestImportProfile profile,
        IReadOnlyList<ChecksumManifestEntry> entries,
        CancellationToken cancellationToken,
        FileScopePolicy? fileScope = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(entries);
        // Mappings are validated before any connection exists, so a bad mapping throws with
        // nothing to clean up.
        var mappings = OrderedPathMappingPolicy.NormalizeAndValidate(profile.Mappings, "mappings");
        // The connection is opened outside the try, so a failed open has no connection for the
        // catch to dispose.
        SqliteConnection? connection = await _database.OpenConnectionAsync(cancellationToken, null, false).ConfigureAwait(false);
        try
        {
            // Shared patterns need both sides' name sets to resolve, so the manifest and archive
            // sets are built only in that case; otherwise each entry is projected directly and
            // treated as unambiguous.
            var shared = OrderedPathMappingPolicy.HasSharedPatterns(mappings);
            var manifestNames = shared ? entries.Select(static entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            HashSet<string>? archiveNames = null;
            if (shared)
            {
                archiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using SqliteCommand query = connection.CreateCommand();
                // Accepted-missing files are left out, so a file already accepted as removed is
                // not offered as an archive name while resolving mappings.
                query.CommandText = "SELECT relative_path FROM files WHERE archive_id=$archive AND presence_state<>$acceptedMissing;";
                query.Parameters.AddWithValue("$archive", profile.ArchiveId.ToString("D"));
                query.Parameters.AddWithValue("$acceptedMissing", (int)PresenceState.AcceptedMissing);
                await using SqliteDataReader archiveRows = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await archiveRows.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Archive paths are normalized the same way as mapped paths, so they compare
                    // equal in the case-insensitive set.
                    archiveNames.Add(OrderedPathMappingPolicy.NormalizeRelativePath(archiveRows.GetString(0)));
                }
            }
            // Groups are keyed case-insensitively, so two entries whose mapped paths differ only
            // in case share one group and one comparison row.
            var comparisonGroups = new Dictionary<string, List<ChecksumManifestEntry>>(StringComparer.OrdinalIgnoreCase);
            var ambiguousComparisonPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ChecksumManifestEntry entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                OrderedPathMappingResolution resolution = shared
                    ? OrderedPathMappingPolicy.Resolve(entry.SourceRelativePath, mappings, false, manifestNames!, archiveNames!)
                    : new(OrderedPathMappingPolicy.ProjectToRelativeKey(entry.SourceRelativePath, mappings, false), false);
                // An entry that no mapping matched keeps its own RelativePath. Slashes become the
                // platform separator, the same form used for counterpart paths and for the $paths
                // list.
                var comparisonPath = OrderedPathMappingPolicy.NormalizeRelativePath(resolution.Match?.MappedPath ?? entry.RelativePath).Replace('/', Path.DirectorySeparatorChar);
                if (resolution.IsAmbiguous)
                {
                    ambiguousComparisonPaths.Add(comparisonPath);
                }
                // Counterpart paths of an ambiguous resolution are flagged too, so every path in
                // the conflict is reported, not just this entry's.
                if (resolution.AmbiguousCounterpartPaths is { } counterparts)
                {
                    ambiguousComparisonPaths.UnionWith(counterparts.Select(static path => path.Replace('/', Path.DirectorySeparatorChar)));
                }
                if (!comparisonGroups.TryGetValue(comparisonPath, out List<ChecksumManifestEntry>? group))
                {
                    comparisonGroups[comparisonPath] = group = [];
                }
                // The stored copy carries the comparison path as RelativePath and keeps the
                // manifest's source path in OriginalRelativePath for the left side of the row.
                group.Add(entry with { RelativePath = comparisonPath, OriginalRelativePath = entry.SourceRelativePath });
            }
            using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
            await SqliteComparisonSession.CreateStorageAsync(connection, cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: true);
            string? lastPath;
            long ordinal;
            await using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Merge order matters. Live archive files go in first, skipping scope-excluded
                // ones unless the manifest names them. Accepted-missing files with a timestamp go
                // in next, and only where the manifest names them. Bare manifest paths go in last.
                // Because path is the primary key under PATH collation, INSERT OR IGNORE lets a
                // live file win over a removal record, and either win over a bare manifest path.
                command.CommandText = """
                    CREATE TEMP TABLE manifest_names(path TEXT PRIMARY KEY COLLATE PATH, file_id TEXT, removal_id TEXT, removed_at TEXT);
                    CREATE TEMP TABLE manifest_mapped_paths(path TEXT PRIMARY KEY COLLATE PATH);
                    INSERT INTO manifest_mapped_paths SELECT value FROM json_each($paths);
                    INSERT INTO manifest_names(path,file_id) SELECT relative_path,id FROM files WHERE archive_id=$archive
                        AND presence_state<>$acceptedMissing
                        AND (scope_treatment<>$excluded OR relative_path COLLATE PATH IN (SELECT path FROM manifest_mapped_paths));
                    INSERT OR IGNORE INTO manifest_names(path,removal_id,removed_at)
                        SELECT relative_path,id,accepted_missing_at_utc FROM files WHERE archive_id=$archive
                        AND presence_state=$acceptedMissing AND accepted_missing_at_utc IS NOT NULL
                        AND relative_path COLLATE PATH IN (SELECT path FROM manifest_mapped_paths);
                    INSERT OR IGNORE INTO manifest_names(path) SELECT path FROM manifest_mapped_paths;
                    DROP TABLE manifest_mapped_paths;
                    """;
                command.Parameters.AddWithValue("$archive", profile.ArchiveId.ToString("D"));
                command.Parameters.AddWithValue("$excluded", (int)FileScopeTreatment.Excluded);
                // The comparison paths are sent as one JSON array and unpacked by json_each in the
                // script.
                command.Parameters.AddWithValue("$paths", JsonSerializer.Serialize(comparisonGroups.Keys));
                command.Parameters.AddWithValue("$acceptedMissing", (int)PresenceState.AcceptedMissing);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Keyset paging starts before every path and resumes after the last path read. For
            // example, 600 names are read as pages of 256, 256 and 88, and then an empty page ends
            // the loop. Paths are unique keys, so no row is skipped or repeated.
            lastPath = "";
            ordinal = 0;
            while (true)
            {
                var names = new List<(string Path, Guid? FileId, ManifestAcceptedRemoval? Removal)>();
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT path,file_id,removal_id,removed_at FROM manifest_names WHERE path>$after COLLATE PATH ORDER BY path COLLATE PATH LIMIT 256;";
                    command.Parameters.AddWithValue("$after", lastPath!);
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // file_id is null for removal records and manifest-only paths; removal_id
                        // is set only for accepted-missing files.
                        names.Add((reader.GetString(0), reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1)),
                            reader.IsDBNull(2) ? null : new ManifestAcceptedRemoval(Guid.Parse(reader.GetString(2)), Parse(reader.GetString(3)))));
                    }
                }
                if (names.Count == 0)
                {
                    break;
                }
                lastPath = names[^1].Path;
                // Snapshots are loaded in one batch per page and only for file-backed names. A
                // file that the retained-only lookup does not return leaves the right side null.
                Guid[] fileIds = names.Where(static name => name.FileId is not null).Select(static name => name.FileId!.Value).ToArray();
                IReadOnlyList<PeerCatalogFileSnapshot> archiveFiles = fileIds.Length == 0
                    ? []
                    : await GetArchiveFilesAsync(connection, transaction, profile.ArchiveId, cancellationToken, fileIds, retainedOnly: true).ConfigureAwait(false);
                var archiveFilesById = archiveFiles.ToDictionary(static file => file.FileId);
                // One prepared row command serves the whole page, and only its parameter values
                // change per row.
                await using SqliteCommand row = SqliteComparisonSession.CreateRowCommand(connection, transaction);
                foreach ((string path, Guid? fileId, ManifestAcceptedRemoval? acceptedRemoval) in names)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PeerCatalogFileSnapshot? right = fileId is not null ? archiveFilesById.GetValueOrDefault(fileId.Value) : null;
                    // Archive-only names have no group and so get an empty match list.
                    ChecksumManifestEntry[] matches = comparisonGroups.TryGetValue(path, out List<ChecksumManifestEntry>? group)
                        ? group.ToArray()
                        : [];
                    // The row is challenged when its path was flagged ambiguous, when its entries'
                    // paths differ, or when two entries share an algorithm. Two SHA-256 lines for
                    // one path are challenged, while one MD5 and one SHA-256 line are not.
                    var duplicateChallenge = ambiguousComparisonPaths.Contains(path) || matches.Select(static entry => entry.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any() || matches.GroupBy(static entry => entry.Algorithm).Any(static group => group.Count() > 1);
                    // CheckTimeUtc is checked per row, so a missing check time throws only once a
                    // name is reached. Scope comes from the archive file when there is one,
                    // otherwise from the given or default policy applied to the path.
                    var evidence = new ManifestComparisonEvidence(
                        matches,
                        profile.Mode,
                        profile.Coverage,
                        profile.CheckTimeUtc ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_Manifest_OpenManifestComparisonAsync_ConfirmTheChecksumFile_Text)),
                        duplicateChallenge,
                        right?.ScopeTreatment ?? (fileScope ?? FileScopePolicy.Default).Evaluate(path),
                        acceptedRemoval);
                    // The preliminary status is chosen in order: conflict, then missing on right,
                    // then missing on left, then needs verification. The policy reads it to make
                    // its decision.
                    ComparisonRow comparison = new(
                        profile.Id,
                        0,
                        path,
                        new(PeerComparisonSideKind.Left, matches.FirstOrDefault()?.SourceRelativePath ?? "", null),
                        new(PeerComparisonSideKind.Right, right?.RelativePath ?? "", right),
                        duplicateChallenge ? PeerComparisonStatus.MappingConflict : right is null ? PeerComparisonStatus.MissingOnRight : matches.Length == 0 ? PeerComparisonStatus.MissingOnLeft : PeerComparisonStatus.NeedsVerification,
                        [],
                        "",
                        null,
                        null,
                        evidence);
                    // The policy returns status text, which is mapped back to an enum. For
                    // "Missing" and "Unexpected", the side depends on whether an archive file
                    // exists. Any unrecognised text becomes NeedsVerification.
                    ManifestComparisonDecision decision = ManifestComparisonPolicy.Evaluate(comparison);
                    object?[] values = SqliteComparisonSession.RowValues(comparison with
                    {
                        Status = decision.Status switch
                        {
                            "Match" => PeerComparisonStatus.Matching,
                            "Mismatch" => PeerComparisonStatus.Differing,
                            "Missing" when right is null => PeerComparisonStatus.MissingOnRight,
                            "Missing" => PeerComparisonStatus.MissingOnLeft,
                            "Missing - Previously removed" => PeerComparisonStatus.MissingOnRight,
                            "Missing from Archive" => PeerComparisonStatus.MissingOnRight,
                            "Unexpected" when right is null => PeerComparisonStatus.MissingOnRight,
                            "Unexpected" => PeerComparisonStatus.MissingOnLeft,
                            "Unexpected & Not Found" => PeerComparisonStatus.MissingOnLeft,
                            "Review" => PeerComparisonStatus.MappingConflict,
                            "Missing from Manifest" => PeerComparisonStatus.MissingOnLeft,
                            _ => PeerComparisonStatus.NeedsVerification
                        }
                    }, decision);
                    // Values are assigned by position, so RowValues must produce them in the same
                    // order as CreateRowCommand's parameters.
                    for (var index = 0; index < values.Length; ++index)
                    {
                        row.Parameters[index].Value = values[index];
                    }
                    await row.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // The running count becomes the row count handed to the session.
                    ++ordinal;
                }
            }
            await using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Indexes are built after all inserts, in the temp schema, so the inserts run
                // without maintaining them. Each index pairs a lookup column with id.
                command.CommandText = "CREATE INDEX temp.ix_manifest_left ON sync_rows(left_path,id); CREATE INDEX temp.ix_manifest_right ON sync_rows(right_path,id); CREATE INDEX temp.ix_manifest_comparison ON sync_rows(comparison,id);";
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await SqliteComparisonSession.IndexNavigationAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            return new SqliteComparisonSession(connection, profile.Id, ordinal, ArchiveSyncMode.Mirror, PeerComparisonSideKind.Left);
        }
        catch (Exception exception)
        {
            // The connection is disposed first. A pending cancellation then surfaces as a
            // cancellation exception instead of, for example, the error raised by the interrupt.
            // Any other exception is rethrown with its original stack trace.
            await connection.DisposeAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }
}
