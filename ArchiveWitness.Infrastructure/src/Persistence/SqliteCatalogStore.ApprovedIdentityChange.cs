/*
 * Commits an approved identity change for a file as one SQLite transaction while the store's
 * writer lease is held. The file row is upserted, projected digest evidence tagged with the change
 * reason is persisted, and a "file.approved" audit event with previous and approved digests is
 * inserted. All three writes share one connection and transaction.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Enums;
using ArchiveWitness.Core.Errors;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.FileRefinement;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Atomic {file upsert + evidence persist + audit insert} transaction, run while the
    /// writer lease is held.
    /// </summary>
    public async Task CommitApprovedIdentityChangeAsync(
        FileRecord file,
        ApprovedIdentityChange change,
        CancellationToken cancellationToken)
    {
        // The lease is taken first and, through `await using`, released last, after the
        // transaction and connection are disposed, so no other writer interleaves.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await PersistProjectedDigestEvidenceAsync(
            connection,
            transaction,
            file,
            change.Reason,
            cancellationToken).ConfigureAwait(false);
        // The audit time is the change's ApprovedAtUtc, not the current clock; absent SHA-256
        // values are written as null.
        await InsertAuditEventAsync(
            connection,
            transaction,
            "file.approved",
            file.ArchiveId,
            file.Id,
            new
            {
                previous_digest = change.PreviousDigest,
                approved_digest = change.ApprovedDigest,
                previous_sha256 = change.PreviousSha256?.Value,
                approved_sha256 = change.ApprovedSha256?.Value,
                change.Reason,
            },
            change.ApprovedAtUtc,
            cancellationToken).ConfigureAwait(false);
        // If any earlier step throws, commit is skipped and disposing the transaction rolls back
        // all three writes.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
