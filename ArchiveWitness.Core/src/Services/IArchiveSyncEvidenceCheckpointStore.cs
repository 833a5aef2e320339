/*
 * Checkpoint operations for sync job items: committing evidence and committing a rename each
 * return an updated item record, and a rename can be validated separately.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveSyncEvidenceCheckpointStore
{
    Task<PersistentJobItemRecord> CommitSyncEvidenceAsync(
        PersistentJobItemRecord item,
        DateTimeOffset atUtc,
        CancellationToken token);

    Task<PersistentJobItemRecord> CommitSyncRenameAsync(
        PersistentJobItemRecord item,
        FileScopeTreatment destinationScope,
        DateTimeOffset atUtc,
        CancellationToken token);

    Task ValidateSyncRenameAsync(PersistentJobItemRecord item, CancellationToken token);
}
