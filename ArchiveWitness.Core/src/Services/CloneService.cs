/*
 * Defines file roles, registration and sync options and clone result categories. It also declares
 * a clone service interface and a store that saves discovery results and checkpoints and serves
 * retry items. The store keys that data by job and archive id.
 */
namespace ArchiveWitness.Core.Services;

public enum ArchiveFileRole
{
    Ordinary,
    ManagedManifest
}

public enum ArchiveRegistrationPolicy
{
    AskEveryTime,
    InventoryOnly,
    InventoryAndCreateReferences
}

public enum CloneResultCategory
{
    Verified,
    Failed,
    SourceMismatch,
    Skipped,
    DiscoveryWarning
}

public enum ArchiveSyncMode
{
    Mirror,
    AddUpdateOnly
}

public interface IArchiveCloneService
{
    /// <summary>
    /// Reports progress as ArchiveScanProgress and receives an IResumableJobControl alongside the
    /// cancellation token.
    /// </summary>
    Task<ArchiveCloneSummary> CloneAsync(
        Guid jobId,
        ArchiveCloneDefinition definition,
        IResumableJobControl control,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken cancellationToken);
}

public interface IArchiveCloneCheckpointStore
{
    /// <summary>
    /// skippedItem is optional and defaults to null.
    /// </summary>
    Task SaveCloneDiscoveryResultsAsync(
        Guid jobId,
        Guid archiveId,
        IReadOnlyList<CloneDiscoveryResult> results,
        CancellationToken cancellationToken,
        PersistentJobItemRecord? skippedItem = null);

    /// <summary>
    /// Returns the PersistentJobItemRecord produced by committing the checkpoint.
    /// </summary>
    Task<PersistentJobItemRecord> CommitCloneCheckpointAsync(ArchiveCloneCheckpoint checkpoint, CancellationToken cancellationToken);

    /// <summary>
    /// Retry items and their count are both looked up by job id and target archive id; the count is
    /// a long.
    /// </summary>
    Task<IReadOnlyList<PersistentJobItemRecord>> GetCloneRetryItemsAsync(Guid jobId, Guid targetArchiveId, CancellationToken cancellationToken);

    Task<long> GetCloneRetryCountAsync(Guid jobId, Guid targetArchiveId, CancellationToken cancellationToken);

    Task ResetCloneInventoryAsync(Guid jobId, Guid archiveId, CancellationToken cancellationToken);
}
