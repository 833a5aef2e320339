/*
 * Opens a comparison session between a manifest import profile and its entries; the file scope
 * policy is optional and defaults to null.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IManifestComparisonStore
{
    Task<IComparisonSession> OpenManifestComparisonAsync(
        ManifestImportProfile profile,
        IReadOnlyList<ChecksumManifestEntry> entries,
        CancellationToken cancellationToken,
        FileScopePolicy? fileScope = null);
}
