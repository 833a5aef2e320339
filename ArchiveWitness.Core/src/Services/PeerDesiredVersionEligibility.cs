
/*
 * Holds whether a peer desired version is eligible, and why.
 */
namespace ArchiveWitness.Core.Services;

public sealed record PeerDesiredVersionEligibility(bool IsEligible, string Explanation);
