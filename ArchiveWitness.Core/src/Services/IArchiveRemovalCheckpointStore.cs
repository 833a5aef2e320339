/*
 * Commits a removal job item's outcome: whether it was removed, a message, and a timestamp.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveRemovalCheckpointStore
{
    Task CommitRemovalAsync(
        PersistentJobItemRecord item,
        bool removed,
        string message,
        DateTimeOffset atUtc,
        CancellationToken cancellationToken);
}
