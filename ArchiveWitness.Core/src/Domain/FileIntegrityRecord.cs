/*
 * Keeps the integrity state of one file in one archive: its path, whether it sits at an expected
 * or merely observed location, whether it is present, its approved baseline digest against its
 * latest digest, and review states for relocation, acceptance of absence, media checks and
 * duplicates. Records come from the factories or from `Restore`. Scans then feed
 * `RecordObservation` or `RecordMetadataObservation`, which recompute `ChecksumState` through
 * `StateForCurrentContent`, and `ApproveCurrentContent` promotes the current digest to the
 * baseline. A move is resolved in two steps: an observed-only record is first linked by
 * `RecordRelocationCandidate`, then the missing expected record absorbs it in
 * `AcceptRelocationFrom`, unless the link is rejected. Absence runs `MarkMissing`, then
 * `AcceptMissing`, then `ArchiveAcceptedMissingForReappearance`. Most mutators check
 * `LocationRole` and `PresenceState` first and throw `InvalidOperationException` when called out
 * of order.
 */
using System.Globalization;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Domain;

public sealed class FileIntegrityRecord
{
    // The folder under which a record retired for a reappearance keeps its history.
    private const string RetiredPathRoot = "__ARCHIVE_WITNESS_RETIRED__";

    /// <summary>
    /// Starts as `NeedsVerification`. Apart from `Restore`, which copies the stored value, only
    /// three things set it to `Current`: `RecordObservation` when it has a digest,
    /// `AcceptRelocationFrom` when copying the candidate's value, and
    /// `RecordDigestEvidenceConflict`. `ApproveCurrentContent` and `ApplySynchronizedEvidence` both
    /// require it to be `Current`.
    /// </summary>
    public VerificationRequirement VerificationRequirement { get; private set; } = VerificationRequirement.NeedsVerification;

