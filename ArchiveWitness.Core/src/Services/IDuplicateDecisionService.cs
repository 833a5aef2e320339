/*
 * Authorizes a chosen set of member file ids within one archive's duplicate group, identified by
 * its digest, with a time and a note.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IDuplicateDecisionService
{
    Task AuthorizeMembersAsync(
        Guid archiveId,
        FileDigestValue digest,
        IReadOnlyCollection<Guid> fileIds,
        DateTimeOffset authorizedAtUtc,
        string note,
        CancellationToken cancellationToken);
}
