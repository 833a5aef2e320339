/*
 * Prepares a manifest import plan for an archive from a profile and streamed comparison rows; the
 * digest policy and including unchanged files in review are optional.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IManifestImportPlanStore
{
    Task<IManifestImportPlan> PrepareManifestImportAsync(
        ArchiveCatalog archive,
        ManifestImportProfile profile,
        IAsyncEnumerable<ComparisonPageRow> selection,
        CancellationToken cancellationToken,
        DigestAlgorithmPolicy? digestPolicy = null,
        bool includeUnchangedInReview = false);
}
