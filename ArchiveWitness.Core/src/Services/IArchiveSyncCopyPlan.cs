/*
 * A prepared sync-copy job plan whose copy targets are read in pages by offset and limit, with
 * dependencies read separately.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveSyncCopyPlan : IPreparedJobPlan
{
    Task<IReadOnlyList<ArchiveSyncCopyTarget>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken);
    Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken);
}
