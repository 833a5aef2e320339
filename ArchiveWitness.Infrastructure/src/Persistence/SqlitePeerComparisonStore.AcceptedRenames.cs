/*
 * Merges renames inside the open transaction. A row holding a file on only one side can list
 * accepted previous paths. If another row holds the file at one of those paths on only the other
 * side, the first row takes that file and the other row is deleted. A temporary table first
 * records which one-sided rows claim each folded previous path, so a path claimed by several rows
 * is caught. The sync master's side is processed first, and each side is scanned in id-ordered
 * pages of 500. Ambiguous or disallowed pairings flag every row involved for review instead of
 * merging them.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;
public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore {
    /// <summary>
    /// Pairs the one-sided rows of a file renamed on one side with the row that still holds it
    /// under its earlier path on the other, so the rename shows as one row.
    /// </summary>
    private static async Task PairAcceptedRenamesAsync(SqliteConnection connection, SqliteTransaction transaction, PeerArchiveLink link, CancellationToken token) {
        // A row changed here is written back with every derived column recomputed from it.
        async Task SaveComparisonRowAsync(long rowId, ComparisonRow changed)
        {
            await using var update = SqliteComparisonSession.CreateRowCommand(connection, transaction, update: true);
            var values = SqliteComparisonSession.RowValues(changed);
            // Parameters are filled by position, so this relies on RowValues returning values in
            // the order CreateRowCommand declares its parameters.
            for (var index = 0; index < values.Length; index++) update.Parameters[index].Value = values[index];
            update.Parameters["$id"].Value = rowId;
            await update.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }
        // Each claim is keyed by side and the sync_fold form of the previous path. The 0 and 1
        // written here are later compared with the side enum cast to long. The primary key with OR
        // IGNORE drops repeated claims of one path by one row.
        await using (var create=connection.CreateCommand()) { create.Transaction=transaction;create.CommandText=@"CREATE TEMP TABLE sync_rename_history(source_id INTEGER,side INTEGER,previous TEXT,PRIMARY KEY(side,previous,source_id));
INSERT OR IGNORE INTO sync_rename_history SELECT r.id,0,sync_fold(p.value) FROM sync_rows r,json_each(r.payload,'$.Left.File.AcceptedPreviousPaths') p WHERE json_extract(r.payload,'$.Right.File') IS NULL;
INSERT OR IGNORE INTO sync_rename_history SELECT r.id,1,sync_fold(p.value) FROM sync_rows r,json_each(r.payload,'$.Right.File.AcceptedPreviousPaths') p WHERE json_extract(r.payload,'$.Left.File') IS NULL;";await create.ExecuteNonQueryAsync(token).ConfigureAwait(false);}
        // Renames on the sync master's side are paired before those on the other side. oldPath
        // names the side holding the renamed file, and newPath names the side that must be empty
        // on this row.
        foreach(var side in link.SyncMaster==PeerComparisonSideKind.Left?new[]{PeerComparisonSideKind.Left,PeerComparisonSideKind.Right}:new[]{PeerComparisonSideKind.Right,PeerComparisonSideKind.Left}){var oldPath=side==PeerComparisonSideKind.Left?"Left":"Right";var newPath=side==PeerComparisonSideKind.Left?"Right":"Left";var pathColumn=side==PeerComparisonSideKind.Left?"left_path":"right_path";long after=0;
        // Pages are keyed on id. The filter skips rows already renamed or flagged for review, and
        // after moves past each page, so rows written back during a page are not read again.
        while(true){var batch=new List<(long Id,ComparisonRow Row)>();await using(var statement=connection.CreateCommand()){statement.Transaction=transaction;statement.CommandText=$"SELECT id,payload FROM sync_rows WHERE id>$after AND json_extract(payload,'$.Rename') IS NULL\r\n    AND json_extract(payload,'$.SyncReviewReason') IS NULL AND json_extract(payload,'$.{newPath}.File') IS NULL\r\n    AND json_array_length(payload,'$.{oldPath}.File.AcceptedPreviousPaths')>0 ORDER BY id LIMIT 500;";statement.Parameters.AddWithValue("$after",after);await using var rows=await statement.ExecuteReaderAsync(token).ConfigureAwait(false);while(await rows.ReadAsync(token).ConfigureAwait(false))batch.Add((rows.GetInt64(0),JsonSerializer.Deserialize<ComparisonRow>(rows.GetString(1))!));}
        if(batch.Count==0)break;foreach(var (id,row) in batch){var current=side==PeerComparisonSideKind.Left?row.Left:row.Right;var accepted=new Dictionary<long,(ComparisonRow Row,string Previous)>();var duplicateSource=new Dictionary<long,ComparisonRow>();
        // Candidates for a previous path are other rows whose path on this side folds to it, that
        // have no file on this side, and whose other-side file has presence state 0.
        foreach(var old in current.File.AcceptedPreviousPaths){await using var statement=connection.CreateCommand();statement.Transaction=transaction;statement.CommandText=$"SELECT id,payload FROM sync_rows WHERE id<>$source AND sync_fold({pathColumn})=sync_fold($old)\r\n    AND json_extract(payload,'$.{oldPath}.File') IS NULL\r\n    AND json_extract(payload,'$.{newPath}.File.PresenceState')=$present;";statement.Parameters.AddWithValue("$source",id);statement.Parameters.AddWithValue("$old",old);statement.Parameters.AddWithValue("$present",0);
        // TryAdd keeps the first previous path that found a given candidate row.
        await using var duplicates=await statement.ExecuteReaderAsync(token).ConfigureAwait(false);var duplicate=false;while(await duplicates.ReadAsync(token).ConfigureAwait(false)){duplicate=true;accepted.TryAdd(duplicates.GetInt64(0),(JsonSerializer.Deserialize<ComparisonRow>(duplicates.GetString(1))!,old));}
        // Claimants of a path are gathered only when a candidate exists. The current row normally
        // claims the path too, so a count of one means no other row does.
        await duplicates.DisposeAsync().ConfigureAwait(false);if(!duplicate)continue;statement.Parameters.Clear();statement.CommandText="SELECT r.id,r.payload FROM sync_rename_history h JOIN sync_rows r ON r.id=h.source_id WHERE h.side=$side AND h.previous=sync_fold($old);";statement.Parameters.AddWithValue("$side",(long)side);statement.Parameters.AddWithValue("$old",old);await using var history=await statement.ExecuteReaderAsync(token).ConfigureAwait(false);while(await history.ReadAsync(token).ConfigureAwait(false))duplicateSource.TryAdd(history.GetInt64(0),JsonSerializer.Deserialize<ComparisonRow>(history.GetString(1))!);}
        // Example: this row has Left at b/x.txt, accepted previous path a/x.txt and no Right, and
        // another row has only Right at a/x.txt. That other row is the match, and its Right
        // becomes newSide.
        if(accepted.Count==0)continue;var match=accepted.Values.First(); var newSide=side==PeerComparisonSideKind.Left?match.Row.Right:match.Row.Left;
        // Several candidates or claimants, a mapping conflict, a match already under review, or a
        // pair the planner refuses marks this row, every claimant and every candidate with the
        // stale-plan reason, which keeps them out of later pages.
        if(accepted.Count!=1||duplicateSource.Count!=1||row.Status==PeerComparisonStatus.MappingConflict||match.Row.Status==PeerComparisonStatus.MappingConflict||match.Row.SyncReviewReason!=null||!ArchiveSyncPlanner.CanRename(current.File,newSide.File)){var reason=LegacyOperationText.Template(OperationReason.Comparison_StaleExecutionPlan);await SaveComparisonRowAsync(id,row with{SyncReviewReason=reason,EvidenceSummary=reason});foreach(var item in duplicateSource)await SaveComparisonRowAsync(item.Key,item.Value with{SyncReviewReason=reason,EvidenceSummary=reason});foreach(var item in accepted)await SaveComparisonRowAsync(item.Key,item.Value.Row with{SyncReviewReason=reason,EvidenceSummary=reason});continue;}
        // The row keeps its own side, takes the match's other-side file, becomes Matching and
        // records the moved side and its previous path.
        var renamedSide=(side==PeerComparisonSideKind.Left?row.Right:row.Left) with{File=newSide.File};var renamed=row with{Left=side==PeerComparisonSideKind.Left?row.Left:renamedSide,Right=side==PeerComparisonSideKind.Left?renamedSide:row.Right,Status=PeerComparisonStatus.Matching,Rename=new ArchiveSyncRename(side,match.Previous,null),EvidenceSummary=LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_SyncRenames_PairAcceptedRenamesAsync_AnAcceptedSourceRename_EvidenceSummary)};await SaveComparisonRowAsync(id,renamed);
        // The match's file now lives on the merged row, so the match's row is removed. Single
        // holds because exactly one candidate passed the check above.
        await using var delete=connection.CreateCommand();delete.Transaction=transaction;delete.CommandText="DELETE FROM sync_rows WHERE id=$id;";delete.Parameters.AddWithValue("$id",accepted.Keys.Single());await delete.ExecuteNonQueryAsync(token).ConfigureAwait(false);}after=batch[^1].Id;}}
    }
}
