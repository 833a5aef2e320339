/*
 * Holds one approved content change: the previous and approved SHA-256 hashes or digests, when it
 * was approved, and why.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Domain;

public sealed record ApprovedVersionChange(
    ContentHash? PreviousSha256,
    ContentHash? ApprovedSha256,
    DateTimeOffset ApprovedAtUtc,
    string Reason,
    FileDigestValue? PreviousDigest = null,
    FileDigestValue? ApprovedDigest = null);
