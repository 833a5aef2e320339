/*
 * Reads one archive statistics snapshot, taking only a cancellation token.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveStatisticsSnapshotStore
{
    Task<ArchiveStatisticsSnapshot> GetArchiveStatisticsSnapshotAsync(CancellationToken cancellationToken);
}
