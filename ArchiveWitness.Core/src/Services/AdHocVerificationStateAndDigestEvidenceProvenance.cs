/*
 * Lists outcomes of a one-off file verification and where a digest came from.
 */
namespace ArchiveWitness.Core.Services;

public enum AdHocVerificationState
{
    Match,
    Mismatch,
    Hashed,
    UnableToVerify,
    Cancelled
}

public enum DigestEvidenceProvenance
{
    Calculated,
    Imported,
    PeerAcceptedVersion
}
