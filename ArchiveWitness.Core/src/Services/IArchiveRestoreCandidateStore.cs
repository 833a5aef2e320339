/*
 * Pages restore candidates for one target file by offset and limit, with a flag that extends the
 * search to all archives.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveRestoreCandidateStore
{
    Task<ArchiveRestoreCandidatePage> FindRestoreCandidatesAsync(
        Guid targetFileId,
        bool allArchives,
        int offset,
        int limit,
        CancellationToken cancellationToken);
}
