/*
 * Opens a comparison session for the archive link identified by linkId.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveSyncComparisonStore
{
    Task<IComparisonSession> OpenComparisonAsync(Guid linkId, CancellationToken cancellationToken);
}
