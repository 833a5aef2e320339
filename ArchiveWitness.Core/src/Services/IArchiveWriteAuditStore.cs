/*
 * Records one write audit entry for an archive on each call.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveWriteAuditStore
{
    Task RecordAsync(ArchiveWriteAuditEntry entry, CancellationToken cancellationToken);
}
