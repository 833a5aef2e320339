/*
 * Four coverage choices for matching a manifest against an archive.
 */
namespace ArchiveWitness.Core.Services;

public enum ManifestCoverage
{
    ManifestSubset = 0,
    ArchiveSubset = 1,
    ExactMatch = 2,
    IgnoreUnmatched = 3,
}
