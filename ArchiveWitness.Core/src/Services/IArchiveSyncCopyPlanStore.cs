/*
 * Prepares a sync-copy plan for a peer link between a left and a right archive from an
 * asynchronously streamed selection of comparison rows.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveSyncCopyPlanStore
{
    Task<IArchiveSyncCopyPlan> PrepareSyncCopyAsync(
        PeerArchiveLink link,
        ArchiveCatalog left,
        ArchiveCatalog right,
        IAsyncEnumerable<ComparisonPageRow> selection,
        CancellationToken cancellationToken);
}
