/*
 * Keeps a comparison plan as rows in SQLite temporary tables on one connection and answers paging,
 * counting, choice-list, folder-listing and bulk-action requests by turning a ComparisonQuery into
 * SQL predicates with bound parameters. The static helpers fill the storage: CreateStorageAsync
 * registers the collation and scalar functions and creates the tables, RowValues and
 * CreateRowCommand write sync_rows, and IndexNavigationAsync then derives sync_scope_paths from
 * the rows already loaded. Every instance method runs under a one-slot semaphore, checks disposal,
 * and links its cancellation token to sqlite3_interrupt on the connection. Mode, master and the
 * archive-data flag choose which precomputed action column gives a row's default action, and an
 * override_action written by ApplyActionAsync takes precedence over it. Page reads reuse a cached
 * matching count until the filtering part of the query changes, the defaults change or an action
 * is applied.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>A session-owned snapshot of the comparison plan. Query predicates and row materialization
/// happen inside SQLite.</summary>
internal sealed class SqliteComparisonSession : IComparisonSession
{
    /// <summary>
    /// The session owns this connection and disposes it in DisposeAsync; the PATH collation and the
    /// sync_* functions that the queries rely on are registered on it.
    /// </summary>
    private SqliteConnection? _connection;
    private Guid _id;
    /// <summary>
    /// Total row count of the plan, reported unchanged with every page whatever the filters.
    /// </summary>
    private long _totalCount;
    /// <summary>
    /// One permit: every query, default change and dispose holds it, so only one command runs on
    /// the connection at a time and the cached count and defaults are never changed by two calls at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Mode, master and _includeArchiveData together pick DefaultColumn and ChoicesColumn; after
    /// construction only SetDefaultsAsync changes them.
    /// </summary>
    private ArchiveSyncMode _mode;
    private PeerComparisonSideKind _master;
    private bool _includeArchiveData;
    private bool _disposed;
    /// <summary>
    /// JSON of the last counted query with its sort fields neutralized; null forces ReadPageAsync
    /// to count again.
    /// </summary>
    private string? _countPredicate;
    /// <summary>
    /// Row count for _countPredicate, returned as the matching total of each page.
    /// </summary>
    private long _matchingCount;

    /// <summary>
    /// The default arguments select the mirror_left_data column as the default action source.
    /// </summary>
    public SqliteComparisonSession(SqliteConnection connection, Guid id, long totalCount, ArchiveSyncMode mode = ArchiveSyncMode.Mirror, PeerComparisonSideKind master = PeerComparisonSideKind.Left, bool includeArchiveData = true)
    {
        _connection = connection;
        _id = id;
        _totalCount = totalCount;
        _gate = new SemaphoreSlim(1, 1);
        _mode = mode;
        _master = master;
        _includeArchiveData = includeArchiveData;
    }

    /// <summary>Gets the opaque identifier of the retained session.</summary>
    public Guid Id => _id;

    /// <summary>
    /// Streams matching rows in id order without the retained-selection flag. The gate is held for
    /// the whole enumeration, so any other call on this session made from inside the consuming loop
    /// waits until the enumeration finishes or is disposed.
    /// </summary>
    public async IAsyncEnumerable<ComparisonPageRow> ReadSelectionAsync(ComparisonQuery query, IReadOnlyList<long>? selectedIds,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // In an async iterator this runs on the first MoveNextAsync, not when the method is
        // called.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using CancellationTokenRegistration interrupt = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(_connection!.Handle));
            // The registration above aborts a running statement through sqlite3_interrupt when the
            // token fires.
            await using var command = _connection!.CreateCommand();
            // SelectionPredicate adds its parameters to this same command, so it must be built on
            // the command that executes it.
            string predicate = SelectionPredicate(command, query, selectedIds);
            command.CommandText = $"SELECT id,payload,{ActionExpression} FROM sync_rows WHERE {predicate} ORDER BY id;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The fourth argument is always false here because sync_retained_selection is not
            // joined.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                yield return new ComparisonPageRow(reader.GetInt64(0), JsonSerializer.Deserialize<ComparisonRow>(reader.GetString(1))!, (ComparisonAction)reader.GetInt32(2), false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Counts matching rows by status and action, and the checkable files on each side.</summary>
    public Task<ComparisonOverview> GetOverviewAsync(ComparisonQuery query, IReadOnlyList<long>? selectedIds, CancellationToken cancellationToken) => ExecuteAsync(async () =>
    {
        await using var command = _connection!.CreateCommand();
        string predicate = SelectionPredicate(command, query, selectedIds);
        // Groups by status and effective action. Example: groups (S, A1, 10 rows, 8, 9) and (S,
        // A2, 2 rows, 2, 0) give statusCounts S=12, actionCounts A1=10 and A2=2, left=10 and
        // right=9.
        command.CommandText = "SELECT comparison, " + ActionExpression + " AS selected_action, COUNT(*), SUM(left_checkable), SUM(right_checkable) FROM sync_rows WHERE " + predicate + " GROUP BY comparison, selected_action;";
        var statusCounts = new Dictionary<string, long>();
        var actionCounts = new Dictionary<ComparisonAction, long>();
        long left = 0, right = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string status = reader.GetString(0);
            var action = (ComparisonAction)reader.GetInt32(1);
            long count = reader.GetInt64(2);
            // A status recurs once per action group and an action once per status, so counts are
            // added up rather than assigned.
            statusCounts[status] = statusCounts.GetValueOrDefault(status) + count;
            actionCounts[action] = actionCounts.GetValueOrDefault(action) + count;
            // RowValues writes 0 or 1 into the checkable columns, so for rows it produced these
            // sums are never NULL.
            left += reader.GetInt64(3);
            right += reader.GetInt64(4);
        }
        return new ComparisonOverview(statusCounts, actionCounts, left, right);
    }, cancellationToken);

    /// <summary>
    /// Names the precomputed default-action column. Example: Mirror with master Right and no
    /// archive data gives "mirror_right"; AddUpdateOnly with master Left and archive data gives
    /// "update_left_data".
    /// </summary>
    private string DefaultColumn => (_mode == ArchiveSyncMode.Mirror ? (_master == PeerComparisonSideKind.Left ? "mirror_left" : "mirror_right") : (_master == PeerComparisonSideKind.Left ? "update_left" : "update_right")) + (_includeArchiveData ? "_data" : "");

    /// <summary>
    /// A manual override wins; a NULL override falls back to the default column for the current
    /// settings.
    /// </summary>
    private string ActionExpression => "COALESCE(override_action, " + DefaultColumn + ")";

    /// <summary>
    /// Bitmask column of allowed actions. RowValues fills the masks from the left-master proposals
    /// only, so the master does not change which mask is read.
    /// </summary>
    private string ChoicesColumn => (_mode == ArchiveSyncMode.Mirror ? "mirror_choices" : "update_choices") + (_includeArchiveData ? "_data" : "");

    /// <summary>
    /// Stored actions are shown as they are.
    /// </summary>
    private string DisplayActionExpression => ActionExpression;

    /// <summary>
    /// Maps a column to the SQL expression that filters and sorts on it. Only these fixed strings
    /// are spliced into SQL, and user values always travel as parameters. The action is cast to
    /// TEXT so text filters and choice lists treat it as a string, and the extension columns are
    /// computed by sync_extension from the path.
    /// </summary>
    private string Column(ComparisonColumn column) => column switch
    {
        ComparisonColumn.LeftPath => "left_path",
        ComparisonColumn.LeftProtection => "left_protection",
        ComparisonColumn.LeftLocation => "left_location",
        ComparisonColumn.LeftChecksum => "left_checksum",
        ComparisonColumn.Comparison => "comparison",
        ComparisonColumn.Action => FormattableString.Invariant($"CAST({DisplayActionExpression} AS TEXT)"),
        ComparisonColumn.RightChecksum => "right_checksum",
        ComparisonColumn.RightLocation => "right_location",
        ComparisonColumn.RightProtection => "right_protection",
        ComparisonColumn.RightPath => "right_path",
        ComparisonColumn.Evidence => "evidence",
        ComparisonColumn.RestoreSource => "restore_source",
        ComparisonColumn.LeftExtension => "sync_extension(left_path)",
        ComparisonColumn.RightExtension => "sync_extension(right_path)",
        _ => throw new ArgumentOutOfRangeException(nameof(column)),
    };

    /// <summary>
    /// Builds an AND-joined predicate and adds its parameters to the given command. omit skips the
    /// filters on one column, so a choice list is not narrowed by its own filter. With nothing to
    /// filter it returns "1", which matches every row.
    /// </summary>
    private string Where(SqliteCommand command, ComparisonQuery query, ComparisonColumn? omit = null)
    {
        // A frozen selection overrides every other filter and uses the ids that the last
        // query-based ApplyActionAsync stored.
        if (query.FrozenSelection) return "id IN (SELECT id FROM sync_retained_selection)";
        var parts = new List<string>();
        if (query.Folders is { } scopes)
        {
            // An empty folder list matches nothing, and the other filters are not added.
            if (scopes.Count == 0) return "0";
            // The scope test is skipped when some entry covers a whole side from its root and no
            // entry is excluded. Otherwise each path of a row looks at the folder entries that
            // match its side and path; the one latest in the list wins, and the path counts unless
            // that entry is Excluded. Example: [docs, docs/tmp excluded] keeps "docs/a" and drops
            // "docs/tmp/b". A row with no matching entry is dropped, and a row is kept if any one
            // of its paths counts.
            if (!(scopes.Any(folder => !folder.OtherSideOnly && !folder.RootFilesOnly && folder.RelativePath.Length == 0) && scopes.All(folder => !folder.Excluded)))
                parts.Add("EXISTS(SELECT 1 FROM sync_scope_paths p WHERE p.row_id=sync_rows.id AND COALESCE((\n    SELECT NOT json_extract(f.value,'$.Excluded') FROM json_each($folders) f\n    WHERE (p.side=json_extract(f.value,'$.Side')\n        OR (p.side>=2 AND p.side-2=json_extract(f.value,'$.Side') AND json_extract(f.value,'$.Path')=''\n            AND NOT json_extract(f.value,'$.RootFilesOnly')))\n    AND CASE WHEN json_extract(f.value,'$.RootFilesOnly') THEN instr(p.path,'/')=0\n        WHEN json_extract(f.value,'$.Path')='' THEN 1\n        ELSE instr(sync_fold(p.path),sync_fold(json_extract(f.value,'$.Path') || '/'))=1 END\n    ORDER BY CAST(f.key AS INTEGER) DESC LIMIT 1\n),0))");
            // Entries are encoded as their side value, plus 2 when OtherSideOnly, matching how
            // sync_scope_paths numbers other-side-only paths. Paths use forward slashes and lose
            // trailing slashes, so "a\b\" becomes "a/b".
            command.Parameters.AddWithValue("$folders", JsonSerializer.Serialize(scopes.Select(folder => new { Side = (int)folder.Side + (folder.OtherSideOnly ? 2 : 0), folder.RootFilesOnly, folder.Excluded, Path = folder.RelativePath.Replace('\\', '/').TrimEnd('/') })));
        }
        // A whitespace-only search is ignored. Otherwise the trimmed text is folded by sync_fold
        // the same way RowValues upper-cased search_text, so the match ignores case and slash
        // direction.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            parts.Add("instr(search_text, sync_fold($search)) > 0");
            command.Parameters.AddWithValue("$search", query.Search.Trim());
        }
        foreach (var (column, filter) in query.Filters ?? new Dictionary<ComparisonColumn, ComparisonColumnFilter>())
        {
            if (column == omit) continue;
            // The parameter name comes from the column's enum number, with suffixes v and e for
            // the value and extension lists. Example: the column numbered 3 binds $f3, $f3v and
            // $f3e, so filters on different columns never share a name.
            string parameter = FormattableString.Invariant($"$f{(int)column}");
            // Text filter: a case- and slash-insensitive substring match on the column expression.
            if (!string.IsNullOrWhiteSpace(filter.Text)) { parts.Add(FormattableString.Invariant($"instr(sync_fold({Column(column)}), sync_fold({parameter})) > 0")); command.Parameters.AddWithValue(parameter, filter.Text.Trim()); }
            // Value filter: an exact match against any element of the JSON-encoded list.
            if (filter.Values is { Count: > 0 }) { parts.Add(Column(column) + " IN (SELECT value FROM json_each(" + parameter + "v))"); command.Parameters.AddWithValue(parameter + "v", JsonSerializer.Serialize(filter.Values)); }
            // Coverage applies only through the Comparison column. ManifestSubset requires a left
            // path, ArchiveSubset a right path and IgnoreUnmatched both, and rows with status
            // Review always pass.
            if (column == ComparisonColumn.Comparison && filter.DefaultManifestCoverage is { } coverage)
            {
                if (coverage is ManifestCoverage.ManifestSubset or ManifestCoverage.IgnoreUnmatched)
                    parts.Add("(left_path<>'' OR comparison='Review')");
                if (coverage is ManifestCoverage.ArchiveSubset or ManifestCoverage.IgnoreUnmatched)
                    parts.Add("(right_path<>'' OR comparison='Review')");
            }
            // The extension filter applies only to the two path columns and compares against
            // sync_extension output, which is lower-case with a leading dot.
            if (filter.Extensions is { Count: > 0 } && column is ComparisonColumn.LeftPath or ComparisonColumn.RightPath)
            { parts.Add(FormattableString.Invariant($"sync_extension({Column(column)}) IN (SELECT value FROM json_each({parameter}e))")); command.Parameters.AddWithValue(parameter + "e", JsonSerializer.Serialize(filter.Extensions)); }
        }
        return parts.Count == 0 ? "1" : string.Join(" AND ", parts);
    }

    /// <summary>
    /// An explicit id list replaces the whole query. An empty list serializes to [] and selects no
    /// rows, while null falls back to the query predicate.
    /// </summary>
    private string SelectionPredicate(SqliteCommand command, ComparisonQuery query, IReadOnlyList<long>? selectedIds)
    {
        if (selectedIds is null) return Where(command, query);
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(selectedIds));
        return "id IN (SELECT value FROM json_each($ids))";
    }

    /// <summary>
    /// Runs the work on the thread pool under the gate, after a disposal check and with the token
    /// wired to sqlite3_interrupt.
    /// </summary>
    private Task<T> ExecuteAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using CancellationTokenRegistration interrupt = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(_connection!.Handle));
            // When the token has fired, the error from an interrupted statement is replaced by
            // OperationCanceledException; any other failure is rethrown unchanged.
            try { return await work().ConfigureAwait(false); } catch { cancellationToken.ThrowIfCancellationRequested(); throw; }
        }
        finally { _gate.Release(); }
    }, cancellationToken);

    /// <summary>
    /// Arguments are checked before any work is queued: offset must be at least 0 and limit at
    /// least 1.
    /// </summary>
    public Task<ComparisonPage> ReadPageAsync(ComparisonQuery query, long offset, int limit, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        return ExecuteAsync(async () =>
        {
            // Cache key: the query with its sort fields set to fixed values, so changing only the
            // sort reuses the stored count.
            string firstRowsSort = JsonSerializer.Serialize(query with { Sort = ComparisonColumn.LeftPath, Descending = false, SortLabels = null, SortCulture = null });
            if (_countPredicate != firstRowsSort)
            {
                await using var count = _connection!.CreateCommand();
                // The count runs on its own command, because Where binds its parameters to the
                // command it is given.
                count.CommandText = "SELECT COUNT(*) FROM sync_rows WHERE " + Where(count, query) + ";";
                _matchingCount = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                _countPredicate = firstRowsSort;
            }
            string dataSort = Column(query.Sort);
            // With labels, rows sort by the text the user sees, compared case-insensitively in the
            // requested culture; a null culture becomes "", the invariant culture. The collation
            // and function are registered again on each such call, replacing the ones from the
            // last call.
            if (query.SortLabels is not null)
            {
                CompareInfo comparison = CultureInfo.GetCultureInfo(query.SortCulture ?? "").CompareInfo;
                _connection!.CreateCollation("DISPLAY", (left, right) => comparison.Compare(left, right, CompareOptions.IgnoreCase));
                _connection.CreateFunction<string, string>("sync_display_label", value => query.SortLabels.GetValueOrDefault(value, value), true);
                // Example: the Action column sorts by sync_display_label(CAST(CAST(COALESCE(...)
                // AS TEXT) AS TEXT)) COLLATE DISPLAY, so a stored action number is ordered by its
                // label.
                dataSort = "sync_display_label(CAST(" + dataSort + " AS TEXT)) COLLATE DISPLAY";
            }
            await using var command = _connection!.CreateCommand();
            // Sorting by id after the chosen column gives tied rows a fixed order, so pages
            // neither overlap nor skip rows. The last column flags rows held in the retained
            // selection.
            command.CommandText = $"SELECT id, payload, {ActionExpression}, EXISTS(SELECT 1 FROM sync_retained_selection selected WHERE selected.id=sync_rows.id) FROM sync_rows WHERE {Where(command, query)} ORDER BY {dataSort} {(query.Descending ? "DESC" : "ASC")}, id LIMIT $limit OFFSET $offset;";
            command.Parameters.AddWithValue("$limit", limit);
            command.Parameters.AddWithValue("$offset", offset);
            var rows = new List<ComparisonPageRow>();
            // A payload that deserializes to null stops the read with InvalidDataException.
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    rows.Add(new(reader.GetInt64(0), JsonSerializer.Deserialize<ComparisonRow>(reader.GetString(1)) ?? throw new InvalidDataException(LegacyOperationText.Template(OperationReason.Comparison_SqliteComparisonSession_ReadPageAsync_TheComparisonRowIs_Text)), (ComparisonAction)reader.GetInt32(2), reader.GetBoolean(3)));
            return new ComparisonPage(rows, _matchingCount, _totalCount);
        }, cancellationToken);
    }

    /// <summary>Returns all distinct values allowed by previous filters for a column.</summary>
    public Task<IReadOnlyList<string>> GetChoicesAsync(ComparisonColumn column, ComparisonQuery query, CancellationToken cancellationToken) => ExecuteAsync<IReadOnlyList<string>>(async () =>
    {
        await using var command = _connection!.CreateCommand();
        // Extension columns are computed from a path column, so the whole filter on that path
        // column is left out as well.
        var sourceColumn = column == ComparisonColumn.LeftExtension ? ComparisonColumn.LeftPath : column == ComparisonColumn.RightExtension ? ComparisonColumn.RightPath : column;
        // Values are distinct and sorted case-insensitively by SQLite's NOCASE.
        command.CommandText = $"SELECT DISTINCT {Column(column)} FROM sync_rows WHERE {Where(command, query, sourceColumn)} ORDER BY 1 COLLATE NOCASE;";
        var values = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            values.Add(reader.GetString(0));
        return values;
    }, cancellationToken);

    /// <summary>Sets mode, master, and archive-data scope for later manual actions.</summary>
    public async Task SetDefaultsAsync(ArchiveSyncMode mode, PeerComparisonSideKind master, bool includeArchiveData, CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so an invalid mode or master never clears overrides.
        if (!Enum.IsDefined(mode) || !Enum.IsDefined(master)) throw new ArgumentOutOfRangeException(nameof(mode));
        await ExecuteAsync(async () =>
        {
            // Unchanged settings leave the existing overrides in place.
            if (_mode == mode && _master == master && _includeArchiveData == includeArchiveData) return true;
            await using var clear = _connection!.CreateCommand();
            // Any change drops every manual override, since each one was accepted against the
            // choices mask of the previous settings.
            clear.CommandText = "UPDATE sync_rows SET override_action = NULL WHERE override_action IS NOT NULL;";
            await clear.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _mode = mode;
            _master = master;
            _includeArchiveData = includeArchiveData;
            // A filter on the Action column depends on DefaultColumn, so the cached count may no
            // longer match.
            _countPredicate = null;
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads a page of a directory listing by grouping one-level prefixes in SQLite.</summary>
    public Task<IReadOnlyList<ComparisonFolder>> ReadFoldersAsync(PeerComparisonSideKind side, string parent, long offset, int limit, CancellationToken cancellationToken, bool otherSideOnly = false)
    {
        // side must be a defined value, offset at least 0 and limit at least 1.
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        return ExecuteAsync<IReadOnlyList<ComparisonFolder>>(async () =>
        {
            await using var command = _connection!.CreateCommand();
            string effectivePath = "path";
            // Maps a path to its first-level folder under parent, or NULL to drop it. Example:
            // parent "a" with "a/b/c.txt" gives "a/b", while "a/x.txt" gives NULL. At the root a
            // path without a slash goes to the '' bucket for root files.
            string childFolder = parent.Length == 0
                ? "CASE WHEN " + effectivePath + "<>'' AND instr(replace(" + effectivePath + ",char(92),'/'),'/')=0 THEN '' ELSE sync_child_folder(" + effectivePath + ", $parent) END"
                : FormattableString.Invariant($"sync_child_folder({effectivePath}, $parent)");
            // Per folder it returns: distinct rows; whether any path goes deeper below it; any
            // Review; no row with an action different from its default; min and max action; mapped
            // rows; and the branch flag. Paths from the other side are all put in folder '' and
            // grouped separately from this side. The PATH collation merges folders whose names
            // differ only in case.
            command.CommandText = "SELECT folder, COUNT(DISTINCT id),\n"
                + "    MAX(instr(substr(replace(" + effectivePath + ",char(92),'/'), length(folder)+2),'/') > 0),\n"
                + "    MAX(" + DefaultColumn + "=$review OR " + ActionExpression + "=$review),\n"
                + "    MAX(" + ActionExpression + "<>" + DefaultColumn + ")=0,\n"
                + "    MIN(" + DisplayActionExpression + "), MAX(" + DisplayActionExpression + "),\n"
                + "    COUNT(DISTINCT CASE WHEN p_mapped THEN id END), other_side_branch\n"
                + "FROM (\n"
                + "    SELECT r.*,p.path,p.mapped AS p_mapped,p.side<>$side AS other_side_branch,\n"
                + "        CASE WHEN p.side<>$side THEN '' ELSE " + childFolder + " END AS folder\n"
                + "    FROM sync_scope_paths p JOIN sync_rows r ON r.id=p.row_id\n"
                + "    WHERE p.side=$side OR ($includeOtherSideOnly AND p.side=$branchSide)\n"
                + ")\n"
                + "WHERE folder IS NOT NULL GROUP BY other_side_branch,folder COLLATE PATH\n"
                + "ORDER BY other_side_branch,folder COLLATE PATH LIMIT $limit OFFSET $offset;";
            // The parent is normalized the same way the stored paths are: forward slashes, with no
            // leading or trailing slash.
            command.Parameters.AddWithValue("$parent", parent.Replace('\\', '/').Trim('/'));
            // An other-side-only listing reads the side value plus 2.
            command.Parameters.AddWithValue("$side", (int)side + (otherSideOnly ? 2 : 0));
            command.Parameters.AddWithValue("$branchSide", (int)side + 2);
            // Only a normal root listing adds the other-side-only paths, as one extra '' entry in
            // their own branch.
            command.Parameters.AddWithValue("$includeOtherSideOnly", parent.Length == 0 && !otherSideOnly);
            command.Parameters.AddWithValue("$review", (int)ComparisonAction.Review);
            command.Parameters.AddWithValue("$limit", limit);
            command.Parameters.AddWithValue("$offset", offset);
            var folders = new List<ComparisonFolder>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The common action is kept only when the min and max actions agree. The root-files
            // flag is set for the '' bucket of this side, not of the other-side branch.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                folders.Add(new(
                    reader.GetString(0),
                    reader.GetInt64(1),
                    reader.GetBoolean(2),
                    reader.GetBoolean(3),
                    reader.GetBoolean(4),
                    reader.GetInt32(5) == reader.GetInt32(6) ? (ComparisonAction)reader.GetInt32(5) : null,
                    reader.GetString(0).Length == 0 && !reader.GetBoolean(8),
                    reader.GetInt64(7),
                    reader.GetBoolean(8)
                ));
            return folders;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the 27 values for CreateRowCommand, in its column order. It computes eight proposals
    /// covering mode × master × archive data; a manifest decision replaces all eight with its
    /// single proposal.
    /// </summary>
    internal static object[] RowValues(ComparisonRow row, ManifestComparisonDecision? manifest = null)
    {
        ComparisonProposal mirrorLeft = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.Mirror, PeerComparisonSideKind.Left);
        ComparisonProposal mirrorRight = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.Mirror, PeerComparisonSideKind.Right);
        ComparisonProposal updateLeft = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.AddUpdateOnly, PeerComparisonSideKind.Left);
        ComparisonProposal updateRight = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.AddUpdateOnly, PeerComparisonSideKind.Right);
        ComparisonProposal mirrorLeftData = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.Mirror, PeerComparisonSideKind.Left, true);
        ComparisonProposal mirrorRightData = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.Mirror, PeerComparisonSideKind.Right, true);
        ComparisonProposal updateLeftData = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.AddUpdateOnly, PeerComparisonSideKind.Left, true);
        ComparisonProposal updateRightData = manifest?.Proposal ?? ArchiveSyncPlanner.Propose(row, ArchiveSyncMode.AddUpdateOnly, PeerComparisonSideKind.Right, true);
        // When both sides have a file, lists how they differ, for example in digests; otherwise it
        // stays empty.
        string gap = row.Left.File is not null && row.Right.File is not null ? LegacyOperationText.Format(OperationNotice.Join(", ", ArchiveSyncEvidencePolicy.Differences(row.Left.File, row.Right.File)), false) : "";
        // A manifest notice replaces the row's own summary. The differences are appended unless
        // the row summary already reports them with " Archive data differs: ".
        string evidenceSummary = (manifest is null ? row.EvidenceSummary : LegacyOperationText.Format(manifest.Proposal.Notice)) + (gap.Length == 0 || row.EvidenceSummary.Contains(" Archive data differs: ", StringComparison.Ordinal) ? "" : LegacyOperationText.Template(OperationReason.Comparison_SqliteComparisonSession_RowValues_ArchiveDataDiffers_Text) + gap + ".");
        // The payload keeps the rewritten summary, so deserialized rows match the evidence column.
        var displayedRow = row with { EvidenceSummary = evidenceSummary };
        // Each choice sets bit (int)action, so choices numbered 1 and 3 give mask 10. Manifest
        // rows show the first entry's source path on the left and "Algorithm: Digest" pairs as the
        // left checksum. search_text is upper-cased with forward slashes so sync_fold searches
        // match it.
        return
        [
            JsonSerializer.Serialize(displayedRow),
            row.Manifest is null ? row.Left.DisplayRelativePath : row.Manifest.Entries.FirstOrDefault()?.SourceRelativePath ?? "",
            ProtectionTreatment(row.Left),
            LocationRole(row.Left),
            row.Manifest is null ? ChecksumState(row.Left) : string.Join("; ", row.Manifest.Entries.Select(entry => $"{entry.Algorithm}: {entry.Digest}")),
            manifest?.Status ?? row.Status.ToString(),
            ChecksumState(row.Right),
            LocationRole(row.Right),
            ProtectionTreatment(row.Right),
            row.Manifest is null ? row.Right.DisplayRelativePath : row.Right.File?.RelativePath ?? "",
            evidenceSummary,
            string.Join("; ", row.SourceCandidates.Select(c => c.SourceRelativePath)),
            string.Join("\n", (
                new[] { row.Left.DisplayRelativePath, row.Right.DisplayRelativePath, row.Status.ToString(), evidenceSummary }
                .Concat(row.SourceCandidates.Select(c => c.SourceRelativePath + " " + c.EvidenceLabel))
                .Concat(row.Manifest?.Entries.Select(entry => entry.Digest) ?? [])
                .Concat(new[] { row.Left.File, row.Right.File }.OfType<PeerCatalogFileSnapshot>().SelectMany(f => f.CurrentDigests.Values.Concat(f.ActiveReferences.Values)))
            )).Replace('\\', '/').ToUpperInvariant(),
            (int)mirrorLeft.Action, (int)mirrorRight.Action, (int)updateLeft.Action, (int)updateRight.Action, mirrorLeft.Choices.Aggregate(0, (mask, action) => mask | 1 << (int)action),
            updateLeft.Choices.Aggregate(0, (mask, action) => mask | 1 << (int)action), (int)mirrorLeftData.Action, (int)mirrorRightData.Action, (int)updateLeftData.Action, (int)updateRightData.Action, mirrorLeftData.Choices.Aggregate(0, (mask, action) => mask | 1 << (int)action),
            updateLeftData.Choices.Aggregate(0, (mask, action) => mask | 1 << (int)action),
            row.Left.File?.CanReadContent() == true ? 1 : 0,
            row.Right.File?.CanReadContent() == true ? 1 : 0
        ];
    }

    /// <summary>
    /// Builds the navigation index from the loaded rows inside the caller's transaction. It creates
    /// a temp table, so it runs once per connection, after CreateStorageAsync and after the rows
    /// are inserted.
    /// </summary>
    internal static async Task IndexNavigationAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Side 0 holds left paths of non-manifest rows and manifest entry paths; 3 holds those
        // entry paths again when there is no right file. Side 1 holds right paths, and side 2 the
        // right path of manifest rows with no entries. mapped marks paired paths, and INSERT OR
        // IGNORE drops duplicates of (row, side, path).
        command.CommandText = "CREATE TEMP TABLE sync_scope_paths(row_id INTEGER,side INTEGER,path TEXT COLLATE PATH,mapped INTEGER,PRIMARY KEY(row_id,side,path));\n"
            + "CREATE TEMP TABLE sync_pairing AS\n"
            + "    SELECT id, left_path, right_path, json_type(payload,'$.Manifest')='object' AS is_manifest,\n"
            + "        json_array_length(payload,'$.Manifest.Entries')>0 AS listed,\n"
            + "        json_extract(payload,'$.Manifest.MappingConflict')=1 AS ambiguous,\n"
            + "        json_type(payload,'$.Left.File')='object' AS left_file,\n"
            + "        json_type(payload,'$.Right.File')='object' AS right_file, comparison\n"
            + "    FROM sync_rows;\n"
            + "INSERT OR IGNORE INTO sync_scope_paths\n"
            + "    SELECT id,0,replace(left_path,char(92),'/'),left_file AND right_file AND comparison<>'MappingConflict'\n"
            + "    FROM sync_pairing WHERE NOT is_manifest AND left_path<>'';\n"
            + "INSERT OR IGNORE INTO sync_scope_paths\n"
            + "    SELECT p.id,s.side,replace(json_extract(e.value,'$.SourceRelativePath'),char(92),'/'),\n"
            + "        s.side=0 AND p.right_file AND NOT p.ambiguous\n"
            + "    FROM sync_pairing p JOIN sync_rows r ON r.id=p.id,json_each(r.payload,'$.Manifest.Entries') e\n"
            + "    JOIN (SELECT 0 AS side UNION ALL SELECT 3) s ON s.side=0 OR NOT p.right_file\n"
            + "    WHERE p.listed;\n"
            + "INSERT OR IGNORE INTO sync_scope_paths\n"
            + "    SELECT id,1,replace(right_path,char(92),'/'),\n"
            + "        right_file AND CASE WHEN is_manifest THEN listed AND NOT ambiguous\n"
            + "            ELSE left_file AND comparison<>'MappingConflict' END\n"
            + "    FROM sync_pairing WHERE right_path<>'';\n"
            + "INSERT OR IGNORE INTO sync_scope_paths\n"
            + "    SELECT id,2,replace(right_path,char(92),'/'),0\n"
            + "    FROM sync_pairing WHERE is_manifest AND NOT listed AND right_path<>'';\n"
            + "DROP TABLE sync_pairing;\n"
            + "CREATE INDEX temp.ix_sync_scope_paths ON sync_scope_paths(side,path,row_id);";
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Prepares one reusable command whose parameters $v0 to $v26 follow RowValues' order, with $id
    /// added for updates. The first 13 (payload through search_text) are text and the rest
    /// integers. override_action is not listed, so inserted rows start with no override.
    /// </summary>
    internal static SqliteCommand CreateRowCommand(SqliteConnection connection, SqliteTransaction transaction, bool update = false)
    {
        string[] columns = ["payload", "left_path", "left_protection", "left_location", "left_checksum", "comparison", "right_checksum", "right_location", "right_protection", "right_path", "evidence", "restore_source", "search_text", "mirror_left", "mirror_right", "update_left", "update_right", "mirror_choices", "update_choices", "mirror_left_data", "mirror_right_data", "update_left_data", "update_right_data", "mirror_choices_data", "update_choices_data", "left_checkable", "right_checkable"];
        string[] values = columns.Select((_, index) => "$v" + index).ToArray();
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = update
            ? $"UPDATE sync_rows SET ({string.Join(",", columns)})=({string.Join(",", values)}) WHERE id=$id;"
            : $"INSERT INTO sync_rows({string.Join(",", columns)}) VALUES({string.Join(",", values)});";
        for (var index = 0; index < values.Length; index++)
            command.Parameters.Add(values[index], index < 13 ? SqliteType.Text : SqliteType.Integer);
        if (update)
            command.Parameters.Add("$id", SqliteType.Integer);
        command.Prepare();
        return command;
    }

    /// <summary>
    /// Rows without a file give '', which the protection checks in ApplyActionAsync treat as
    /// allowed.
    /// </summary>
    private static string ProtectionTreatment(PeerComparisonSide side) => side.File?.ScopeTreatment.ToString() ?? "";

    private static string LocationRole(PeerComparisonSide side) => side.File?.LocationRole.ToString() ?? "";

    private static string ChecksumState(PeerComparisonSide side) => side.File?.ChecksumState.ToString() ?? "";

    /// <summary>
    /// Registers the collation and functions on the connection and creates the temp tables. It must
    /// run before any query that uses these names.
    /// </summary>
    internal static async Task CreateStorageAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // SQLite's default collation is binary and case-sensitive; paths compare ordinal-ignore-case.
        connection.CreateCollation("PATH", StringComparer.OrdinalIgnoreCase.Compare);
        // Example: "Dir\File.TXT" gives ".txt"; a path with no extension gives "".
        connection.CreateFunction<string, string>("sync_extension", path => Path.GetExtension(path.Replace('\\', '/')).ToLowerInvariant(), true);
        // Folds case and slash direction, so "a\b" and "A/B" both become "A/B".
        connection.CreateFunction<string, string>("sync_fold", value => value.Replace('\\', '/').ToUpperInvariant(), true);
        // Returns the first folder level below parent, or NULL when the path is outside parent or
        // is a file directly inside it. Example: ("x/y/z.txt", "x") gives "x/y".
        connection.CreateFunction<string, string, string?>("sync_child_folder", (path, parent) =>
        {
            path = path.Replace('\\', '/');
            string prefix = parent.Length == 0 ? "" : parent.TrimEnd('/') + "/";
            // Case-insensitive, the same as the PATH collation used for grouping.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            int end = path.IndexOf('/', prefix.Length);
            return end >= 0 ? path[..end] : null;
        }, true);
        await using var setup = connection.CreateCommand();
        // temp_store = FILE keeps temporary tables in files rather than memory. sync_selection is
        // scratch for a single bulk action, while sync_retained_selection keeps the last
        // query-based action set for FrozenSelection and page flags.
        setup.CommandText = """
            PRAGMA temp_store = FILE;
            CREATE TEMP TABLE sync_paths(file_id TEXT PRIMARY KEY, ordinal INTEGER, path_key TEXT COLLATE PATH);
            CREATE INDEX temp.ix_sync_paths_key ON sync_paths(ordinal, path_key);
            CREATE TEMP TABLE sync_keys(id INTEGER PRIMARY KEY, ordinal INTEGER, path_key TEXT COLLATE PATH);
            CREATE TEMP TABLE sync_rows(
                id INTEGER PRIMARY KEY, payload TEXT NOT NULL,
                left_path TEXT COLLATE PATH, left_protection TEXT, left_location TEXT, left_checksum TEXT,
                comparison TEXT, right_checksum TEXT, right_location TEXT, right_protection TEXT,
                right_path TEXT COLLATE PATH, evidence TEXT, restore_source TEXT, search_text TEXT,
                mirror_left INTEGER, mirror_right INTEGER, update_left INTEGER, update_right INTEGER,
                mirror_choices INTEGER, update_choices INTEGER, override_action INTEGER,
                mirror_left_data INTEGER,mirror_right_data INTEGER,update_left_data INTEGER,update_right_data INTEGER,
                mirror_choices_data INTEGER,update_choices_data INTEGER,left_checkable INTEGER,right_checkable INTEGER);
            CREATE TEMP TABLE sync_selection(id INTEGER PRIMARY KEY);
            CREATE TEMP TABLE sync_retained_selection(id INTEGER PRIMARY KEY);
            """;
        await setup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the gate without a token, so a running operation or open selection enumeration
    /// finishes first. A second call returns without doing anything.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            await _connection!.DisposeAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A null action clears the overrides of the selected rows; any other action must be a defined
    /// value.
    /// </summary>
    public Task<ComparisonBulkResult> ApplyActionAsync(ComparisonQuery query, IReadOnlyList<long>? selectedIds, ComparisonAction? action, CancellationToken cancellationToken)
    {
        if (action is not null && !Enum.IsDefined(action.Value)) throw new ArgumentOutOfRangeException(nameof(action));
        return ExecuteAsync(async () =>
        {
            // Selection, override rewrite and reason queries commit together, or none of them
            // does.
            await using var transaction = _connection!.BeginTransaction(deferred: true);
            await using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            string predicate = SelectionPredicate(command, query, selectedIds);
            // Select once, then apply against the frozen temp selection so
            // choice mask and override rewrite cannot disagree by row set.
            command.CommandText = "DELETE FROM sync_selection; INSERT INTO sync_selection SELECT id FROM sync_rows WHERE " + predicate + "; SELECT COUNT(*) FROM sync_selection;";
            long selected = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            // Freeze the set that is about to change so later queries can filter by it.
            if (selectedIds is null)
            {
                // Only a query-based action replaces the retained set; an explicit id list leaves
                // it as it was.
                command.CommandText = "DELETE FROM sync_retained_selection; INSERT INTO sync_retained_selection SELECT id FROM sync_selection;";
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The selection is now frozen in sync_selection, so the predicate parameters are no
            // longer needed and are cleared before new names are bound.
            command.Parameters.Clear();
            string choicesColumn = ChoicesColumn;
            // Every action is stored as shown, so no row accepts a counterpart in its place.
            int? replacement = null;
            // One bit per action. Example: action number 4 gives mask 16; null gives 0.
            int mask = action is null ? 0 : 1 << (int)action;
            if (replacement is not null) mask |= 1 << replacement.Value;
            string actionValue = replacement is null ? "$action" : "CASE WHEN (" + choicesColumn + " & $originalBit)<>0 THEN $action ELSE $replacement END";
            // A row changes only if its choices mask has the action's bit. A null action matches
            // every selected row, so nothing is rejected.
            command.CommandText = $"UPDATE sync_rows SET override_action = {actionValue}\nWHERE id IN (SELECT id FROM sync_selection) AND ($action IS NULL OR ({choicesColumn} & $mask) <> 0);";
            command.Parameters.AddWithValue("$action", action is null ? DBNull.Value : (int)action.Value);
            command.Parameters.AddWithValue("$mask", mask);
            if (replacement is not null)
            {
                command.Parameters.AddWithValue("$originalBit", 1 << (int)action!.Value);
                command.Parameters.AddWithValue("$replacement", replacement.Value);
            }
            int updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Rows selected but not updated are the rejected ones, whose reasons are collected
            // below.
            long rejected = selected - updated;
            var prohibited = new Dictionary<string, long>();
            if (rejected > 0 && action is not null)
            {
                // The fallback reason checks the Left file's presence for these four actions and
                // the Right file's for all others.
                string automaticGap = action is ComparisonAction.CopyLeftToRight or ComparisonAction.ReplaceRight or ComparisonAction.UpdateEvidenceRight or ComparisonAction.RenameRight ? "Left" : "Right";
                // A fixed reason reaches the query as a parameter, so its text is never read as SQL.
                string? unavailable = action is ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight ? LegacyOperationText.Template(OperationReason.Comparison_SqliteComparisonSession_ApplyActionAsync_EvidenceUpdatesNeedDifferent_Text)
                    : action is ComparisonAction.RemoveLeft or ComparisonAction.RemoveRight && _mode != ArchiveSyncMode.Mirror ? LegacyOperationText.Template(OperationReason.Comparison_SqliteComparisonSession_ApplyActionAsync_RemovalRequiresMirrorMode_Text)
                    : null;
                if (unavailable is not null) command.Parameters.AddWithValue("$unavailable", unavailable);
                // Per-row reason: the first matching condition wins, and a fixed reason for the
                // whole action replaces the CASE.
                string reason = unavailable is not null ? "$unavailable"
                    : $"CASE\n    WHEN comparison='MappingConflict' THEN 'The path has an ambiguous peer mapping.'\n    WHEN left_protection NOT IN ('','Protected') THEN 'The Left file is outside the Protected file scope.'\n    WHEN right_protection NOT IN ('','Protected') THEN 'The Right file is outside the Protected file scope.'\n    WHEN json_extract(payload,'$.{automaticGap}.File.PresenceState') IS NOT {(int)PresenceState.Present} THEN 'The {automaticGap} source file is not present.'\n    ELSE 'This action does not apply to this row. Refresh the comparison or choose another action.'\nEND";
                // Manifest rows get their own reasons, with the non-manifest reason as the ELSE
                // branch. The action number is spliced in as an integer literal.
                reason = "CASE WHEN json_type(payload,'$.Manifest')='object' THEN\n    CASE\n        WHEN comparison='Unprotected' THEN 'The archive path is outside Protected file scope.'\n        WHEN comparison='Review' THEN 'Resolve the conflicting checksum-file mappings first.'\n        WHEN right_protection NOT IN ('','Protected') THEN 'The archive file is outside Protected file scope.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.CreateExpectedMissing + " THEN 'This path already has an archive identity; use Save reference checksums instead.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.SaveManifestReference + " THEN 'This path has no archive identity; use Create expected file and save checksums instead.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.MarkUnexpected + " THEN 'Mark unexpected requires a present Expected archive-only location.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.RecordMissing + " THEN 'Record missing requires an unlisted Expected archive location.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.AcceptManifestRemoval + " THEN 'Accept removal requires an unlisted Expected file that is already Missing.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.RemoveUnexpectedRecord + " THEN 'Remove unexpected record requires an omitted Unexpected path with no newer check.'\n        WHEN " + (int)action + "=" + (int)ComparisonAction.RemoveRight + " THEN 'Removal requires an eligible, present archive file.'\n        ELSE 'This action is unavailable for this row in the selected import mode or file scope.'\n    END\nELSE " + reason + " END";
                // Counts rejected rows by reason. Example: 5 rejections, 3 ambiguous and 2 out of
                // scope, give two entries.
                command.CommandText = $"SELECT {reason}, COUNT(*) FROM sync_rows WHERE id IN (SELECT id FROM sync_selection) AND ({choicesColumn} & $mask)=0 GROUP BY 1;";
                await using var rejectionReader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await rejectionReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    prohibited[rejectionReader.GetString(0)] = rejectionReader.GetInt64(1);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // New overrides can change the effective action, so the cached count is reset.
            _countPredicate = null;
            return new ComparisonBulkResult(updated, rejected, prohibited.Count == 0 ? null : prohibited);
        }, cancellationToken);
    }
}
