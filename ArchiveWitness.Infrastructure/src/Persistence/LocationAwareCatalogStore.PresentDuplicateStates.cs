/*
 * Recomputes duplicate states for present files through the shared catalog routine, then marks
 * missing expected protected files as removed copies when a present expected protected peer in the
 * same archive holds the same digest. Both steps run under the database writer lock and in one
 * transaction, so they commit together.
 */
using ArchiveWitness.Core;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore
{
    /// <summary>
    /// A null archiveId refreshes every archive; otherwise only rows of that archive are touched.
    /// </summary>
    private async Task RefreshPresentDuplicateStatesAsync(
        Guid? archiveId,
        CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The shared refresh runs first; the update below then overrides only missing rows whose
        // state is not already RemovedCopy.
        await ArchiveWitnessCatalogStore.RefreshPresentDuplicateStatesAsync(connection, transaction, archiveId, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A peer's digest is its current one, falling back to approved; both algorithm and digest
        // must equal the missing row's approved values.
        command.CommandText = """
UPDATE files AS missing
SET duplicate_state = $removedCopy
WHERE ($archiveId IS NULL OR missing.archive_id = $archiveId)
  AND missing.location_role = $expected
  AND missing.scope_treatment = $protectedScope
  AND missing.presence_state = $missing
  AND missing.approved_digest IS NOT NULL
  AND missing.duplicate_state != $removedCopy
  AND EXISTS (
      SELECT 1 FROM files AS peer
      WHERE peer.archive_id = missing.archive_id
        AND peer.id <> missing.id
        AND peer.scope_treatment = $protectedScope
        AND peer.location_role = $expected
        AND peer.presence_state = $present
        AND COALESCE(peer.current_digest_algorithm, peer.approved_digest_algorithm) = missing.approved_digest_algorithm
        AND COALESCE(peer.current_digest, peer.approved_digest) = missing.approved_digest
  );
""";
        command.Parameters.AddWithValue("$removedCopy", (int)DuplicateState.RemovedCopy);
        command.Parameters.AddWithValue("$expected", (int)LocationRole.Expected);
        command.Parameters.AddWithValue("$missing", (int)PresenceState.Missing);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        // The Guid is sent as hyphenated text; null becomes DBNull, so the IS NULL branch matches
        // all archives.
        command.Parameters.AddWithValue("$archiveId", archiveId is { } id ? id.ToString("D") : DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is committed until both steps succeed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
