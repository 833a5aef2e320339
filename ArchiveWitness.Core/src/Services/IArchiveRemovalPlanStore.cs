/*
 * Builds a removal plan for one archive folder from an entireFolder flag and an asynchronously
 * streamed sequence of matching paths.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveRemovalPlanStore
{
    Task<IArchiveRemovalPlan> PrepareRemovalAsync(
        ArchiveCatalog archive,
        string folder,
        bool entireFolder,
        IAsyncEnumerable<string> matchingPaths,
        CancellationToken cancellationToken);
}
