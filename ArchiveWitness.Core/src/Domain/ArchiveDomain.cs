/*
 * Declares the state enumerations for an archive root and for a file's baseline, checksum,
 * duplicate, location, media, peer and presence status, plus relocation review and verification
 * needs.
 */
namespace ArchiveWitness.Core.Domain;

public enum ArchiveRootState
{
    Available,
    TemporarilyUnavailable,
    /// <summary>
    /// Explicitly numbered 3, so no member has the value 2, and IdentityUnconfirmed and
    /// IdentityMismatch follow as 4 and 5; this matters wherever these values are stored or cast as
    /// integers.
    /// </summary>
    RelocationSuggested = 3,
    IdentityUnconfirmed,
    IdentityMismatch
}

public enum BaselineState
{
    Untracked,
    Approved,
    Superseded
}

public enum ChecksumState
{
    NotChecked,
    BaselineCreated,
    Match,
    Mismatch,
    Unreadable,
    ChangedDuringRead,
    Failed,
    Missing,
    ProbableMove
}

public enum DuplicateState
{
    Unique,
    Unauthorized,
    Authorized,
    RemovedCopy
}

public enum LocationRole
{
    Expected,
    ObservedOnly
}

public enum MediaState
{
    NotChecked,
    Valid,
    Warning,
    Invalid,
    Unsupported,
    Failed,
    TimedOut,
    Incomplete
}

public enum PeerState
{
    NotMapped,
    Unavailable,
    VerifiedMatch,
    RestoreAvailable,
    DifferentContent
}

public enum PresenceState
{
    Present,
    Missing,
    AcceptedMissing
}

public enum RelocationReviewState
{
    None,
    Pending,
    Deferred,
    Accepted,
    Rejected
}

public enum VerificationRequirement
{
    Current,
    NeedsVerification,
    AcceptedWithoutVerification
}
