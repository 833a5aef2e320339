/*
 * Holds one archived file's integrity record as an immutable positional record: its path, size and
 * write time, approved and current SHA-256 hashes and digests with their timestamps, and its
 * checksum, media, duplicate, peer and presence states.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Domain;

/// <summary>
/// The first fourteen parameters are required; the rest default to a present, current, expected,
/// protected, ordinary file with no relocation review, missing-acceptance or digest data.
/// </summary>
public sealed record FileIntegritySnapshot(
    Guid Id,
    Guid ArchiveId,
    string RelativePath,
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    ContentHash? ApprovedSha256,
    ContentHash? CurrentSha256,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? LastVerifiedAtUtc,
    ChecksumState ChecksumState,
    MediaState MediaState,
    DuplicateState DuplicateState,
    PeerState PeerState,
    string LastError,
    PresenceState PresenceState = PresenceState.Present,
    VerificationRequirement VerificationRequirement = VerificationRequirement.Current,
    string? PreviousRelativePath = null,
    RelocationReviewState RelocationReviewState = RelocationReviewState.None,
    DateTimeOffset? AcceptedMissingAtUtc = null,
    string? AcceptedMissingNote = null,
    LocationRole LocationRole = LocationRole.Expected,
    Guid? RelatedExpectedFileId = null,
    FileDigestValue? ApprovedDigest = null,
    FileDigestValue? CurrentDigest = null,
    bool AlgorithmQualifiedDigestsAreAuthoritative = false,
    FileScopeTreatment ScopeTreatment = FileScopeTreatment.Protected,
    ArchiveFileRole FileRole = ArchiveFileRole.Ordinary
);
