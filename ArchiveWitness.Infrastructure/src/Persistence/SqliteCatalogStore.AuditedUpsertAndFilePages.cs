/*
 * Writes a file record together with its audit event in one transaction, and reads file search
 * results one page at a time with a total match count. The upsert acquires the database writer
 * before opening its connection and commits only after both the file row and the audit row are
 * written. The page query runs its row selection and its count inside one transaction so both see
 * the same snapshot. Cancelling the page query interrupts the running SQLite statement, which
 * surfaces as an OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;



/// <summary>
/// SQLite-backed catalog persistence with WAL mode, typed records, and versioned migrations.
/// </summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Persists a file update and its audit event atomically.
    /// </summary>
    public async Task UpsertFileAndRecordAuditEventAsync(
        FileIntegrityRecord file,
        string eventType,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);

        // The writer is taken before the connection and transaction, so it is disposed last and
        // stays held until the transaction has been committed or rolled back.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await InsertAuditEventAsync(
            connection,
            transaction,
            eventType,
            file.ArchiveId,
            file.Id,
            new
            {
                PreviousPath = file.PreviousRelativePath,
                NewPath = file.RelativePath,
                RelocationReviewState = file.RelocationReviewState.ToString()
            },
            occurredAtUtc,
            cancellationToken).ConfigureAwait(false);
        // If either write throws, the commit is skipped and disposing the uncommitted transaction
        // rolls back both, so a file change is not kept without its audit event.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Retrieves one bounded page of stored files matching the supplied query.
    /// </summary>
    public async Task<FileSearchPage> GetFilePageAsync(
        FileSearchQuery query,
        long? knownTotalCount = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Cancelling the token calls sqlite3_interrupt on this connection's handle, aborting
        // whichever statement is running; the registration is removed when the method returns.
        using var interruption = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));

        try
        {
            // Selection and count share this transaction so the total describes the same catalog
            // state the page rows came from.
            await using var transaction = connection.BeginTransaction();

            await using var selection = CreateFileSelectCommand(connection);
            selection.Transaction = transaction;
            var predicates = ConfigureFileSearchPredicates(selection, query);
            var direction = query.SortDescending ? "DESC" : "ASC";
            // Relative path, archive_id and id are appended as tie-breakers after the requested
            // column, so rows with equal sort values keep a fixed order and do not shift between
            // pages.
            selection.CommandText +=
                $" {predicates} ORDER BY {GetFileSortExpression(query.SortColumn)} {direction}, " +
                $"relative_path COLLATE NOCASE {direction}, archive_id, id LIMIT $limit OFFSET $offset;";
            // Out-of-range values are clamped: a Limit of 0 or -5 becomes 1, and an Offset of -10
            // becomes 0.
            selection.Parameters.AddWithValue("$limit", Math.Max(query.Limit, 1));
            selection.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0L));

            var records = await ReadFilesAsync(selection, cancellationToken).ConfigureAwait(false);
            // A supplied total is accurate only for a transactionally identical
            // predicate, archive set, detail policy, and catalog generation.
            var totalCount = knownTotalCount ??
                await CountMatchingFilesAsync(connection, transaction, query, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new FileSearchPage(records, totalCount);
        }
        catch (SqliteException exception) when (cancellationToken.IsCancellationRequested &&
            exception.SqliteErrorCode == 9)
        {
            // SQLite error code 9 is SQLITE_INTERRUPT; it is turned into a cancellation only when
            // the token was cancelled, keeping the SQLite error as the inner exception, while
            // other SQLite errors propagate unchanged.
            throw new OperationCanceledException(
                "The superseded catalog query was interrupted.",
                exception,
                cancellationToken);
        }
    }

    /// <summary>
    /// Retrieves the stored files matching the supplied query.
    /// </summary>
    public async Task<IReadOnlyList<FileIntegrityRecord>> GetFilesAsync(FileSearchQuery query, CancellationToken cancellationToken)
    {
        // Only the records are returned; the page's total count is discarded.
        var page = await SearchFilePageAsync(query, cancellationToken).ConfigureAwait(false);
        return page.Records;
    }
}
