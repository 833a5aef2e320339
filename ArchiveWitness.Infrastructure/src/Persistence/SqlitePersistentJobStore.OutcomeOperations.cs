/*
 * Upserts an operation outcome keyed by its identity, stamping it with the next sequence from
 * job_progress for the outcome's operation. The read, the counter increment and the write share
 * one transaction, so they commit together or not at all. Unlike the conflict decision path, an
 * existing row is replaced unconditionally, including its sequence and every count column.
 */
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore
{
    public async Task RecordOutcomeAsync(OperationOutcomeWrite outcome, CancellationToken cancellationToken = default)
    {
        // Validation runs before a connection is opened, so invalid input never touches the
        // database.
        ValidateOutcome(outcome);
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var transaction = connection.BeginTransaction();
            await using var next = connection.CreateCommand();
            next.Transaction = transaction;
            next.CommandText = "SELECT next_sequence FROM job_progress WHERE operation=$operation;";
            next.Parameters.AddWithValue("$operation", outcome.Operation);
            // An operation with no counter row gets sequence 0 every time, since the increment
            // below then matches no row.
            var sequence = (long)(await next.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L);
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE job_progress SET next_sequence=next_sequence+1 WHERE operation=$operation;";
            update.Parameters.AddWithValue("$operation", outcome.Operation);
            await update.ExecuteNonQueryAsync(cancellationToken);
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                    INSERT INTO operation_outcomes(operation, operation_sequence, reason, identity,
                        leaf_count, child_count, inventory_count, result_leaf_count,
                        result_total_size, job_exit_code, summary_payload)
                    VALUES($operation,$sequence,$reason,$identity,$leaves,$children,$inventory,$resultLeaves,$resultSize,$exit,$summary)
                    ON CONFLICT(identity) DO UPDATE SET operation_sequence=$sequence, reason=$reason, leaf_count=$leaves,
                        child_count=$children, inventory_count=$inventory, result_leaf_count=$resultLeaves,
                        result_total_size=$resultSize, job_exit_code=$exit, summary_payload=$summary;
                    """;
            insert.Parameters.AddWithValue("$operation", outcome.Operation);
            insert.Parameters.AddWithValue("$sequence", sequence);
            // The checked casts throw OverflowException instead of wrapping when a value falls
            // outside the int range.
            insert.Parameters.AddWithValue("$reason", checked((int)outcome.Reason));
            insert.Parameters.AddWithValue("$identity", outcome.Identity);
            insert.Parameters.AddWithValue("$leaves", outcome.LeafCount);
            insert.Parameters.AddWithValue("$children", outcome.ChildCount);
            insert.Parameters.AddWithValue("$inventory", outcome.InventoryCount);
            insert.Parameters.AddWithValue("$resultLeaves", outcome.ResultLeafCount);
            insert.Parameters.AddWithValue("$resultSize", outcome.ResultTotalSize);
            // A missing exit code or summary payload is stored as SQL NULL, and an upsert
            // overwrites an earlier value with NULL too.
            insert.Parameters.AddWithValue("$exit", outcome.ExitCode is null ? DBNull.Value : checked((int)outcome.ExitCode));
            insert.Parameters.AddWithValue("$summary", outcome.SummaryPayload is null ? DBNull.Value : outcome.SummaryPayload);
            // The upsert always inserts or updates exactly one row, so the affected-row count is
            // not checked here.
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally { await connection.DisposeAsync().ConfigureAwait(false); }
    }
}
