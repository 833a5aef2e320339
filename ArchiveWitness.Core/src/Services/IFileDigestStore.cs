/*
 * Declares storage for per-archive hash policies and for per-file digest observations, references
 * and calculated evidence. Several members have default bodies, so an implementation only has to
 * supply the abstract ones. The read defaults return empty lists and evidence saving does nothing.
 * The bulk policy setter and the longer accept overload delegate to single-item members.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IFileDigestStore
{
    Task<DigestAlgorithmPolicy> GetArchiveHashPolicyAsync(Guid archiveId, CancellationToken cancellationToken);
    Task SetArchiveHashPolicyAsync(Guid archiveId, DigestAlgorithmPolicy policy, DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    async Task SetArchiveHashPoliciesAsync(IReadOnlyCollection<Guid> archiveIds, DigestAlgorithmPolicy policy,
        DateTimeOffset changedAtUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archiveIds);
        // Distinct keeps an archive from being updated twice. Updates run one at a time, so a
        // failure or cancellation part-way leaves the earlier calls already completed.
        foreach (var archiveId in archiveIds.Distinct()) await SetArchiveHashPolicyAsync(archiveId, policy, changedAtUtc, cancellationToken);
    }
    Task<IReadOnlyList<FileDigestObservation>> GetFileDigestObservationsAsync(Guid fileId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FileDigestReference>> GetFileDigestReferencesAsync(Guid fileId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FileDigestDisplayValue>> GetFileDigestDisplayValuesAsync(IReadOnlyCollection<Guid> fileIds, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FileDigestDisplayValue>>([]);
    Task<IReadOnlyList<FileDigestReference>> GetActiveFileDigestReferencesAsync(IReadOnlyCollection<Guid> fileIds, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FileDigestReference>>([]);
    Task<IReadOnlyList<FileDigestReference>> GetActiveArchiveDigestReferencesAsync(Guid archiveId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FileDigestReference>>([]);
    Task SaveCalculatedDigestEvidenceAsync(FileIntegrityRecord file, IReadOnlyList<FileDigestValue> digests, bool approveAsReferences, string referenceSource, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
        => Task.CompletedTask;
    Task AcceptCalculatedDigestVersionAsync(FileIntegrityRecord file, ApprovedVersionChange change,
        IReadOnlyList<FileDigestValue> configuredDigests, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken);
    /// <summary>
    /// This default ignores calculatedAtUtc and evidenceSource and passes approvedAtUtc as the
    /// occurred time, so an implementation must override it for those values to reach storage.
    /// </summary>
    Task AcceptCalculatedDigestVersionAsync(FileIntegrityRecord file, ApprovedVersionChange change,
        IReadOnlyList<FileDigestValue> configuredDigests, DateTimeOffset approvedAtUtc, DateTimeOffset calculatedAtUtc,
        string evidenceSource, CancellationToken cancellationToken)
        => AcceptCalculatedDigestVersionAsync(file, change, configuredDigests, approvedAtUtc, cancellationToken);
}
