/*
 * Records a file approval as one transaction under the database's writer lock: the file row is
 * upserted, its digest evidence is stored with the change reason, and a file.approved audit event
 * keeps the previous and approved digests.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    public async Task ApproveFileAsync(FileIntegrityRecord file, ApprovedVersionChange change, CancellationToken cancellationToken)
    {
        // Declared first, the writer is disposed last, after the transaction and connection.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // If any write throws, the transaction is disposed uncommitted and all writes roll back.
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await PersistProjectedDigestEvidenceAsync(connection, transaction, file, change.Reason, cancellationToken).ConfigureAwait(false);
        await InsertAuditEventAsync(connection, transaction, "file.approved", file.ArchiveId, file.Id,
            new { change.PreviousDigest, change.ApprovedDigest, PreviousSha256 = change.PreviousSha256?.Value, ApprovedSha256 = change.ApprovedSha256?.Value, change.Reason }, change.ApprovedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
