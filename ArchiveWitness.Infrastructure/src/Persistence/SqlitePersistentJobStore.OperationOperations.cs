/*
 * Reads one page of stored operation outcomes from SQLite into records on a short-lived connection
 * that is disposed afterwards.
 */
using ArchiveWitness.Core.Abstractions;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore
{
    /// <summary>
    /// Returns at most maximumPageSize outcomes ordered by operation, then identity. The limit must
    /// be positive.
    /// </summary>
    public async Task<IReadOnlyList<OperationOutcomeRecord>> ReadOperationOutcomesAsync(int maximumPageSize, CancellationToken cancellationToken = default)
    {
        // Rejects zero and negative limits before any connection is opened.
        if (maximumPageSize <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPageSize));
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var command = connection.CreateCommand();
            // Rows come back in a fixed order by operation, then identity, with no offset, so
            // every call returns the first page.
            command.CommandText = "SELECT operation,identity,reason,leaf_count,child_count,inventory_count,result_leaf_count,result_total_size,job_exit_code,summary_payload FROM operation_outcomes ORDER BY operation ASC,identity ASC LIMIT $page;";
            command.Parameters.AddWithValue("$page", maximumPageSize);
            var records = new List<OperationOutcomeRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A NULL exit code becomes null. Otherwise the stored integer is cast to
                // JobExitCode.
                JobExitCode? exit = reader.IsDBNull(8) ? null : (JobExitCode)reader.GetInt64(8);
                // Every record carries the operation held in the stored column.
                records.Add(new(reader.GetString(0), reader.GetString(1), (OutcomeReason)reader.GetInt32(2), reader.GetInt64(3), reader.GetInt64(4), reader.GetInt64(5), reader.GetInt64(6), reader.GetInt64(7), exit, reader.IsDBNull(9) ? null : reader.GetString(9)));
            }
            // An empty table gives an empty list, not null.
            return records;
        }
        finally { await connection.DisposeAsync().ConfigureAwait(false); }
    }
}
