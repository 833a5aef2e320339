/*
 * Searches the file catalog one page at a time on its own SQLite connection. The page query and,
 * when needed, the total count run inside one deferred transaction, so both read the same
 * snapshot. Cancelling the token interrupts the SQLite statement that is running, and the
 * interrupt error that results is rethrown as an OperationCanceledException.
 */
using System.Buffers;
using System.Threading;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    public async Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, long? knownTotalCount, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Calling sqlite3_interrupt lets cancellation stop a statement that is already executing.
        // The registration is disposed in the finally, before the connection itself is disposed.
        var registration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
        try
        {
            IReadOnlyList<FileIntegrityRecord> records;
            long totalCount;
            try
            {
                await using var transaction = connection.BeginTransaction(deferred: true);
                await using var select = CreateFileSelectCommand(connection);
                select.Transaction = transaction;
                var filters = ConfigureFileSearchPredicates(select, query);
                var direction = query.SortDescending ? "DESC" : "ASC";
                // Ties on the chosen sort column are broken by relative path, archive id and id,
                // which keeps the row order stable from one offset page to the next.
                select.CommandText += $" {filters} ORDER BY {GetFileSortExpression(query.SortColumn)} {direction}, relative_path COLLATE NOCASE {direction}, archive_id, id LIMIT $limit OFFSET $offset;";
                // Limit is clamped to at least 1 and offset to at least 0; for example, Limit 0
                // with Offset -5 becomes LIMIT 1 OFFSET 0.
                select.Parameters.AddWithValue("$limit", Math.Max(query.Limit, 1));
                select.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0L));
                records = await ReadFilesAsync(select, cancellationToken).ConfigureAwait(false);
                // A non-null knownTotalCount skips the count query entirely and is returned
                // unchanged.
                totalCount = knownTotalCount ?? await CountMatchingFilesAsync(connection, transaction, query, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new FileSearchPage(records, totalCount);
            }
            catch (SqliteException exception) when (cancellationToken.IsCancellationRequested && exception.SqliteErrorCode == 9)
            {
                // Error code 9 is SQLITE_INTERRUPT. It is reported as cancellation only when the
                // token was cancelled; any other SQLite error propagates unchanged.
                throw new OperationCanceledException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SearchFilePageAsync_TheSupersededCatalogQuery_Text, false), exception, cancellationToken);
            }
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>
    /// Drops the total count and returns only the page's records.
    /// </summary>
    public async Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(FileSearchQuery query, CancellationToken cancellationToken = default) => (await SearchFilePageAsync(query, cancellationToken).ConfigureAwait(false)).Records;
}
