/*
 * Reconciles relocation and duplicate findings for one archive from stored file records. It
 * matches each present, observed-only, protected file to a single missing expected file whose
 * approved digest equals its current digest. It writes or clears relocation candidates, then
 * refreshes duplicate states and counts them. When digests are supplied and the store supports it,
 * loading, refreshing and counting of relocations are limited to those digests. Relocation writes
 * happen before the duplicate refresh, so the refresh sees them.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Derives canonical review facts from stored file integrity observations.
/// </summary>
public sealed record ArchiveFindingSummary(int RelocationCandidates, int DuplicateCandidates);

public sealed class ArchiveFindingReconciler(ICatalogStore catalogStore)
{
    private readonly ICatalogStore _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));

    public async Task<ArchiveFindingSummary> ReconcileAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        // A null digest set selects the full-archive path.
        return await ReconcileCoreAsync(archiveId, affectedDigests: null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ArchiveFindingSummary> ReconcileAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue> affectedDigests,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(affectedDigests);
        // Normalizing and de-duplicating lets each digest match stored values and be queried once.
        // An empty collection is still treated as targeted.
        return await ReconcileCoreAsync(archiveId, affectedDigests.Select(value => value.Normalize()).Distinct().ToArray(), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ArchiveFindingSummary> ReconcileCoreAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue>? affectedDigests,
        CancellationToken cancellationToken)
    {
        // Digests supplied to a store without targeted support fall back to a full-archive scan.
        var isTargeted = affectedDigests is not null && _catalogStore is ITargetedFileCatalogStore;
        var files = isTargeted
            ? await ((ITargetedFileCatalogStore)_catalogStore).GetRelationshipCandidatesAsync(archiveId, affectedDigests!, cancellationToken).ConfigureAwait(false)
            : await _catalogStore.GetFilesForArchiveAsync(archiveId, cancellationToken).ConfigureAwait(false);
        // Groups missing, protected, expected files by approved digest. Lookups then depend on
        // FileDigestValue equality matching the observed file's current digest.
        var missingByReference = files
            .Where(file => file.IsExpectedLocation && file.IsContentProtected
                && file.PresenceState == PresenceState.Missing && file.ApprovedDigest is not null)
            .GroupBy(file => file.ApprovedDigest!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var relocationCandidates = 0;
        foreach (var cloned in files.Where(file => file.IsObservedOnly && file.IsContentProtected
            && file.PresenceState == PresenceState.Present && file.CurrentDigest is not null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var digest = cloned.CurrentDigest!;
            // Only an unambiguous match counts. If two missing files share the digest, there is no
            // candidate.
            var candidate = missingByReference.TryGetValue(digest, out var references) && references.Length == 1
                ? references[0]
                : null;
            // Rejection blocks only the same expected file. A rejected file whose digest now
            // points to a different missing file becomes a candidate again.
            var rejectedThisRelationship = cloned.RelocationReviewState == RelocationReviewState.Rejected
                && cloned.RelatedExpectedFileId == candidate?.Id;
            if (candidate is not null && !rejectedThisRelationship)
            {
                // A candidate that is already pending for the same expected file
                // is not written to the catalog again.
                if (cloned.RelocationReviewState != RelocationReviewState.Pending
                    || cloned.RelatedExpectedFileId != candidate.Id)
                {
                    cloned.RecordRelocationCandidate(candidate.Id, candidate.RelativePath);
                    await _catalogStore.UpsertFileAsync(cloned, cancellationToken).ConfigureAwait(false);
                }
                // Counted whether or not a write was needed, so an unchanged pending candidate
                // still counts.
                relocationCandidates++;
            }
            else if (cloned.RelocationReviewState is RelocationReviewState.Pending or RelocationReviewState.Accepted)
            {
                // Rejected is deliberately sticky for the same relationship.  A
                // candidate can become ambiguous after the user's explicit
                // rejection, but must not reopen the same decision until the
                // evidence changes.
                cloned.ClearRelocationCandidate(LegacyOperationText.Template(OperationReason.Catalog_ArchiveFindingReconciler_ReconcileCoreAsync_ThePreviouslySuggestedLocation_Text, false));
                // This is reached only when there is no unambiguous candidate. Rejected files are
                // left as they are.
                await _catalogStore.UpsertFileAsync(cloned, cancellationToken).ConfigureAwait(false);
            }
        }

        // The refresh runs after the relocation writes, over the same scope as the load.
        if (isTargeted)
            await ((ITargetedFileCatalogStore)_catalogStore).RefreshDuplicateStatesAsync(archiveId, affectedDigests!, cancellationToken).ConfigureAwait(false);
        else
            await _catalogStore.RefreshDuplicateStatesAsync(archiveId, cancellationToken).ConfigureAwait(false);

        int duplicateCandidates;
        // Without a store-side count, all files are reloaded. The refresh changed duplicate states
        // in the store, and the loaded list may be only a targeted subset.
        if (_catalogStore is IArchiveDuplicateCatalogStore durable)
        {
            duplicateCandidates = await durable.CountUnauthorizedDuplicateFilesAsync(archiveId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            files = await _catalogStore.GetFilesForArchiveAsync(archiveId, cancellationToken).ConfigureAwait(false);
            duplicateCandidates = files.Count(file => file.IsObservedOnly && file.IsContentProtected
                && file.PresenceState == PresenceState.Present && file.DuplicateState == DuplicateState.Unauthorized);
        }

        // In targeted mode the loop saw only a subset, so an archive-wide count from the store
        // replaces the local tally.
        if (isTargeted)
            relocationCandidates = await ((ITargetedFileCatalogStore)_catalogStore).CountRelocationCandidatesAsync(archiveId, cancellationToken).ConfigureAwait(false);
        return new(relocationCandidates, duplicateCandidates);
    }
}
