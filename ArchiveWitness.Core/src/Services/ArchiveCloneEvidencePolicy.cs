/*
 * Records what a read of a file's bytes showed and flags digest conflicts. CreateTarget builds a
 * fresh record for a clone target from its readback and then passes it through RecordSourceRead,
 * so the target gets the same observation and conflict check as a source. RecordSourceRead returns
 * true only when it has recorded a digest evidence conflict.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Records the evidence gathered while reading a clone source and builds the catalog record
/// of the clone target.
///
/// The digest read from the source is recorded as an observation.  When it contradicts a
/// caller-supplied reference for the same algorithm, a digest evidence conflict is recorded
/// on the file.
/// </summary>
public static class ArchiveCloneEvidencePolicy
{
    public static bool RecordSourceRead(FileIntegrityRecord file, HashResult read, IReadOnlyList<FileDigestReference> references, DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(read);
        // The read's own completion time takes priority, so the caller's time is only a fallback.
        observedAtUtc = read.CompletedAtUtc ?? observedAtUtc;
        if (!read.IsSuccess)
        {
            // A missing source at an expected location is recorded as missing
            // rather than as a failed read.
            if (read.State == HashResultState.Missing && file.IsExpectedLocation)
            {
                // No observation is recorded on this path, and it reports no conflict.
                file.MarkMissing(observedAtUtc, null);
                return false;
            }

            // ChangedDuringRead and Failed keep their own checksum states, and every other
            // unsuccessful state becomes Unreadable. That includes Missing at a location that is
            // not expected. When the read carries no error text, a fixed message is used.
            file.RecordObservation(FileObservation.Failed(read.Size, read.LastWriteTimeUtc, read.State switch
            {
                HashResultState.ChangedDuringRead => ChecksumState.ChangedDuringRead,
                HashResultState.Failed => ChecksumState.Failed,
                _ => ChecksumState.Unreadable
            }, observedAtUtc, read.Error ?? LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneEvidencePolicy_RecordSourceRead_CloneSourceReadFailed_Text, false)));
            return false;
        }

        // Prefers the digest whose algorithm matches the approved one. When none matches, it falls
        // back to the primary digest, which a successful read is assumed to carry.
        FileDigestValue value = read.Digests.FirstOrDefault(value => value.Algorithm == file.ApprovedDigest?.Algorithm)
            ?? read.PrimaryDigest!;
        // The checksum state stays NotChecked, so the digest is stored as seen and is not judged
        // against the approved value here.
        file.RecordObservation(new FileObservation(read.Size, read.LastWriteTimeUtc, read.Sha256,
            ChecksumState.NotChecked, observedAtUtc, null, value));
        // A conflict needs a reference and a read digest with the same algorithm whose values
        // differ, ignoring case. For example, "AB12" against "ab12" is no conflict. References for
        // algorithms that were not read never conflict, and an empty list gives false.
        var conflict = references.Any(reference => read.Digests.Any(value => value.Algorithm == reference.Algorithm
            && !string.Equals(value.Value, reference.Digest, StringComparison.OrdinalIgnoreCase)));
        if (conflict)
        {
            file.RecordDigestEvidenceConflict(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneEvidencePolicy_RecordSourceRead_TheSourceBytesRead_Text, false));
        }
        return conflict;
    }

    public static FileIntegrityRecord CreateTarget(Guid targetFileId, Guid archiveId, string relativePath, HashResult readback, IReadOnlyList<FileDigestReference> references, FileScopeTreatment treatment, DateTimeOffset observedAtUtc, LocationRole locationRole = LocationRole.Expected)
    {
        // A failed readback, a null digest list or an empty digest list all throw before any
        // record is built.
        if (!readback.IsSuccess || readback.Digests is not { Count: > 0 })
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveCloneEvidencePolicy_CreateTarget_CloneTargetEvidenceRequires_Text, false), nameof(readback));
        }
        // Takes the reference for the readback's primary algorithm, else the first reference. With
        // no references, the record has no approved digest and no approval time.
        var reference = references.FirstOrDefault(value => value.Algorithm == readback.PrimaryDigest?.Algorithm)
            ?? references.FirstOrDefault();
        // The record starts present and unique, with nothing checked yet. The chosen reference
        // supplies its approved digest and approval time.
        var record = FileIntegrityRecord.Restore(new(targetFileId, archiveId, relativePath, readback.Size,
            readback.LastWriteTimeUtc, null, null, reference?.ApprovedAtUtc, null,
            ChecksumState.NotChecked, MediaState.NotChecked, DuplicateState.Unique, PeerState.NotMapped, null,
            PresenceState.Present, VerificationRequirement.Current, null, RelocationReviewState.None, null, null, locationRole, null,
            reference is null ? null : new FileDigestValue(reference.Algorithm, reference.Digest), null,
            true, treatment, ArchiveFileRole.Ordinary));
        // The readback is known to be successful here, so this records an observation and any
        // conflict on the record itself. The returned flag is not needed.
        RecordSourceRead(record, readback, references, observedAtUtc);
        return record;
    }
}
