/*
 * Keeps two kinds of file-selection data in SQLite: the per-archive catalog rows in files, and the
 * per-row results of a selection job together with that job's sequence counter.
 * WriteFileSelectionCatalogsAsync streams both archives' rows into files, carrying forward
 * presence state and exclusion timestamps already stored there, then deletes rows in the terminal
 * missing state. SaveFileSelectionRowResultAsync reads the operation's job_progress row, writes
 * one result under its current next_sequence and then advances that counter. Both methods open
 * their own connection, do all writes in one transaction and dispose the connection in finally.
 */
using System.Data;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IFileSelectionJobStore
{
    /// <summary>
    /// Rewrites the catalog rows of both archives from the given enumerations in one transaction.
    /// Only Create and Comparison are accepted.
    /// </summary>
    public async Task WriteFileSelectionCatalogsAsync(
        string operation,
        ArchiveReference left,
        ArchiveReference right,
        IAsyncEnumerable<ArchiveFile> leftRows,
        IAsyncEnumerable<ArchiveFile> rightRows,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any connection is opened, so an unsupported operation leaves the
        // database untouched.
        if (operation is not (FileSelectionOperations.Create or FileSelectionOperations.Comparison))
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogUnsupportedCatalogOperation, false), nameof(operation));
        // The connection is disposed in finally on every path, including failure.
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One transaction covers the reads, both archives' upserts and the cleanup. If either
            // enumeration or any statement throws, the transaction is disposed without commit and
            // nothing is written.
            await using var tx = connection.BeginTransaction();
            // Prior states are loaded per archive, so a state above MissingTerminal survives the
            // upsert.
            foreach (var item in new[] { (left, leftRows), (right, rightRows) })
            {
                var archive = item.Item1;
                var rows = item.Item2;
                await using var read = connection.CreateCommand();
                read.Transaction = tx;
                // ON CONFLICT(id) below needs a unique constraint on id, so each id appears at
                // most once here and states.Add cannot meet a duplicate key.
                read.CommandText = "SELECT f.id, f.presence_state, f.unmatched_since FROM files f WHERE f.archive_id=$archive ORDER BY f.id ASC;";
                read.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
                // Ids are matched with exact, case-sensitive comparison when looking up a row's
                // prior state.
                var states = new Dictionary<string, (long State, string? UnmatchedSince)>(StringComparer.Ordinal);
                await using (var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        states.Add(reader.GetString(0), (reader.GetInt64(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
                await using var insert = connection.CreateCommand();
                insert.Transaction = tx;
                // The Comparison statement leaves md5_primary out, so when it updates an existing
                // row that column keeps its stored value. Only Create writes md5_primary.
                insert.CommandText = operation == FileSelectionOperations.Comparison
                    ? "INSERT INTO files(id,archive_id,relative_path,name,extension,type_family,size,modified,blake3,blake3_state,xmp_state,xmp_size,md5_state,md5,classification,xmp_companion,presence_state,unmatched_since,verification_state,last_observed) VALUES($id,$archive,$path,$name,$ext,$type,$size,$modified,$hash,$hashState,$xmp,$xmpSize,$md5State,$md5,$class,$companion,$state,$since,$verification,$observed) ON CONFLICT(id) DO UPDATE SET archive_id=$archive,relative_path=$path,name=$name,extension=$ext,type_family=$type,size=$size,modified=$modified,blake3=$hash,blake3_state=$hashState,xmp_state=$xmp,xmp_size=$xmpSize,md5_state=$md5State,md5=$md5,classification=$class,xmp_companion=$companion,presence_state=$state,unmatched_since=$since,verification_state=$verification,last_observed=$observed;"
                    : "INSERT INTO files(id,archive_id,relative_path,name,extension,type_family,size,modified,blake3,blake3_state,xmp_state,xmp_size,md5_state,md5,classification,md5_primary,xmp_companion,presence_state,unmatched_since,verification_state,last_observed) VALUES($id,$archive,$path,$name,$ext,$type,$size,$modified,$hash,$hashState,$xmp,$xmpSize,$md5State,$md5,$class,$md5Primary,$companion,$state,$since,$verification,$observed) ON CONFLICT(id) DO UPDATE SET archive_id=$archive,relative_path=$path,name=$name,extension=$ext,type_family=$type,size=$size,modified=$modified,blake3=$hash,blake3_state=$hashState,xmp_state=$xmp,xmp_size=$xmpSize,md5_state=$md5State,md5=$md5,classification=$class,md5_primary=$md5Primary,xmp_companion=$companion,presence_state=$state,unmatched_since=$since,verification_state=$verification,last_observed=$observed;";
                // Every parameter starts as Text. The numeric ones are switched to Integer next.
                // md5_primary is bound only in the Create statement.
                foreach (var name in new[] { "$id","$archive","$path","$name","$ext","$type","$size","$modified","$hash","$hashState","$xmp","$xmpSize","$md5State","$md5","$class","$companion","$state","$since","$verification","$observed" }) insert.Parameters.Add(name, SqliteType.Text);
                // $md5Primary exists only when the statement names it, and the Contains checks
                // below keep the Comparison path from touching it.
                if (insert.CommandText.Contains("$md5Primary")) insert.Parameters.Add("$md5Primary", SqliteType.Integer);
                foreach (var name in new[] { "$size","$class","$companion","$state","$xmpSize","$md5Primary" }) if (insert.Parameters.Contains(name)) insert.Parameters[name].SqliteType = SqliteType.Integer;
                // Prepared once per archive, then reused for every row of that archive with new
                // parameter values.
                await insert.PrepareAsync(cancellationToken).ConfigureAwait(false);
                await foreach (var file in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    // The unmatched flag drives the state choice, the exclusion timestamp and the
                    // Create verification downgrade. If the id has no stored row, TryGetValue
                    // leaves prior as the default tuple, so its UnmatchedSince is null.
                    var unmatched = file.Companion == CompanionDesignation.UnmatchedXmp;
                    // A new or low-state row becomes NonPeerLoggedExclusion for an unmatched XMP
                    // and AcceptedSynchronized otherwise.
                    var state = states.TryGetValue(file.Id, out var prior) && prior.State > (long)VisiblePhysicalPresenceState.MissingTerminal ? prior.State : (long)(unmatched ? VisiblePhysicalPresenceState.NonPeerLoggedExclusion : VisiblePhysicalPresenceState.AcceptedSynchronized);
                    // unmatched_since is kept from an earlier exclusion, otherwise stamped with
                    // the current time. It is cleared for every other state.
                    var since = state != (long)VisiblePhysicalPresenceState.NonPeerLoggedExclusion ? null : prior.State == (long)VisiblePhysicalPresenceState.NonPeerLoggedExclusion ? prior.UnmatchedSince ?? Format(DateTimeOffset.UtcNow) : Format(DateTimeOffset.UtcNow);
                    // Verification is stored as the enum member name, not as its number.
                    var verification = file.Verification.ToString();
                    // Under Create, an unmatched XMP never keeps a Passed verification. It is
                    // stored as Incomplete.
                    if (unmatched && verification == nameof(VerificationState.Passed) && operation == FileSelectionOperations.Create) verification = nameof(VerificationState.Incomplete);
                    // The id is also the conflict key. A stored row with this id is updated in
                    // place, including its archive_id.
                    insert.Parameters["$id"].Value = file.Id;
                    insert.Parameters["$archive"].Value = archive.Id.ToString("D");
                    insert.Parameters["$path"].Value = file.RelativePath;
                    insert.Parameters["$name"].Value = file.Name;
                    // Optional values are written as SQL NULL through DBNull.Value rather than as
                    // empty text.
                    insert.Parameters["$ext"].Value = file.Extension is null ? DBNull.Value : file.Extension;
                    insert.Parameters["$type"].Value = file.TypeFamily.ToString();
                    insert.Parameters["$size"].Value = file.Size;
                    insert.Parameters["$modified"].Value = Format(file.Modified);
                    // A missing BLAKE3 value is stored as NULL, while blake3_state is still
                    // written from the hash state.
                    insert.Parameters["$hash"].Value = file.Hash.Blake3?.Value is { } b ? b : DBNull.Value;
                    insert.Parameters["$hashState"].Value = file.Hash.Blake3State.ToString();
                    insert.Parameters["$xmp"].Value = file.XmpHash.Blake3?.Value is { } xb ? xb : DBNull.Value;
                    insert.Parameters["$xmpSize"].Value = file.XmpSize is { } xs ? xs : DBNull.Value;
                    insert.Parameters["$md5State"].Value = file.Md5.Md5State.ToString();
                    insert.Parameters["$md5"].Value = file.Md5.Md5?.Value is { } md ? md : DBNull.Value;
                    // Classification, companion and md5_primary are stored as their enum integer
                    // values.
                    insert.Parameters["$class"].Value = (int)file.Classification;
                    if (insert.Parameters.Contains("$md5Primary")) insert.Parameters["$md5Primary"].Value = (int)file.Md5Primary;
                    insert.Parameters["$companion"].Value = (int)file.Companion;
                    // This is the value chosen above, so a prior state above MissingTerminal is
                    // written back unchanged.
                    insert.Parameters["$state"].Value = state;
                    insert.Parameters["$since"].Value = since is null ? DBNull.Value : since;
                    insert.Parameters["$verification"].Value = verification;
                    insert.Parameters["$observed"].Value = Format(file.LastObserved);
                    // Rows are written one at a time as the enumeration yields them, so the input
                    // is never held in memory as a whole.
                    await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // One command serves both deletes. Under Create the second statement reuses the $right
            // value bound here.
            await using (var cleanup = connection.CreateCommand())
            {
                cleanup.Transaction = tx;
                // After the upserts, rows in MissingTerminal are deleted for the archives in
                // scope. For Create every right-archive row is then removed. This runs in the same
                // transaction.
                cleanup.CommandText = operation == FileSelectionOperations.Comparison
                    ? "DELETE FROM files WHERE archive_id IN ($left,$right) AND presence_state=$missing;"
                    : "DELETE FROM files WHERE archive_id=$left AND presence_state=$missing;";
                // All three parameters are bound for both statements, although the Create form of
                // the first delete uses only $left and $missing.
                cleanup.Parameters.AddWithValue("$left", left.Id.ToString("D"));
                cleanup.Parameters.AddWithValue("$right", right.Id.ToString("D"));
                cleanup.Parameters.AddWithValue("$missing", (int)VisiblePhysicalPresenceState.MissingTerminal);
                await cleanup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                if (operation == FileSelectionOperations.Create)
                {
                    cleanup.CommandText = "DELETE FROM files WHERE archive_id=$right;";
                    await cleanup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            // Nothing written above is visible to other connections until this commit.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { await connection.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Stores one row result under the current job sequence. The job must be registered and have
    /// status 1.
    /// </summary>
    public async Task SaveFileSelectionRowResultAsync(FileSelectionOperationRowResult row, CancellationToken cancellationToken = default)
    {
        // Maps the row's enum to the operation key used in job_progress and in the result rows.
        // Any other value throws before a connection is opened.
        var operation = row.Operation switch
        {
            FileSelectionOperation.Create => FileSelectionOperations.Create,
            FileSelectionOperation.Comparison => FileSelectionOperations.Comparison,
            FileSelectionOperation.MatchingSynchronization => FileSelectionOperations.SyncMatching,
            FileSelectionOperation.NonMatchingSynchronization => FileSelectionOperations.SyncNonMatching,
            var other => throw new ArgumentOutOfRangeException(nameof(row), other, null)
        };
        // Disposed in finally. If the work fails before commit, the transaction is disposed and
        // nothing is kept.
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var transaction = connection.BeginTransaction();
            await using var next = connection.CreateCommand();
            next.Transaction = transaction;
            // The sequence is read inside the same transaction that later increments it, so the
            // read and the increment are applied together.
            next.CommandText = "SELECT next_sequence,status FROM job_progress WHERE operation=$operation;";
            next.Parameters.AddWithValue("$operation", operation);
            long sequence; int status;
            await using (var reader = await next.ExecuteReaderAsync(cancellationToken))
            {
                // An operation with no job_progress row has no sequence to store results under, so
                // this fails.
                if (!await reader.ReadAsync(cancellationToken))
                    throw new IOException(LegacyOperationText.Template(OperationReason.Mg1TerminalCatalogOperationNotRegistered, false));
                (sequence, status) = (reader.GetInt64(0), reader.GetInt32(1));
            }
            // Results are stored only while the job's status is 1. Any other status throws before
            // anything is written.
            if (status != 1) throw new IOException(ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Mg1TerminalCatalogMissingFileSelectionJobIdentity));
            await using var write = connection.CreateCommand();
            write.Transaction = transaction;
            // An existing identity is updated only while it is in state 5 with no final action.
            // Other open rows (state below 3) of the same sequence that share a left or right id
            // move to state 4. The job sequence always advances, even when the upsert changes
            // nothing.
            write.CommandText =
                """
                INSERT INTO file_selection_operation_rows(operation,operation_sequence,row_sequence,identity,left_id,right_id,proposed_action,final_action,state)
                VALUES($operation,$sequence,$rowSequence,$identity,$left,$right,$proposed,$final,$state)
                ON CONFLICT(identity) DO UPDATE SET final_action=$final,state=$state WHERE state=5 AND final_action IS NULL;
                UPDATE file_selection_operation_rows SET state=4 WHERE operation=$operation AND operation_sequence=$sequence AND identity<>$identity AND state<3 AND (left_id=$left OR right_id=$right);
                UPDATE job_progress SET next_sequence=next_sequence+1 WHERE operation=$operation;
                """;
            // $sequence is the value read before the increment. For example, with next_sequence 7
            // the row is stored under operation_sequence 7 and job_progress becomes 8.
            write.Parameters.AddWithValue("$operation", operation); write.Parameters.AddWithValue("$sequence", sequence);
            write.Parameters.AddWithValue("$rowSequence", row.RowSequence); write.Parameters.AddWithValue("$identity", row.Identity);
            // A null file id is bound as NULL. In the state-4 UPDATE, left_id=NULL is never true
            // in SQL, so a missing side moves no other rows.
            write.Parameters.AddWithValue("$left", row.LeftFileId is null ? DBNull.Value : row.LeftFileId);
            write.Parameters.AddWithValue("$right", row.RightFileId is null ? DBNull.Value : row.RightFileId);
            write.Parameters.AddWithValue("$proposed", (int)row.ProposedAction);
            // A null final action is stored as NULL. An existing row with a NULL final action in
            // state 5 is the only kind the conflict branch updates.
            write.Parameters.AddWithValue("$final", row.FinalAction is null ? DBNull.Value : (int)row.FinalAction.Value);
            write.Parameters.AddWithValue("$state", (int)row.FinalRowState);
            // One call runs all three statements in order: the upsert, the state-4 update and the
            // sequence increment.
            await write.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally { await connection.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// The data for one result row. Operation selects the job, RowSequence and Identity place the
    /// row, and the file ids tie it to catalog rows on either side.
    /// </summary>
    public sealed record FileSelectionOperationRowResult(
        FileSelectionOperation Operation,
        long RowSequence,
        string Identity,
        string? LeftFileId,
        string? RightFileId,
        FileSelectionAction ProposedAction,
        FileSelectionAction? FinalAction,
        FileSelectionRowState FinalRowState);
}