    /// <summary>
    /// Every instance passes through here, so an id is never empty and a path is never blank or
    /// unnormalized. Every other property starts at its type default: zero size, null digests and
    /// the first member of each enum.
    /// </summary>
    public FileIntegrityRecord(
        Guid id,
        Guid archiveId,
        string relativePath,
        LocationRole locationRole = LocationRole.Expected)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_FileIntegrityRecord_AFileRecordRequires_Text, false), nameof(id));
        }

        if (archiveId == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_FileIntegrityRecord_AFileRecordRequires_Text_Variant2, false), nameof(archiveId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        Id = id;
        ArchiveId = archiveId;
        // The normalized form is what the relocation and retirement logic compare and store, so
        // any path assigned later also goes through `NormalizeRelativePath`.
        RelativePath = NormalizeRelativePath(relativePath);
        LocationRole = locationRole;
    }

    public Guid Id { get; }
    public Guid ArchiveId { get; }
    public string RelativePath { get; private set; }
    public LocationRole LocationRole { get; private set; }
    public FileScopeTreatment ScopeTreatment { get; private set; }
    public ArchiveFileRole FileRole { get; private set; }
    public Guid? RelatedExpectedFileId { get; private set; }
    public long Size { get; private set; }
    public DateTimeOffset LastWriteTimeUtc { get; private set; }
    public ContentHash? ApprovedSha256 { get; private set; }
    public ContentHash? CurrentSha256 { get; private set; }
    public FileDigestValue? ApprovedDigest { get; private set; }
    public FileDigestValue? CurrentDigest { get; private set; }
    public DateTimeOffset? ApprovedAtUtc { get; private set; }
    public DateTimeOffset? LastVerifiedAtUtc { get; private set; }
    /// <summary>
    /// Derived only from `ApprovedDigest`; `ApprovedSha256` alone does not make a record
    /// `Approved`, which is why `Restore` can back-fill the digest from the hash.
    /// </summary>
    public BaselineState BaselineState => ApprovedDigest is null ? BaselineState.Untracked : BaselineState.Approved;
    public ChecksumState ChecksumState { get; private set; }
    public PresenceState PresenceState { get; private set; }
    public string? PreviousRelativePath { get; private set; }
    public RelocationReviewState RelocationReviewState { get; private set; }
    public DateTimeOffset? AcceptedMissingAtUtc { get; private set; }
    public string? AcceptedMissingNote { get; private set; }
    public MediaState MediaState { get; private set; }
    public DuplicateState DuplicateState { get; private set; }
    public PeerState PeerState { get; private set; }
    public string? LastError { get; private set; }
    public bool IsExpectedLocation => LocationRole == LocationRole.Expected;
    public bool IsObservedOnly => LocationRole == LocationRole.ObservedOnly;
    public bool IsContentProtected => ScopeTreatment == FileScopeTreatment.Protected;
    public bool IsManagedManifest => FileRole == ArchiveFileRole.ManagedManifest;
    /// <summary>
    /// Only records whose absence was accepted drop out of the default view; plain `Missing`
    /// records stay visible.
    /// </summary>
    public bool IsVisibleByDefault => PresenceState != PresenceState.AcceptedMissing;
    // Only a record retired for a reappearance shows its former path; a path left from an
    // earlier rename is history, not where the file was last.
    public string DisplayRelativePath =>
        PresenceState == PresenceState.AcceptedMissing && PreviousRelativePath is not null &&
        RelativePath.StartsWith(RetiredPathRoot, StringComparison.Ordinal)
            ? PreviousRelativePath
            : RelativePath;
    /// <summary>
    /// All four conditions must hold. For example, a present expected file whose latest check gave
    /// `Mismatch`, or whose verification is `NeedsVerification`, cannot act as a peer.
    /// </summary>
    public bool CanServeAsVerifiedPeer =>
        IsExpectedLocation &&
        PresenceState == PresenceState.Present &&
        VerificationRequirement == VerificationRequirement.Current &&
        ChecksumState == ChecksumState.Match;

    /// <summary>
    /// Same as `CreateExpected`; a record made this way starts in the expected inventory.
    /// </summary>
    public static FileIntegrityRecord Create(Guid archiveId, string relativePath) =>
        CreateExpected(archiveId, relativePath);

    /// <summary>
    /// `Guid.CreateVersion7` yields a time-ordered, non-empty id, so the constructor's empty-id
    /// check always passes here.
    /// </summary>
    public static FileIntegrityRecord CreateExpected(Guid archiveId, string relativePath) =>
        new(Guid.CreateVersion7(), archiveId, relativePath, LocationRole.Expected);

    public static FileIntegrityRecord CreateObserved(Guid archiveId, string relativePath) =>
        new(Guid.CreateVersion7(), archiveId, relativePath, LocationRole.ObservedOnly);

    /// <summary>
    /// Goes through the constructor so the id checks and path normalization also apply to stored
    /// data, then sets the rest through the object initializer, which may assign the private
    /// setters.
    /// </summary>
    public static FileIntegrityRecord Restore(FileIntegritySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // When the snapshot does not mark algorithm-qualified digests as authoritative, a null
        // digest is rebuilt as SHA-256 from the stored hash. When it does, a null digest stays
        // null even if a hash is present.
        var restored = new FileIntegrityRecord(
            snapshot.Id,
            snapshot.ArchiveId,
            snapshot.RelativePath,
            snapshot.LocationRole)
        {
            RelatedExpectedFileId = snapshot.RelatedExpectedFileId,
            Size = snapshot.Size,
            LastWriteTimeUtc = snapshot.LastWriteTimeUtc,
            ApprovedSha256 = snapshot.ApprovedSha256,
            CurrentSha256 = snapshot.CurrentSha256,
            ApprovedDigest = snapshot.AlgorithmQualifiedDigestsAreAuthoritative
                ? snapshot.ApprovedDigest
                : snapshot.ApprovedDigest ?? ToSha256Digest(snapshot.ApprovedSha256),
            CurrentDigest = snapshot.AlgorithmQualifiedDigestsAreAuthoritative
                ? snapshot.CurrentDigest
                : snapshot.CurrentDigest ?? ToSha256Digest(snapshot.CurrentSha256),
            ApprovedAtUtc = snapshot.ApprovedAtUtc,
            LastVerifiedAtUtc = snapshot.LastVerifiedAtUtc,
            ChecksumState = snapshot.ChecksumState,
            PresenceState = snapshot.PresenceState,
            VerificationRequirement = snapshot.VerificationRequirement,
            PreviousRelativePath = snapshot.PreviousRelativePath,
            RelocationReviewState = snapshot.RelocationReviewState,
            AcceptedMissingAtUtc = snapshot.AcceptedMissingAtUtc,
            AcceptedMissingNote = snapshot.AcceptedMissingNote,
            MediaState = snapshot.MediaState,
            DuplicateState = snapshot.DuplicateState,
            PeerState = snapshot.PeerState,
            LastError = snapshot.LastError,
            ScopeTreatment = snapshot.ScopeTreatment,
            FileRole = snapshot.FileRole
        };

        // Enforce invariants for snapshots that predate the explicit presence/relocation fields.
        if (restored.ChecksumState == ChecksumState.Missing)
        {
            // A snapshot whose `ChecksumState` is `Missing` becomes a missing file awaiting
            // verification, and its checksum state is recomputed from the digests. For example,
            // approved D1 with current D1 gives `Match`, and approved null with current null gives
            // `NotChecked`.
            restored.PresenceState = PresenceState.Missing;
            restored.VerificationRequirement = VerificationRequirement.NeedsVerification;
            restored.ChecksumState = restored.StateForCurrentContent();
        }
        else if (restored.ChecksumState == ChecksumState.ProbableMove)
        {
            // A stored `ProbableMove` becomes a present file with a pending relocation review. The
            // checksum state is recomputed the same way as for a missing file.
            restored.PresenceState = PresenceState.Present;
            restored.RelocationReviewState = RelocationReviewState.Pending;
            restored.ChecksumState = restored.StateForCurrentContent();
        }

        return restored;
    }

    /// <summary>
    /// Records a full scan result. The previous size, write time and digest are captured before
    /// being overwritten, so a change can be detected afterwards. The digest used is the
    /// observation's primary digest, or otherwise a SHA-256 digest built from its hash.
    /// </summary>
    public void RecordObservation(FileObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        var previousSize = Size;
        var previousLastWriteTime = LastWriteTimeUtc;
        var previousCurrentDigest = CurrentDigest;
        Size = observation.Size;
        LastWriteTimeUtc = observation.LastWriteTimeUtc;
        LastError = observation.Error;
        var currentDigest = observation.PrimaryDigest ?? ToSha256Digest(observation.Sha256);

        // Without any digest the file still counts as present, but it must be verified again and
        // the checksum state comes straight from the observation. `CurrentDigest` and
        // `LastVerifiedAtUtc` keep their older values, while the size, write time and error were
        // already replaced above.
        if (currentDigest is null)
        {
            PresenceState = PresenceState.Present;
            VerificationRequirement = VerificationRequirement.NeedsVerification;
            ChecksumState = observation.State;
            return;
        }

        CurrentSha256 = observation.Sha256;
        CurrentDigest = currentDigest.Normalize();
        // Any change in size, write time or normalized digest invalidates the earlier media check.
        // An identical rescan keeps the existing `MediaState`.
        if (previousSize != observation.Size ||
            previousLastWriteTime != observation.LastWriteTimeUtc ||
            previousCurrentDigest != CurrentDigest)
        {
            MediaState = MediaState.NotChecked;
        }
        LastVerifiedAtUtc = observation.ObservedAtUtc;
        PresenceState = PresenceState.Present;
        VerificationRequirement = VerificationRequirement.Current;
        // A file seen again loses any accepted-absence stamp, even if it had been in
        // `AcceptedMissing`.
        AcceptedMissingAtUtc = null;
        AcceptedMissingNote = null;
        // On this path the observation's error, assigned a few lines earlier, is discarded.
        LastError = null;
        // For example, no approved digest with current D gives `BaselineCreated`; approved D1 with
        // current D2 gives `Mismatch`.
        ChecksumState = StateForCurrentContent();
    }

    /// <summary>
    /// Records size and time without a digest. The file is marked present but unverified, and the
    /// trimmed reason goes into `LastError`. A negative size or a blank reason throws before
    /// anything changes.
    /// </summary>
    public void RecordMetadataObservation(
        long size,
        DateTimeOffset lastWriteTimeUtc,
        string reason,
        bool treatAsNewFile = false)
    {
        if (size < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // The comparison runs before the assignments below, so the media check is reset only when
        // the metadata really differs.
        if (Size != size || LastWriteTimeUtc != lastWriteTimeUtc)
        {
            MediaState = MediaState.NotChecked;
        }

        Size = size;
        LastWriteTimeUtc = lastWriteTimeUtc;
        PresenceState = PresenceState.Present;
        VerificationRequirement = VerificationRequirement.NeedsVerification;
        DuplicateState = DuplicateState.Unique;
        AcceptedMissingAtUtc = null;
        AcceptedMissingNote = null;
        LastError = reason.Trim();

        // Without this flag, the digests, approval and `ChecksumState` keep their previous values.
        // With it, `ScopeTreatment` and `FileRole` still survive, while every other baseline and
        // relocation field is cleared.
        if (treatAsNewFile)
        {
            // A same-path rewrite is a new content candidate for a new identity.
            // Discard the previous identity's baseline instead of allowing it to
            // surface as corruption for the newly recorded content.
            LocationRole = LocationRole.ObservedOnly;
            RelatedExpectedFileId = null;
            ApprovedSha256 = null;
            CurrentSha256 = null;
            ApprovedDigest = null;
            CurrentDigest = null;
            ApprovedAtUtc = null;
            LastVerifiedAtUtc = null;
            ChecksumState = ChecksumState.NotChecked;
            PreviousRelativePath = null;
            RelocationReviewState = RelocationReviewState.None;
            MediaState = MediaState.NotChecked;
            PeerState = PeerState.NotMapped;
        }
    }

    /// <summary>
    /// Requires a present file, and checks that before the reason, so an absent record fails with
    /// `InvalidOperationException` even when the reason is blank. Only the location role and the
    /// relocation link change; digests and approval stay as they are, so an adopted observed file
    /// stays `Untracked` until approved.
    /// </summary>
    public void AdoptLocationAsExpected(string reason)
    {
        if (PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AdoptLocationAsExpected_OnlyACurrentlyPresent_Text, false));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        LocationRole = LocationRole.Expected;
        RelatedExpectedFileId = null;
        PreviousRelativePath = null;
        RelocationReviewState = RelocationReviewState.None;
        LastError = reason.Trim();
    }

    /// <summary>
    /// Reverses `AdoptLocationAsExpected` for a present expected file, with managed manifests
    /// refused. Dropping the relocation link and the duplicate finding keeps the demoted record
    /// from carrying findings tied to its old role.
    /// </summary>
    public void MarkLocationUnexpected(string reason)
    {
        if (!IsExpectedLocation || PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_MarkLocationUnexpected_OnlyAPresentExpected_Text, false));
        }

        if (IsManagedManifest)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_MarkLocationUnexpected_ArchiveWitnessManagedManifests_Text, false));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        LocationRole = LocationRole.ObservedOnly;
        RelatedExpectedFileId = null;
        PreviousRelativePath = null;
        RelocationReviewState = RelocationReviewState.None;
        DuplicateState = DuplicateState.Unique;
        LastError = reason.Trim();
    }

    public void SetScopeTreatment(FileScopeTreatment treatment, string? reason = null)
    {
        // `Enum.IsDefined` catches values cast from integers outside the enum, which the type
        // system would otherwise allow.
        if (!Enum.IsDefined(treatment))
        {
            throw new ArgumentOutOfRangeException(nameof(treatment), treatment, LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_SetScopeTreatment_UnknownFileScopeTreatment_Text, false));
        }

        // A managed manifest is forced to `Protected` whatever treatment is requested, so it can
        // never leave scope this way.
        ScopeTreatment = IsManagedManifest ? FileScopeTreatment.Protected : treatment;

        // Exclusion is a scope decision, not deletion or content accusation.
        // Clear findings that only make sense inside the owned/comparable scope
        // and tell the operator how to undo the decision later.
        if (!IsContentProtected)
        {
            DuplicateState = DuplicateState.Unique;
            // Only an open review (`Pending` or `Deferred`) is cleared; a `Rejected` or `Accepted`
            // outcome is kept.
            if (IsObservedOnly && RelocationReviewState is RelocationReviewState.Pending or RelocationReviewState.Deferred)
            {
                ClearRelocationCandidate(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_SetScopeTreatment_TheFileIsOutside_Text, false));
            }
        }

        // The reason is optional here; when it is blank, `LastError` keeps its earlier text.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            LastError = reason.Trim();
        }
    }

    /// <summary>
    /// Validates the reason before the presence check, unlike `AdoptLocationAsExpected`, so a blank
    /// reason throws `ArgumentException` first.
    /// </summary>
    public void MarkAsManagedManifest(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // ArchiveWitness may interpret a manifest in any product domain. The
        // file remains user evidence and is therefore always protected.
        if (PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_MarkAsManagedManifest_OnlyAPresentFile_Text, false));
        }

        // Accept the presently observed content as the expected baseline for a
        // newly understood distribution/library manifest. It must not remain an
        // untracked candidate with no content baseline to defend.
        if (IsObservedOnly)
        {
            // Promotes an observed-only file into the expected inventory before the role change.
            // `LastError` is then set again below with the same trimmed reason.
            AdoptLocationAsExpected(reason);
        }

        FileRole = ArchiveFileRole.ManagedManifest;
        ScopeTreatment = FileScopeTreatment.Protected;
        LastError = reason.Trim();
    }

    /// <summary>
    /// Links a present, hashed, observed-only file to the expected record it may have moved from.
    /// `AcceptRelocationFrom` later checks `RelatedExpectedFileId` against its own id, and rejects
    /// a self-link or an empty id up front.
    /// </summary>
    public void RecordRelocationCandidate(Guid expectedFileId, string expectedRelativePath)
    {
        if (!IsObservedOnly || PresenceState != PresenceState.Present || CurrentDigest is null)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RecordRelocationCandidate_OnlyAnIdentifiedPresent_Text, false));
        }

        if (expectedFileId == Guid.Empty || expectedFileId == Id)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RecordRelocationCandidate_ARelocationCandidateRequires_Text, false), nameof(expectedFileId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(expectedRelativePath);

        RelatedExpectedFileId = expectedFileId;
        PreviousRelativePath = NormalizeRelativePath(expectedRelativePath);
        RelocationReviewState = RelocationReviewState.Pending;
        DuplicateState = DuplicateState.Unique;
        // Formatted with the current culture, so the message follows the user's locale while the
        // stored path stays normalized.
        LastError = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RecordRelocationCandidate_PossibleLocationChangeFrom_LastError, false), PreviousRelativePath);
    }

    /// <summary>
    /// Does nothing for expected records, so it cannot wipe the `PreviousRelativePath` left by an
    /// accepted rename or relocation.
    /// </summary>
    public void ClearRelocationCandidate(string? reason = null)
    {
        if (!IsObservedOnly)
        {
            return;
        }

        RelatedExpectedFileId = null;
        PreviousRelativePath = null;
        RelocationReviewState = RelocationReviewState.None;
        // A blank or null reason keeps the existing `LastError` rather than clearing it.
        LastError = string.IsNullOrWhiteSpace(reason) ? LastError : reason.Trim();
    }

    /// <summary>
    /// Only the review state and message change; `RelatedExpectedFileId` and `PreviousRelativePath`
    /// stay, so the rejected link remains visible. `AcceptRelocationFrom` refuses a `Rejected`
    /// candidate.
    /// </summary>
    public void RejectRelocationCandidate()
    {
        if (!IsObservedOnly ||
            RelocationReviewState is not (RelocationReviewState.Pending or RelocationReviewState.Deferred) ||
            RelatedExpectedFileId is null)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RejectRelocationCandidate_OnlyAPendingObserved_Text, false));
        }

        RelocationReviewState = RelocationReviewState.Rejected;
        LastError = LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RejectRelocationCandidate_ThisObservedFileWas_LastError, false);
    }

    /// <summary>
    /// Called on the missing expected record, with the observed candidate as argument. The
    /// candidate must point back here, be under open review, and carry a digest equal to this
    /// record's approved digest. With approved D1, a candidate holding D1 is accepted, while D2 or
    /// no baseline at all throws. Only this record is changed; the candidate object is left
    /// untouched.
    /// </summary>
    public void AcceptRelocationFrom(FileIntegrityRecord candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (!IsExpectedLocation || PresenceState != PresenceState.Missing)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AcceptRelocationFrom_ARelocationCanBe_Text, false));
        }

        if (!candidate.IsObservedOnly ||
            candidate.RelatedExpectedFileId != Id ||
            candidate.RelocationReviewState is not (RelocationReviewState.Pending or RelocationReviewState.Deferred) ||
            candidate.CurrentDigest is null ||
            candidate.CurrentDigest != ApprovedDigest)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AcceptRelocationFrom_TheObservedCandidateDoes_Text, false));
        }

        // The observed identity is consumed by this expected identity. It must
        // never remain in scope as a second file or proceed to deletion.
        PreviousRelativePath = RelativePath;
        // The old expected path is kept as history before the record takes over the candidate's
        // path.
        RelativePath = candidate.RelativePath;
        Size = candidate.Size;
        LastWriteTimeUtc = candidate.LastWriteTimeUtc;
        CurrentSha256 = candidate.CurrentSha256;
        CurrentDigest = candidate.CurrentDigest;
        LastVerifiedAtUtc = candidate.LastVerifiedAtUtc;
        PresenceState = PresenceState.Present;
        // Copied from the candidate, so the record is only `Current` if the candidate's own scan
        // was.
        VerificationRequirement = candidate.VerificationRequirement;
        RelocationReviewState = RelocationReviewState.Accepted;
        AcceptedMissingAtUtc = null;
        AcceptedMissingNote = null;
        DuplicateState = DuplicateState.Unique;
        // The guard above ensured `CurrentDigest` equals `ApprovedDigest`, so this always yields
        // `Match`.
        ChecksumState = StateForCurrentContent();
        LastError = null;
    }

    /// <summary>
    /// Refuses observed-only records. Accepted absence is sticky, so a later scan that still finds
    /// no file returns early instead of reopening it as `Missing`. Digests, approval and checksum
    /// state are kept for a possible return of the file.
    /// </summary>
    public void MarkMissing(DateTimeOffset observedAtUtc, string? reason = null)
    {
        if (!IsExpectedLocation)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_MarkMissing_AnObservedOnlyLocation_Text, false));
        }

        if (PresenceState == PresenceState.AcceptedMissing)
        {
            return;
        }

        PresenceState = PresenceState.Missing;
        VerificationRequirement = VerificationRequirement.NeedsVerification;
        DuplicateState = DuplicateState.Unique;
        // A null reason falls back to the default text; a reason that is given is stored as is,
        // without trimming.
        LastError = reason ?? LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_MarkMissing_FileWasNotFound_Text, false);
    }
    /// <summary>
    /// Only a `Missing` expected record can move to `AcceptedMissing`. A blank note is stored as
    /// null rather than as whitespace.
    /// </summary>
    public void AcceptMissing(DateTimeOffset acceptedAtUtc, string note)
    {
        if (!IsExpectedLocation || PresenceState != PresenceState.Missing)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AcceptMissing_OnlyACurrentlyMissing_Text, false));
        }

        PresenceState = PresenceState.AcceptedMissing;
        VerificationRequirement = VerificationRequirement.NeedsVerification;
        AcceptedMissingAtUtc = acceptedAtUtc;
        AcceptedMissingNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        DuplicateState = DuplicateState.Unique;
        LastError = null;
    }

    /// <summary>
    /// Retires an accepted-missing record so that a file reappearing at its path can become a new
    /// identity. Returns the path that is freed, and keeps the record in `AcceptedMissing` so that
    /// `DisplayRelativePath` still shows that path.
    /// </summary>
    public string ArchiveAcceptedMissingForReappearance()
    {
        if (!IsExpectedLocation || PresenceState != PresenceState.AcceptedMissing)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ArchiveAcceptedMissingForReappearance_OnlyAnAcceptedRemoval_Text, false));
        }

        // RelativePath is the file's last active path, so the returned path is the one a
        // reappearing file would use.
        var previousPath = RelativePath;
        // Storing the freed path here, together with the retired prefix set below, is what lets
        // `DisplayRelativePath` show it.
        PreviousRelativePath = previousPath;

        // Move only the active identity out of the expected inventory. The
        // original accepted-removal identity and its absence history remain
        // archived under a retired path.
        RelativePath = NormalizeRelativePath(Path.Combine(
            RetiredPathRoot,
            Id.ToString("N"),
            Path.GetFileName(previousPath)));
        // The record stays `AcceptedMissing`, so `IsVisibleByDefault` remains false and
        // `MarkMissing` still leaves it unchanged.
        LastError = LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ArchiveAcceptedMissingForReappearance_AcceptedRemovalHistoryPreserved_LastError, false);
        return previousPath;
    }
    /// <summary>
    /// The checks run in this order: scope, location, digest, freshness and open findings, then the
    /// reason. The first one that fails decides which exception is thrown. On success the current
    /// content becomes the baseline, and the old and new values are returned for the history log.
    /// </summary>
    public ApprovedVersionChange ApproveCurrentContent(DateTimeOffset approvedAtUtc, string reason)
    {
        if (!IsContentProtected)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApproveCurrentContent_ChecksumAuthorityCanBe_Text, false));
        }

        if (!IsExpectedLocation)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApproveCurrentContent_AnObservedOnlyLocation_Text, false));
        }

        if (CurrentDigest is null)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApproveCurrentContent_ContentCannotBeApproved_Text, false));
        }

        // Approval needs freshly verified content and no open missing or move finding.
        if (PresenceState != PresenceState.Present || VerificationRequirement != VerificationRequirement.Current ||
            ChecksumState is ChecksumState.Missing or ChecksumState.ProbableMove)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApproveCurrentContent_ContentCannotBeApproved_Text_Variant2, false));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var previousSha = ApprovedSha256;
        var previousDigest = ApprovedDigest;
        // Copies `CurrentSha256`, which can be null when the digest came from a primary digest of
        // another algorithm, while `ApprovedDigest` is still set.
        ApprovedSha256 = CurrentSha256;
        ApprovedDigest = CurrentDigest;
        ApprovedAtUtc = approvedAtUtc;
        ChecksumState = ChecksumState.Match;
        LastError = null;
        return new ApprovedVersionChange(previousSha, ApprovedSha256, approvedAtUtc, reason.Trim(), previousDigest, ApprovedDigest);
    }

    /// <summary>
    /// Adopts a baseline supplied from elsewhere when the file's current digests agree with it. The
    /// record must be protected, present, freshly verified, and given at least one reference.
    /// </summary>
    public void ApplySynchronizedEvidence(
        IReadOnlyList<FileDigestReference> references,
        ArchiveFileRole fileRole,
        IReadOnlyList<FileDigestValue> currentDigests,
        string reason)
    {
        if (!IsContentProtected ||
            PresenceState != PresenceState.Present ||
            VerificationRequirement != VerificationRequirement.Current ||
            references.Count == 0)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApplySynchronizedEvidence_SyncEvidenceRequiresA_Text, false));
        }

        // Sorting by a bool puts `true` first, so references in the same algorithm as
        // `CurrentDigest` are tried first, and the stable sort keeps their given order otherwise.
        // The first reference whose value matches a current digest of its algorithm, ignoring
        // case, wins.
        var matched = references
            .OrderByDescending(reference => reference.Algorithm == CurrentDigest?.Algorithm)
            .FirstOrDefault(reference => currentDigests.Any(digest =>
                digest.Algorithm == reference.Algorithm &&
                string.Equals(digest.Value, reference.Digest, StringComparison.OrdinalIgnoreCase)));

        // Even with a match, any reference that disagrees with a current digest of the same
        // algorithm fails the whole call. For example, SHA-256 agrees but a second algorithm
        // differs. References in algorithms with no current digest are ignored.
        if (matched is null ||
            references.Any(reference =>
                currentDigests.Any(digest =>
                    digest.Algorithm == reference.Algorithm &&
                    !string.Equals(digest.Value, reference.Digest, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_ApplySynchronizedEvidence_TheDestinationSCurrent_Text, false));
        }

        // Presence was already checked, so this can only throw for a blank reason. That happens
        // after the digest checks, and it also clears any relocation link.
        AdoptLocationAsExpected(reason);
        FileRole = fileRole;
        ApprovedDigest = new FileDigestValue(matched.Algorithm, matched.Digest);
        // `CurrentDigest` is replaced by the current digest in the matched algorithm, so current
        // and approved share an algorithm and compare equal.
        CurrentDigest = currentDigests.First(digest =>
            digest.Algorithm == matched.Algorithm);
        // Taken from the first SHA-256 reference, if any. Otherwise the hash baseline is cleared,
        // even when the record had one before.
        ApprovedSha256 = references.FirstOrDefault(reference => reference.Algorithm == FileDigestAlgorithm.Sha256) is { } sha256
            ? new ContentHash(sha256.Digest)
            : null;
        ApprovedAtUtc = matched.ApprovedAtUtc;
        ChecksumState = ChecksumState.Match;
        LastError = null;
    }

    /// <summary>
    /// Forces a verified `Mismatch` for a present, hashed file whose digests conflict with other
    /// evidence. The digests themselves are not changed.
    /// </summary>
    public void RecordDigestEvidenceConflict(string details)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(details);

        if (CurrentDigest is null || PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RecordDigestEvidenceConflict_DigestEvidenceCanConflict_Text, false));
        }

        VerificationRequirement = VerificationRequirement.Current;
        ChecksumState = ChecksumState.Mismatch;
        LastError = details.Trim();
    }

    /// <summary>
    /// Adds the protected-scope guard that `InheritCurrentMediaValidation` lacks, and otherwise
    /// behaves the same way.
    /// </summary>
    public void RecordMediaValidation(MediaState state, string? error)
    {
        if (!IsContentProtected)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_RecordMediaValidation_MediaEvidenceCanBe_Text, false));
        }

        InheritCurrentMediaValidation(state, error);
    }

    public void InheritCurrentMediaValidation(MediaState state, string? error)
    {
        MediaState = state;
        // Only the failure states replace `LastError`, and a null error then clears it. Other
        // states keep the earlier message.
        LastError = state is MediaState.Invalid or MediaState.Failed or MediaState.TimedOut or MediaState.Incomplete ? error : LastError;
    }

    public void SetDuplicateState(DuplicateState state)
    {
        DuplicateState = state;
    }

    /// <summary>
    /// Changes only the path. Unlike `AcceptSynchronizedRename`, it records no previous path and no
    /// review outcome.
    /// </summary>
    public void MoveTo(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        RelativePath = NormalizeRelativePath(relativePath);
    }

    /// <summary>
    /// Keeps the old path as history and marks the rename accepted; it is allowed only for a
    /// present expected record.
    /// </summary>
    public void AcceptSynchronizedRename(string relativePath)
    {
        if (!IsExpectedLocation || PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AcceptSynchronizedRename_ASynchronizedRenameRequires_Text, false));
        }

        PreviousRelativePath = RelativePath;
        MoveTo(relativePath);
        RelocationReviewState = RelocationReviewState.Accepted;
    }

    /// <summary>
    /// Maps the baseline and current digests to a state: both null gives `NotChecked`, no baseline
    /// gives `BaselineCreated`, equal digests give `Match`, and anything else gives `Mismatch`.
    /// That includes a baseline with no current digest.
    /// </summary>
    private ChecksumState StateForCurrentContent()
    {
        return ApprovedDigest switch
        {
            null when CurrentDigest is null => ChecksumState.NotChecked,
            null => ChecksumState.BaselineCreated,
            var approved when approved == CurrentDigest => ChecksumState.Match,
            _ => ChecksumState.Mismatch
        };
    }

    /// <summary>
    /// Wraps the hash's inner string as a SHA-256 digest, so records holding only a hash can still
    /// be compared as digests.
    /// </summary>
    private static FileDigestValue? ToSha256Digest(ContentHash? hash) =>
        hash is null
            ? null
            : new FileDigestValue(FileDigestAlgorithm.Sha256, hash.Value.Value);

    /// <summary>
    /// On Windows, "/docs/a.txt" becomes "docs\a.txt". Where both separators are "/", the replace
    /// does nothing and only the leading separators are stripped.
    /// </summary>
    private static string NormalizeRelativePath(string path) =>
        path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
}
