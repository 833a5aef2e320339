/*
 * Describes one mapping's compared key, both sides, status, evidence and possible restore sources.
 */
namespace ArchiveWitness.Core.Services;

public sealed record PeerComparisonRow(
    Guid MappingId,
    int MappingOrdinal,
    string RelativeKey,
    PeerComparisonSide Left,
    PeerComparisonSide Right,
    PeerComparisonStatus Status,
    IReadOnlyList<PeerSourceCandidate> SourceCandidates,
    string EvidenceSummary)
{
    /// <summary>
    /// This is false when SourceCandidates is empty.
    /// </summary>
    public bool HasEligibleRestoreSource => SourceCandidates.Any(candidate => candidate.IsRestoreEligible);
}
