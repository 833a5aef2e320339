/*
 * Builds a removal plan for an archive folder by staging candidate paths in temporary SQLite
 * tables on a dedicated connection, then returns that still-open connection inside a RemovalPlan
 * together with file, byte and directory counts. PrepareRemovalAsync either walks the whole folder
 * tree or consumes a caller's stream of matching paths. Every path goes through
 * ValidateRemovalPath so nothing outside the archive root is staged. Each staged file is linked to
 * its catalog row by comparing case-folded, forward-slash keys from a SQL function registered on
 * that connection. On failure the connection is disposed; on success the returned plan owns it.
 */
using System.Collections;
using System.Data;
using System.IO.Compression;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// The connection is deliberately left open on success because the temp tables exist only on it
    /// and are handed to the plan, so callers must dispose the plan rather than expect this method
    /// to clean up.
    /// </summary>
    public async Task<IArchiveRemovalPlan> PrepareRemovalAsync(ArchiveCatalog archive, string folder, bool entireFolder, IAsyncEnumerable<string>? matchingPaths, CancellationToken cancellationToken)
    {
        var root = ValidateRemovalPath(archive, folder);
        // The validated root must exist as a directory before any staging starts; a missing folder
        // fails before a connection is opened.
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_TheSelectedFolderIs_Text, false));
        var connection = await _database.OpenConnectionAsync(cancellationToken, null, false).ConfigureAwait(false);
        try
        {
            // The function is per connection, so it must be registered before the SQL below calls
            // it; for example "Photos\a.JPG" and "photos/a.jpg" both become "PHOTOS/A.JPG",
            // letting separator and case differences still match.
            connection.CreateFunction<string, string>("removal_key", path => path.Replace('\\', '/').ToUpperInvariant(), isDeterministic: true);
            await using var create = connection.CreateCommand();
            // temp_store = FILE keeps the temp tables in a file rather than memory, which matters
            // for large folders; catalog rows whose presence state is AcceptedMissing are left
            // out, so such files get no file_id.
            create.CommandText =
                """
                PRAGMA temp_store = FILE;
                CREATE TEMP TABLE removal_plan(path TEXT PRIMARY KEY, directory INTEGER, size INTEGER, modified TEXT, file_id TEXT);
                CREATE TEMP TABLE removal_catalog(path TEXT PRIMARY KEY, id TEXT);
                INSERT INTO removal_catalog SELECT removal_key(relative_path), id FROM files
                WHERE archive_id = $archive AND presence_state <> $accepted;
                """;
            create.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
            create.Parameters.AddWithValue("$accepted", (int)PresenceState.AcceptedMissing);
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await using var insert = connection.CreateCommand();
            // OR IGNORE with the path primary key drops repeated paths, so a duplicate in the
            // matching stream is counted once; directories get a NULL file_id, and a file with no
            // catalog match also gets NULL from the subquery.
            insert.CommandText = "INSERT OR IGNORE INTO removal_plan VALUES ($path, $directory, $size, $modified,\r\n    CASE WHEN $directory=1 THEN NULL ELSE (SELECT id FROM removal_catalog WHERE path = removal_key($path)) END);";
            insert.Parameters.Add("$path", SqliteType.Text);
            insert.Parameters.Add("$directory", SqliteType.Integer);
            insert.Parameters.Add("$size", SqliteType.Integer);
            insert.Parameters.Add("$modified", SqliteType.Text);
            // Prepared once and reused: AddAsync only swaps parameter values for each path.
            insert.Prepare();

            // Stages one path, stored relative to the archive root and re-validated; directories
            // are stored with size 0 and no modified time, files with their length and UTC
            // last-write time.
            async Task AddAsync(string path, bool directory)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(archive.RootPath, path);
                ValidateRemovalPath(archive, relative);
                var info = new FileInfo(path);
                insert.Parameters[0].Value = relative;
                insert.Parameters[1].Value = directory;
                insert.Parameters[2].Value = directory ? 0L : info.Length;
                insert.Parameters[3].Value = directory ? DBNull.Value : Format(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (entireFolder)
            {
                // An explicit stack walks the tree depth-first without recursion; each directory,
                // starting with the root itself, is staged when popped, before its own entries.
                var pending = new Stack<string>(); pending.Push(root);
                while (pending.TryPop(out var current))
                {
                    await AddAsync(current, true).ConfigureAwait(false);
                    foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(archive.RootPath, entry);
                        ValidateRemovalPath(archive, relative);
                        // Subdirectories are only pushed here; they are staged later when popped,
                        // so each directory is added once.
                        if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) pending.Push(entry);
                        else await AddAsync(entry, false).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // Matching mode cannot run without a path source, unlike entire-folder mode.
                if (matchingPaths == null) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_MatchingFileRemovalRequires_Text, false));
                await foreach (var path in matchingPaths.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    var absolute = ValidateRemovalPath(archive, path);
                    var rel = Path.GetRelativePath(root, absolute);
                    // Besides staying inside the archive, each path must lie under the selected
                    // folder: with folder "A", the path "B/x.txt" gives "../B/x.txt" relative to
                    // the root and is refused.
                    if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_AMatchingFileIs_Text_Variant2, false));
                    // Matching mode stages files only; a directory in the stream fails the whole
                    // preparation.
                    if ((File.GetAttributes(absolute) & FileAttributes.Directory) != 0) throw new IOException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_AMatchingFileIs_Text, false));
                    await AddAsync(absolute, false).ConfigureAwait(false);
                }
            }

            await using var read = connection.CreateCommand();
            // A comparison evaluates to 0 or 1, so SUM(directory = 0) counts files and
            // SUM(directory = 1) counts directories; COALESCE turns an empty table's NULL sums
            // into 0, and directories add nothing to the byte total because their size is 0.
            read.CommandText = "SELECT COALESCE(SUM(directory = 0),0), COALESCE(SUM(size),0), COALESCE(SUM(directory = 1),0) FROM removal_plan;";
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // An aggregate query without GROUP BY always yields one row, so the read needs no
            // check.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            return new RemovalPlan(_database, connection, archive, folder, entireFolder, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Resolves a path relative to the archive root and refuses one that leaves the root.
    /// </summary>
    private static string ValidateRemovalPath(ArchiveCatalog archive, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(archive);
        var root = Path.GetFullPath(archive.RootPath);
        // A null path means the archive root itself; a rooted argument replaces the root in
        // Path.Combine, so it is still checked rather than bypassing the root.
        var full = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
        var relative = Path.GetRelativePath(root, full);
        // Example: root "C:\arch" and "..\x" resolve to "C:\x", whose path relative to the root is
        // "..\x", so it is refused; a path on another drive stays rooted and is refused too.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_TheSelectedFolderIs_Text, false));
        // The resolved absolute path is returned, which callers use as the folder to walk or the
        // file to stage.
        return full;
    }
}
