/*
 * Reads and changes an archive's file scope policy, and registers managed manifest files in the
 * catalog.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IFileScopeStore
{
    Task<FileScopePolicy> GetArchiveFileScopePolicyAsync(Guid archiveId, CancellationToken cancellationToken);

    /// <summary>
    /// Has the same arguments and result type as ApplyArchiveFileScopePolicyAsync, so the signature
    /// alone does not tell the two apart.
    /// </summary>
    Task<FileScopePolicyChangeResult> SetArchiveFileScopePolicyAsync(
        Guid archiveId,
        FileScopePolicy policy,
        DateTimeOffset changedAtUtc,
        CancellationToken cancellationToken);

    Task<FileScopePolicyChangeResult> ApplyArchiveFileScopePolicyAsync(
        Guid archiveId,
        FileScopePolicy policy,
        DateTimeOffset changedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// The nullable return means a registration can produce no record, so callers must handle null.
    /// </summary>
    Task<FileIntegrityRecord?> RegisterManagedManifestAsync(
        Guid archiveId,
        string relativePath,
        long size,
        DateTimeOffset lastWriteTimeUtc,
        DateTimeOffset registeredAtUtc,
        CancellationToken cancellationToken);
}
