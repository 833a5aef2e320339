/*
 * Chooses whether an import saves checksums, imports external results, or only compares.
 */
namespace ArchiveWitness.Core.Services;

public enum ManifestImportMode
{
    ImportSavedChecksums = 0,
    ImportExternalResults = 1,
    CompareOnly = 2,
}
