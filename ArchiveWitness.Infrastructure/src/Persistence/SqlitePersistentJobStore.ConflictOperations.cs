/*
 * Records a decision about a conflict as an operation outcome inside one transaction, taking a
 * sequence number from the counter stored under the proposal reason's operation text rather than
 * under the action's own operation. The outcome identity joins the conflict operation and both
 * ids. An existing row for that identity is overwritten only while it still holds the proposal
 * reason at exactly the previous sequence; otherwise the call throws and nothing is committed.
 */
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Abstractions;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore
{
    public async Task RecordConflictCopyDecisionAsync(string conflictOperation, string? leftId, string? rightId, string actionOperation, string outcomeReason, CancellationToken cancellationToken = default)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        long next;
        try
        {
            conflictOperation = ValidateOperationIdentity(conflictOperation);
            actionOperation = ValidateOperationIdentity(actionOperation);
            outcomeReason = ValidateOperationIdentity(outcomeReason);
            // The outcome reason must map back to the stated action operation, so a mismatched
            // pair is rejected before any write.
            if (OutcomeFactory.OperationFor(ParseOutcomeReason(outcomeReason)) != actionOperation)
                throw new ArgumentException("The verified operation and outcome must describe the same controlled-write action.");
            await using var tx = connection.BeginTransaction();
            // A missing counter row yields 0, and the following update then changes nothing, so
            // the counter does not advance.
            await using (var read = connection.CreateCommand()) { read.Transaction = tx; read.CommandText = "SELECT next_sequence FROM job_progress WHERE operation=$operation;"; read.Parameters.AddWithValue("$operation", LegacyOperationText.Template(OperationReason.ConflictAcceptedSynchronizedLeftBeforeRightInSortedIndex, false)); next = (long)(await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L); }
            await using (var update = connection.CreateCommand()) { update.Transaction = tx; update.CommandText = "UPDATE job_progress SET next_sequence=next_sequence+1 WHERE operation=$operation;"; update.Parameters.AddWithValue("$operation", LegacyOperationText.Template(OperationReason.ConflictAcceptedSynchronizedLeftBeforeRightInSortedIndex, false)); await update.ExecuteNonQueryAsync(cancellationToken); }
            await using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            // Identity takes the form "conflict:left:right", with null ids as empty text. Example:
            // a stored row with the proposal reason at sequence 4 and a fresh sequence of 5 gets
            // its reason replaced; if the fresh sequence were 7, the WHERE fails, no row changes,
            // and the call throws below.
            insert.CommandText = "INSERT INTO operation_outcomes(operation,operation_sequence,reason,identity,leaf_count,child_count,inventory_count,result_leaf_count,result_total_size,summary_payload) VALUES($operation,$sequence,$reason,$identity,0,0,0,0,0,NULL) ON CONFLICT(identity) DO UPDATE SET reason=$reason WHERE reason=$proposed AND operation_sequence=$previous;";
            insert.Parameters.AddWithValue("$operation", actionOperation); insert.Parameters.AddWithValue("$sequence", next); insert.Parameters.AddWithValue("$reason", checked((int)ParseOutcomeReason(outcomeReason))); insert.Parameters.AddWithValue("$identity", conflictOperation + ":" + (leftId ?? "") + ":" + (rightId ?? "")); insert.Parameters.AddWithValue("$proposed", checked((int)OperationReason.ConflictAcceptedSynchronizedLeftBeforeRightInSortedIndex)); insert.Parameters.AddWithValue("$previous", next - 1);
            // Throwing here skips the commit, and disposing the uncommitted transaction rolls back
            // the counter increment as well.
            if (await insert.ExecuteNonQueryAsync(cancellationToken) != 1) throw new IOException("A later operation decision already supersedes that conflict sequence.");
            await tx.CommitAsync(cancellationToken);
        }
        finally { await connection.DisposeAsync().ConfigureAwait(false); }
    }
}
