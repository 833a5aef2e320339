/*
 * Declares the storage contract for peer comparison. Implementations keep links with their subtree
 * mappings and saved views, and compare a link against a view definition. Two members have default
 * bodies, so implementers may leave them out.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Outcome of adopting a peer's desired version: flags, counts of superseded target references and
/// adopted references, and a message.
/// </summary>
public sealed record PeerDesiredVersionResult(bool Succeeded, bool AlreadyApplied, int SupersededTargetReferences, int AdoptedReferences, string Message);

public interface IPeerComparisonStore
{
    Task<IReadOnlyList<PeerArchiveLink>> GetLinksAsync(CancellationToken cancellationToken);
    Task<PeerArchiveLink?> GetLinkAsync(Guid linkId, CancellationToken cancellationToken);
    Task<IReadOnlyList<PeerSubtreeMapping>> GetMappingsAsync(Guid linkId, CancellationToken cancellationToken);
    Task<PeerArchiveLink> SaveLinkAsync(PeerArchiveLink link, IReadOnlyList<PeerSubtreeMapping> mappings, CancellationToken cancellationToken);
    Task DeleteLinkAsync(Guid linkId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken);
    Task<IReadOnlyList<PeerSavedComparisonView>> GetSavedViewsAsync(Guid linkId, CancellationToken cancellationToken);
    Task<PeerSavedComparisonView> SaveViewAsync(PeerSavedComparisonView view, CancellationToken cancellationToken);
    Task DeleteViewAsync(Guid viewId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken);
    Task<PeerComparisonResult> CompareAsync(Guid linkId, PeerComparisonViewDefinition definition, CancellationToken cancellationToken);

    /// <summary>
    /// Default finishes at once with null, so a store that does not override this reports no
    /// snapshot for any file.
    /// </summary>
    Task<PeerCatalogFileSnapshot?> GetFileSnapshotAsync(Guid fileId, CancellationToken cancellationToken)
        => Task.FromResult<PeerCatalogFileSnapshot?>(null);

    /// <summary>
    /// Default throws NotSupportedException rather than returning a failed result, so callers must
    /// handle the exception.
    /// </summary>
    Task<PeerDesiredVersionResult> AdoptPeerDesiredVersionAsync(PeerDesiredVersionRequest request, CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonContracts_AdoptPeerDesiredVersionAsync_ThisPeerComparisonStore_Text, false));
}
