/*
 * Recomputes the stored duplicate state of file rows in one archive for a chosen set of digests,
 * under the database writer lock and inside one transaction. The normalized digests are staged in
 * an affected_digests table. A shared helper then refreshes present copies, and two UPDATE
 * statements settle missing expected-root copies. Every step uses the same connection and
 * transaction, so all changes commit together or not at all.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Linq;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>Location/scope-aware catalog persistence.</summary>
public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore, IArchiveContentCheckpointStore, IFileDigestStore, IChecksumManifestStore, IChecksumManifestProgressStore, IFileScopeStore, IMediaEvidenceStore, IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore, IBulkCatalogDecisionStore, IArchiveCloneCheckpointStore, IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore, IArchiveSyncEvidenceCheckpointStore
{
    /// <summary>
    /// Recomputes the duplicate states of the given digests in one transaction. Missing expected-root copies
    /// become unique, or removed copies when a protected present copy with the same digest remains.
    /// </summary>
    public async Task RefreshDuplicateStatesAsync(Guid archiveId, IReadOnlyCollection<FileDigestValue> digests, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(digests);
        // Normalizing before Distinct makes two inputs that normalize alike count as one digest.
        var values = digests.Select(value => value.Normalize()).Distinct().ToArray();
        // An empty set returns before the writer lock is taken or a connection is opened.
        if (values.Length == 0) return;
        // The lock is disposed last, after the transaction and connection, so it covers the
        // commit.
        await using var _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The affected_digests table must exist before the next step and the UPDATEs below,
        // because both join against it.
        await ArchiveWitnessCatalogStore.CreateAffectedDigestTableAsync(connection, transaction, values, cancellationToken).ConfigureAwait(false);
        await ArchiveWitnessCatalogStore.RefreshAffectedPresentDuplicateStatesAsync(connection, transaction, archiveId, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The two statements run in order, and the second overrides the first. The first resets
        // every missing expected-root row with an affected approved digest to unique. The second
        // then marks protected ones as removed copies when another protected, present,
        // expected-root row matches. Example: missing protected A and present protected B both
        // carry digest D, so A ends as RemovedCopy; if B is not protected, A stays Unique.
        // COALESCE lets a peer without a current digest match by its approved digest.
        command.CommandText = """
        UPDATE files AS missing SET duplicate_state = $unique
        WHERE missing.archive_id = $archiveId
          AND missing.location_role = $expected
          AND missing.presence_state = $missing
          AND EXISTS (
              SELECT 1 FROM affected_digests AS affected
              WHERE affected.algorithm = missing.approved_digest_algorithm
                AND affected.digest = missing.approved_digest);

        UPDATE files AS missing SET duplicate_state = $removedCopy
        WHERE missing.archive_id = $archiveId
          AND missing.location_role = $expected
          AND missing.scope_treatment = $protectedScope
          AND missing.presence_state = $missing
          AND missing.approved_digest IS NOT NULL
          AND EXISTS (
              SELECT 1 FROM affected_digests AS affected
              WHERE affected.algorithm = missing.approved_digest_algorithm
                AND affected.digest = missing.approved_digest)
          AND EXISTS (
              SELECT 1 FROM files AS peer
              WHERE peer.archive_id = missing.archive_id
                AND peer.id <> missing.id
                AND peer.scope_treatment = $protectedScope
                AND peer.location_role = $expected
                AND peer.presence_state = $present
                AND COALESCE(peer.current_digest_algorithm, peer.approved_digest_algorithm) = missing.approved_digest_algorithm
                AND COALESCE(peer.current_digest, peer.approved_digest) = missing.approved_digest);
        """;
        // Enum values are bound as their integer values.
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$removedCopy", (int)DuplicateState.RemovedCopy);
        command.Parameters.AddWithValue("$expected", (int)LocationRole.Expected);
        command.Parameters.AddWithValue("$missing", (int)PresenceState.Missing);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        // The archive id is bound in its hyphenated "D" text form.
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // If anything throws before this commit, disposing the uncommitted transaction rolls every
        // step back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
