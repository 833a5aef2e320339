using System.Collections;
using System.Data;
using System.IO.Compression;
using ArchiveWitness.Core.Abstractions;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Security;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// Builds a removal plan in temp tables on a dedicated connection that the returned plan keeps
    /// open. With entireFolder it walks the folder itself. Otherwise every path comes from
    /// matchingPaths, which must then be non-null. On any failure the connection is disposed before
    /// rethrowing.
    /// </summary>
    public async Task<IArchiveRemovalPlan> PlanRemovalAsync(ArchiveReference archive, string folder, bool entireFolder, IAsyncEnumerable<string>? matchingPaths, CancellationToken cancellationToken = default)
    {
        var root = ArchiveWitness.Infrastructure.Files.TransactionalControlledArchiveWriteService.ValidateRemovalPath(archive, folder);
        // The removal root must exist on disk before any connection is opened.
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogTemporaryDirectoryConflict, false));
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Catalog paths and walked paths are compared through this key: backslashes become
            // forward slashes and the text is upper-cased invariantly. "a\B.jpg" and "A/b.JPG"
            // both give "A/B.JPG".
            connection.CreateFunction<string, string>("removal_key", path => path.Replace('\\', '/').ToUpperInvariant(), isDeterministic: true);
            await using var create = connection.CreateCommand();
            // Temp tables are local to this connection, so the plan is only valid while this
            // connection stays open. The catalog snapshot leaves out rows in the
            // accepted-synchronized state.
            create.CommandText =
                """
                PRAGMA temp_store = FILE;
                CREATE TEMP TABLE removal_plan(path TEXT PRIMARY KEY, directory INTEGER, size INTEGER, modified TEXT, file_id TEXT);
                CREATE TEMP TABLE removal_catalog(path TEXT PRIMARY KEY, id TEXT);
                INSERT INTO removal_catalog SELECT removal_key(relative_path), id FROM files
                WHERE archive_id = $archive AND presence_state <> $accepted;
                """;
            create.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
            create.Parameters.AddWithValue("$accepted", (int)VisiblePhysicalPresenceState.AcceptedSynchronized);
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await using var insert = connection.CreateCommand();
            // INSERT OR IGNORE keeps the first row for a path, so a duplicate from matchingPaths
            // is counted once. Directories never get a file_id. A file absent from the catalog
            // gets NULL.
            insert.CommandText = "INSERT OR IGNORE INTO removal_plan VALUES ($path, $directory, $size, $modified,\r\n    CASE WHEN $directory=1 THEN NULL ELSE (SELECT id FROM removal_catalog WHERE path = removal_key($path)) END);";
            insert.Parameters.Add("$path", SqliteType.Text);
            insert.Parameters.Add("$directory", SqliteType.Integer);
            insert.Parameters.Add("$size", SqliteType.Integer);
            insert.Parameters.Add("$modified", SqliteType.Text);
            // Prepared once and reused with new parameter values for every path added below.
            insert.Prepare();

            // Every path is checked again relative to the archive root before it is recorded.
            // Directories store size 0 and no modified time, so they add nothing to the byte
            // total.
            async Task AddAsync(string path, bool directory)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(archive.RootPath, path);
                ArchiveWitness.Infrastructure.Files.TransactionalControlledArchiveWriteService.ValidateRemovalPath(archive, relative);
                var info = new FileInfo(path);
                insert.Parameters[0].Value = relative;
                insert.Parameters[1].Value = directory;
                insert.Parameters[2].Value = directory ? 0L : info.Length;
                insert.Parameters[3].Value = directory ? DBNull.Value : Format(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (entireFolder)
            {
                // Explicit stack instead of recursion, so deep trees cannot overflow the call
                // stack. The root itself is recorded as a directory first.
                var pending = new Stack<string>(); pending.Push(root);
                while (pending.TryPop(out var current))
                {
                    await AddAsync(current, true).ConfigureAwait(false);
                    foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(archive.RootPath, entry);
                        // Children are validated before descending, so an invalid entry stops the
                        // walk before anything below it is queued.
                        ArchiveWitness.Infrastructure.Files.TransactionalControlledArchiveWriteService.ValidateRemovalPath(archive, relative);
                        if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) pending.Push(entry);
                        else await AddAsync(entry, false).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                if (matchingPaths == null) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogInvalidMaterializedState, false));
                await foreach (var path in matchingPaths.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    var absolute = ArchiveWitness.Infrastructure.Files.TransactionalControlledArchiveWriteService.ValidateRemovalPath(archive, path);
                    // Each matched path must resolve inside the chosen folder, not merely inside
                    // the archive. "..", "../x" and rooted results are rejected.
                    var rel = Path.GetRelativePath(root, absolute);
                    if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogRemovalPathOutsideArchive, false));
                    // In this mode only files are accepted. Directories can enter the plan only
                    // through the entireFolder walk.
                    if ((File.GetAttributes(absolute) & FileAttributes.Directory) != 0) throw new IOException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogRemovalPlanIsDirectory, false));
                    await AddAsync(absolute, false).ConfigureAwait(false);
                }
            }

            await using var read = connection.CreateCommand();
            // SUM over an empty table is NULL, so COALESCE turns every count into 0. An empty plan
            // reports 0 files, 0 bytes and 0 directories.
            read.CommandText = "SELECT COALESCE(SUM(directory = 0),0), COALESCE(SUM(size),0), COALESCE(SUM(directory = 1),0) FROM removal_plan;";
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            return new RemovalPlan(_database, connection, archive, folder, entireFolder, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Reopens a plan without walking the disk, so all counts are zero. At least one accepted
    /// catalog row must equal the folder or lie under "folder/". The LIKE pattern escapes with a
    /// backslash.
    /// </summary>
    public async Task<IArchiveRemovalPlan> OpenRemovalPlanAsync(ArchiveReference archive, string folder, bool entireFolder, CancellationToken cancellationToken = default)
    {
        var root = ArchiveWitness.Infrastructure.Files.TransactionalControlledArchiveWriteService.ValidateRemovalPath(archive, folder);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var presence = connection.CreateCommand();
            presence.CommandText = "SELECT COUNT(*) FROM files WHERE archive_id=$archive AND presence_state=$accepted AND (relative_path=$folder OR relative_path LIKE $prefix ESCAPE '\\');";
            presence.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
            presence.Parameters.AddWithValue("$accepted", (int)VisiblePhysicalPresenceState.AcceptedSynchronized);
            presence.Parameters.AddWithValue("$folder", folder);
            presence.Parameters.AddWithValue("$prefix", folder + "/%");
            if ((long)(await presence.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L) == 0L)
                throw new IOException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogRemovalPlanMismatch, false));
            return new RemovalPlan(_database, connection, archive, folder, entireFolder, 0L, 0L, 0L);
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Indexes the whole destination tree into a temp table, then queues source rows whose category
    /// and flag ask for a copy. The returned plan keeps this connection open.
    /// </summary>
    public async Task<IArchiveSyncCopyPlan> PlanCopyAsync(ArchiveReference sourceArchive, ArchiveReference destinationArchive, IAsyncEnumerable<SynchronizationDifferenceRow> rows, bool makeCopyWhenDateDiffers, bool makeCopyWhenMissing, CancellationToken cancellationToken = default)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var create = connection.CreateCommand();
            // The final INSERT copies nothing because of WHERE 0. It runs the copy_plan column
            // list against files once, before any rows are added.
            create.CommandText =
                """
                PRAGMA temp_store = FILE;
                CREATE TEMP TABLE copy_destination(path TEXT PRIMARY KEY, directory INTEGER NOT NULL, size INTEGER, modified TEXT);
                CREATE TEMP TABLE copy_plan(
                    id TEXT PRIMARY KEY, relative_path TEXT NOT NULL UNIQUE, name TEXT NOT NULL, extension TEXT,
                    type_family INTEGER NOT NULL, size INTEGER NOT NULL, modified TEXT NOT NULL, classification INTEGER NOT NULL,
                    xmp_companion INTEGER NOT NULL, xmp_size INTEGER, blake3 TEXT NOT NULL);
                INSERT INTO copy_plan SELECT id || '-sync-copy', relative_path, name, extension, type_family, size, modified,
                    0, 0, NULL, blake3 FROM files WHERE 0;
                """;
            await create.ExecuteNonQueryAsync(cancellationToken);
            await using var destination = connection.CreateCommand();
            destination.CommandText = "INSERT OR REPLACE INTO copy_destination VALUES (?,?,?,?);";
            destination.Parameters.Add("", SqliteType.Text);
            destination.Parameters.Add("", SqliteType.Integer);
            destination.Parameters.Add("", SqliteType.Integer);
            destination.Parameters.Add("", SqliteType.Text);
            await destination.PrepareAsync(cancellationToken);
            async Task IndexAsync(ArchiveReference archive, string path, bool directory)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = ValidatePlanPath(archive, Path.GetRelativePath(archive.RootPath, path));
                var info = new FileInfo(path);
                destination.Parameters[0].Value = relative; destination.Parameters[1].Value = directory;
                destination.Parameters[2].Value = directory ? DBNull.Value : info.Length;
                destination.Parameters[3].Value = directory ? DBNull.Value : Format(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
                await destination.ExecuteNonQueryAsync(cancellationToken);
            }
            // Walks the destination with an explicit stack and records every directory and
            // non-specification file. Paths pass through ValidatePlanPath.
            var pending = new Stack<string>(); pending.Push(destinationArchive.RootPath);
            while (pending.TryPop(out var dir))
            {
                await IndexAsync(destinationArchive, dir, true);
                foreach (var child in Directory.EnumerateFileSystemEntries(dir))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ((File.GetAttributes(child) & FileAttributes.Directory) != 0) pending.Push(child);
                    else if (!IsSpecification(child)) await IndexAsync(destinationArchive, child, false);
                }
            }
            Microsoft.Data.Sqlite.SqliteCommand? insertPlan = null;
            try
            {
            await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // Only Missing and DifferentModified rows can be copied, each behind its own flag.
                // Rows without a LeftId are skipped.
                var copy = row.Category == SynchronizationDifferenceCategory.Missing
                    ? makeCopyWhenMissing
                    : row.Category == SynchronizationDifferenceCategory.DifferentModified
                        ? makeCopyWhenDateDiffers
                        : false;
                if (!copy || row.LeftId is null) continue;
                insertPlan ??= connection.CreateCommand();
                // A row is queued only when the destination has no file size at that exact
                // relative path. Directories store NULL size, so a directory at that path does not
                // block it. Plan ids get a "-sync-copy" suffix so they do not collide with the
                // source ids.
                insertPlan.CommandText = "INSERT OR IGNORE INTO copy_plan SELECT id || '-sync-copy', relative_path, name, extension,\r\n    type_family, size, modified, classification, xmp_companion, xmp_size, blake3 FROM files\r\n    WHERE id=$id AND archive_id=$archive\r\nAND (SELECT size FROM copy_destination WHERE path=files.relative_path) IS NULL;";
                insertPlan.Parameters.Clear();
                insertPlan.Parameters.AddWithValue("$id", row.LeftId);
                insertPlan.Parameters.AddWithValue("$archive", sourceArchive.Id.ToString("D"));
                await insertPlan.ExecuteNonQueryAsync(cancellationToken);
                // When the destination side also has an id, a creation conflict keyed by both ids
                // is indexed.
                if (row.RightId != null)
                    IndexConflict(connection, "creation:" + row.LeftId + ":" + row.RightId, row.LeftId, row.RightId, "sync-copy", destinationArchive.RootPath, destinationArchive.Id.ToString("D"), sourceArchive.RootPath, sourceArchive.Id.ToString("D"));
            }
            }
            finally { if (insertPlan != null) insertPlan.DisposeAsync().GetAwaiter().GetResult(); }
            await using var summary = connection.CreateCommand();
            summary.CommandText = "SELECT COALESCE(SUM(size),0), COALESCE(SUM(xmp_companion=1),0), COALESCE(SUM(xmp_size),0) FROM copy_plan;";
            await using var reader = await summary.ExecuteReaderAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            // The third value adds the companion count to the summed xmp sizes. For example, 2
            // companions with xmp sizes 100 and 50 give 152.
            return new SyncCopyPlan(_database, connection, sourceArchive, destinationArchive, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2) + reader.GetInt64(1));
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Hashes every file entry of the zip, matches each entry to an existing accepted catalog file
    /// by digest and length, and records the result in temp tables. Entries with an empty Name,
    /// such as directory entries, are skipped.
    /// </summary>
    public async Task<IManifestImportPlan> PlanImportAsync(ArchiveReference archive, string manifestPath, bool verifyMd5, bool synchronize, CancellationToken cancellationToken = default)
    {
        using var zip = ZipFile.OpenRead(manifestPath);
        var sourceByPath = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
        {
            // Rooted names and any "." or ".." segment reject the whole manifest before the
            // database is touched.
            if (Path.IsPathRooted(entry.FullName) || entry.FullName.Split('/', '\\').Any(p => p == ".." || p == "."))
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogManifestPathOutsideArchive, false));
            // A later entry with the same normalised name replaces an earlier one in the
            // dictionary.
            sourceByPath[entry.FullName.Replace('/', Path.DirectorySeparatorChar)] = entry;
        }
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            connection.CreateFunction<string, string>("import_key", path => path.Replace('\\', '/').ToUpperInvariant(), isDeterministic: true);
            await using (var create = connection.CreateCommand())
            {
                create.CommandText =
                    """
                    PRAGMA temp_store = FILE;
                    CREATE TEMP TABLE import_existing(path TEXT PRIMARY KEY, id TEXT NOT NULL, relative_path TEXT NOT NULL, size INTEGER NOT NULL);
                    CREATE TEMP TABLE import_plan(source_path TEXT PRIMARY KEY, target_id TEXT NOT NULL UNIQUE, target_path TEXT NOT NULL UNIQUE, size INTEGER NOT NULL, blake3 TEXT NOT NULL, md5 TEXT, matched INTEGER NOT NULL);
                    INSERT INTO import_existing SELECT import_key(relative_path), id, relative_path, size FROM files WHERE archive_id=$archive AND presence_state=$accepted;
                    """;
                create.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
                create.Parameters.AddWithValue("$accepted", (int)VisiblePhysicalPresenceState.AcceptedSynchronized);
                await create.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var source in sourceByPath.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Directory entries and any non-regular Unix file type are rejected. A type of 0
                // is allowed.
                if ((source.ExternalAttributes & 0x40000000) != 0 || (((UnixFileTypes)(source.ExternalAttributes >> 16)) & UnixFileTypes.TypeMask) is not (0 or UnixFileTypes.RegularFile))
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogModeFourInputNotRegularFile, false));
                await using var read = source.Open(); using var sha = System.Security.Cryptography.SHA256.Create(); using var md5 = verifyMd5 ? System.Security.Cryptography.MD5.Create() : null;
                for (long position = 0; position < source.Length;)
                {
                    // Reads in chunks of at most 1 MiB (1 << 20 bytes). For example, a 2.5 MiB
                    // entry is read as 1 MiB, 1 MiB, then 0.5 MiB. A short read throws instead of
                    // hashing a partial stream.
                    var chunkLength = (int)Math.Min(1 << 20, source.Length - position);
                    var bytes = new byte[chunkLength];
                    if (await read.ReadAsync(bytes, cancellationToken) != chunkLength) throw new EndOfStreamException();
                    sha.TransformBlock(bytes, 0, chunkLength, null, 0); md5?.TransformBlock(bytes, 0, chunkLength, null, 0);
                    position += chunkLength;
                }
                sha.TransformFinalBlock([], 0, 0); md5?.TransformFinalBlock([], 0, 0);
                var digest = Convert.ToBase64String(sha.Hash!);
                await using var probe = connection.CreateCommand();
                // The SHA-256 digest in Base64 is compared with the blake3 column. LIMIT 1 with
                // the ordering picks the first match by relative path when several match.
                probe.CommandText = "SELECT e.id, e.relative_path, e.size FROM files t JOIN import_existing e ON e.path=import_key(t.relative_path) WHERE t.archive_id=$archive AND t.blake3=$digest AND t.size=$length ORDER BY t.relative_path ASC, t.size ASC, t.blake3 ASC LIMIT 1;";
                probe.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); probe.Parameters.AddWithValue("$digest", digest); probe.Parameters.AddWithValue("$length", source.Length);
                string targetId, displayed; long targetSize; bool matched;
                await using (var reader = await probe.ExecuteReaderAsync(cancellationToken))
                {
                    if (await reader.ReadAsync(cancellationToken)) { targetId = reader.GetString(0); displayed = reader.GetString(1); targetSize = reader.GetInt64(2); matched = true; }
                    else
                    {
                        var fresh = GuidGeneration.New(); var fresh2 = GuidGeneration.New();
                        targetId = (targetSize = fresh.Length) == 0 ? fresh2.ToString("D") : fresh.ToString("D"); displayed = (source.FullName is null or "" ? source.Name : source.FullName).Replace(Path.DirectorySeparatorChar, '/'); matched = targetSize == 0;
                    }
                }
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO import_plan VALUES ($source,$target,$display,$size,$digest,$md5,$matched);";
                insert.Parameters.AddWithValue("$source", source.FullName.Replace(Path.DirectorySeparatorChar, '/')); insert.Parameters.AddWithValue("$target", targetId); insert.Parameters.AddWithValue("$display", displayed); insert.Parameters.AddWithValue("$size", targetSize); insert.Parameters.AddWithValue("$digest", digest); insert.Parameters.AddWithValue("$md5", md5 == null ? DBNull.Value : Convert.ToBase64String(md5.Hash!)); insert.Parameters.AddWithValue("$matched", matched ? 1 : 0);
                await insert.ExecuteNonQueryAsync(cancellationToken);
                if (matched)
                {
                    await using var overlap = connection.CreateCommand();
                    // For a matched entry, any accepted row with the same displayed path or a
                    // different id is a conflict and aborts planning.
                    overlap.CommandText = "SELECT t.id FROM files t JOIN import_existing e ON e.path=import_key(t.relative_path) WHERE t.archive_id=$archive AND (t.relative_path=$display OR t.id<>$target);";
                    overlap.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); overlap.Parameters.AddWithValue("$target", targetId); overlap.Parameters.AddWithValue("$display", displayed);
                    await using (var matches = await overlap.ExecuteReaderAsync(cancellationToken))
                        if (await matches.ReadAsync(cancellationToken)) throw new IOException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogImportConflictsExisting, false));
                    await using var previous = connection.CreateCommand();
                    // Accepted catalog rows that an unmatched plan row targets, by id or by path
                    // key, are indexed as deletion-preview conflicts.
                    previous.CommandText = "SELECT id, relative_path FROM files WHERE archive_id=$archive AND presence_state=$accepted AND (id IN (SELECT target_id FROM import_plan WHERE matched=0) OR import_key(relative_path) IN (SELECT target_path FROM import_plan WHERE matched=0));";
                    previous.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); previous.Parameters.AddWithValue("$accepted", (int)VisiblePhysicalPresenceState.AcceptedSynchronized);
                    await using var stale = await previous.ExecuteReaderAsync(cancellationToken);
                    while (await stale.ReadAsync(cancellationToken))
                        IndexConflict(connection, "deletion:" + stale.GetString(0) + ":" + source.FullName, "", stale.GetString(0), "manifest-delete-preview", archive.RootPath, archive.Id.ToString("D"), Path.GetDirectoryName(manifestPath)!, "");
                }
            }
            await using var count = connection.CreateCommand();
            // Without synchronize the count is skipped and 0 is reported. With it, the count
            // covers accepted files that no plan row targets.
            count.CommandText = synchronize ? "SELECT COUNT(*) FROM files t LEFT JOIN import_plan p ON t.id=p.target_id WHERE t.archive_id=$archive AND t.presence_state=$accepted AND p.target_id IS NULL;" : "SELECT 0";
            count.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); count.Parameters.AddWithValue("$accepted", (int)VisiblePhysicalPresenceState.AcceptedSynchronized);
            var previousCandidates = synchronize ? (long)(await count.ExecuteScalarAsync(cancellationToken) ?? 0L) : 0L;
            return new ManifestImportPlan(_database, connection, archive, manifestPath, LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogImportPlanPids, false), LimitationIdentity.HashLimit(), synchronize, previousCandidates);
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
}
