/*
 * Accepts one archive's duplicate group, identified by its digest, with a timestamp and note, and
 * returns the acceptance result.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IAtomicDuplicateAcceptanceStore
{
    Task<DuplicateGroupAcceptanceResult> AcceptDuplicateGroupAsync(
        Guid archiveId,
        FileDigestValue digest,
        DateTimeOffset acceptedAtUtc,
        string note,
        CancellationToken cancellationToken);
}
