using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Durable fact store for the Archive Witness catalog, backed by SQLite.
/// Writes are serialized by acquiring the database writer first.
/// </summary>
public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Persists one file row.
    /// </summary>
    /// <param name="file">File.</param>
    /// <param name="cancellationToken">A token observed while this workflow runs.</param>
    public async Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The writer is taken before the connection and transaction open and is held until this
        // method returns, so the commit below runs while no other writer can start; taking it
        // later would let two writers interleave.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // The file row's digest projection is written in the same
        // transaction as the file row itself, so neither is persisted
        // without the other.
        await PersistProjectedDigestEvidenceAsync(
                connection,
                transaction,
                file,
                LegacyOperationText.Template(OperationReason.DigestObservedFlushed),
                cancellationToken)
            .ConfigureAwait(false);
        // Nothing is stored until this commit; if any step above throws or the token is cancelled,
        // disposing the uncommitted transaction discards both the file row and its digest
        // evidence.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
