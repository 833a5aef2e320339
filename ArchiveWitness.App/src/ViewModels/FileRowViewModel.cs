/*
 * Wraps one FileIntegrityRecord for the archive file list and inspector. It turns the record's
 * presence, scope, checksum, relocation, duplicate, verification and media states into localized
 * text, status tones and yes/no gates for the review actions. Most members are worked out on each
 * read from Record plus a few cached fields: the displayed and accepted digest maps, the
 * configured algorithm set, and the latest media-test outcome. The constructor seeds those caches
 * from the record, and SetDigestDisplayValues, SetConfiguredDigestAlgorithms and SetMediaHistory
 * later replace them, each raising change notifications for the properties it affects. UpdateFrom
 * copies in a freshly built row for the same file and clears the media-history fields, so
 * SetMediaHistory must run again afterwards for history-based media results to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ArchiveWitness.App.Themes;
using AppText = ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class FileRowViewModel : ViewModelBase
{
    /// <summary>
    /// Cutoff for VerifiedThisSession. A verification stamped at or after this instant counts as
    /// made during the current session.
    /// </summary>
    private DateTimeOffset _sessionStartedAtUtc;
    /// <summary>
    /// Digest text per algorithm shown in the inspector. It is seeded from the approved and current
    /// digests, and the current one wins when both use the same algorithm. SetDigestDisplayValues
    /// replaces the whole map. A key may map to null, which reads the same as an absent key.
    /// </summary>
    private IReadOnlyDictionary<FileDigestAlgorithm, string?> _displayDigests;
    /// <summary>
    /// Accepted reference digests per algorithm. A configured algorithm with no key here counts as
    /// missing in HasMissingConfiguredDigestReferences and in the Checksum text. ReferenceDigest
    /// falls back to this map when the record has no approved digest.
    /// </summary>
    private IReadOnlyDictionary<FileDigestAlgorithm, string> _acceptedDisplayDigests;
    /// <summary>
    /// Algorithms the archive expects references for. Until SetConfiguredDigestAlgorithms replaces
    /// it, it holds a single entry: the approved digest's algorithm, or SHA-256 when there is no
    /// approved digest.
    /// </summary>
    private IReadOnlySet<FileDigestAlgorithm> _configuredDigestAlgorithms;
    /// <summary>
    /// True when any accepted reference exists, including ones known only from
    /// SetDigestDisplayValues and not held in Record.ApprovedDigest. Most integrity text, tones and
    /// action gates branch on it.
    /// </summary>
    private bool _hasAnyAcceptedDigestReference;
    /// <summary>
    /// Whether the previous SetMediaHistory call found any evidence. SetMediaHistory compares
    /// against it so that a change from some history to none still raises notifications.
    /// </summary>
    private bool _hasMediaHistory;
    /// <summary>
    /// Set when the latest media test's source digest uses the same algorithm as the current digest
    /// but has a different value. The test then ran on other bytes, so its result no longer applies
    /// and a retest is suggested.
    /// </summary>
    private bool _latestMediaBytesDiffer;
    /// <summary>
    /// Set when the latest media test's source size or last write time differs from the record's.
    /// The result is then treated as belonging to another file version.
    /// </summary>
    private bool _latestMediaFileVersionDiffers;
    /// <summary>
    /// Result of the latest media test, held only when that test is known to have run on the
    /// current file version. EffectiveMediaState uses it only while Record.MediaState is
    /// NotChecked.
    /// </summary>
    private MediaState? _latestCurrentMediaState;
    /// <summary>
    /// Reference time for verification age. It is fixed at construction or copied in UpdateFrom, so
    /// VerificationSortKey and IsStale do not advance while the row lives.
    /// </summary>
    private DateTimeOffset _nowUtc;
    /// <summary>
    /// Number of whole days since the last verification beyond which a verified file counts as
    /// stale. The default is 180.
    /// </summary>
    private int _staleAfterDays;

    /// <summary>
    /// Seeds the digest caches from the record's approved and current digests and leaves all
    /// media-history fields unset. Both time arguments are stored as given, so callers control what
    /// counts as "this session" and "now".
    /// </summary>
    public FileRowViewModel(FileIntegrityRecord record, string archiveName, string archiveRoot,
        DateTimeOffset sessionStartedAtUtc, DateTimeOffset nowUtc, int staleAfterDays = 180)
    {
        _sessionStartedAtUtc = sessionStartedAtUtc;
        _displayDigests = CreateInitialDigestValues(record);
        _acceptedDisplayDigests = CreateInitialAcceptedDigestValues(record);
        _configuredDigestAlgorithms = new HashSet<FileDigestAlgorithm> { record.ApprovedDigest?.Algorithm ?? FileDigestAlgorithm.Sha256 };
        _hasAnyAcceptedDigestReference = record.ApprovedDigest is not null;
        _nowUtc = nowUtc;
        _staleAfterDays = staleAfterDays;
        Record = record ?? throw new ArgumentNullException(nameof(record));
        ArchiveName = archiveName;
        ArchiveRoot = archiveRoot;
    }

    /// <summary>
    /// Convenience overload: session start comes from AppSession, "now" comes from the system
    /// clock, and the default 180-day stale threshold applies.
    /// </summary>
    public FileRowViewModel(FileIntegrityRecord record, string archiveName, string archiveRoot)
        : this(record, archiveName, archiveRoot, AppSession.StartedAtUtc, DateTimeOffset.UtcNow)
    {
    }

    public FileIntegrityRecord Record { get; private set; }
    public Guid Id => Record.Id;
    public string ArchiveName { get; private set; }
    public string ArchiveRoot { get; private set; }
    public string PrimaryPath => Record.DisplayRelativePath;
    public string FileName => Path.GetFileName(PrimaryPath);
    /// <summary>
    /// A file at the archive root has an empty directory name, so it shows the localized root
    /// label. For example, "report.pdf" gives "" and falls back to the label, while
    /// "docs/report.pdf" gives "docs".
    /// </summary>
    public string FolderPath => Path.GetDirectoryName(PrimaryPath) is { } folder && !string.IsNullOrWhiteSpace(folder) ? folder : AppText.Main_Archives.FolderPath_ArchiveRoot_Text;
    /// <summary>
    /// Joins the archive root with the display path, not with RelativePath. The two differ only in
    /// whatever way the record defines them.
    /// </summary>
    public string FullPath => Path.Combine(ArchiveRoot, PrimaryPath);
    public string Size => DisplayFormatting.Bytes(Record.Size);
    public long SizeBytes => Record.Size;
    /// <summary>
    /// The managed checksum manifest flag takes priority over the scope. A scope value with no
    /// dedicated text shows its enum name.
    /// </summary>
    public string Protection => Record.IsManagedManifest
        ? AppText.Main_FileInspector.Protection_ManagedChecksumFile_Text
        : Record.ScopeTreatment switch
        {
            FileScopeTreatment.Protected => AppText.Main_FileInspector.Protection_Protected_Text,
            FileScopeTreatment.InventoryOnly => AppText.Main_FileInspector.Protection_InventoryOnly_Text,
            FileScopeTreatment.Excluded => AppText.Main_FileInspector.Protection_Excluded_Text,
            _ => Record.ScopeTreatment.ToString(),
        };
    /// <summary>
    /// A present unexpected file recorded as the possible new location of a missing expected file,
    /// whose relocation review is still open (pending or deferred).
    /// </summary>
    public bool CanReviewMove => Record.IsObservedOnly && Record.PresenceState == PresenceState.Present
        && Record.RelatedExpectedFileId is not null
        && Record.RelocationReviewState is RelocationReviewState.Pending or RelocationReviewState.Deferred;
    /// <summary>
    /// During an open move review, the expected path is the previous path of the missing file the
    /// candidate might replace, with placeholder text when that path is absent. Otherwise it is
    /// this record's own path when it sits at an expected location, or text saying there is none.
    /// </summary>
    public string ExpectedRelativePath => CanReviewMove
        ? Record.PreviousRelativePath ?? AppText.Main_FileInspector.ExpectedRelativePath_ExpectedPathUnavailable_Text
        : Record.IsExpectedLocation ? Record.DisplayRelativePath : AppText.Main_FileInspector.ExpectedRelativePath_NoExpectedLocation_Text;
    /// <summary>
    /// Only set during an open move review. It is the path where the candidate file was actually
    /// observed.
    /// </summary>
    public string? CandidateRelativePath => CanReviewMove ? Record.RelativePath : null;
    /// <summary>
    /// Compares directory and file name case-insensitively. Example: "docs/a.txt" to "docs/b.txt"
    /// is rename-only, and "docs/a.txt" to "old/a.txt" is move-only. "docs/a.txt" to "old/b.txt" is
    /// neither, and so is a change that only alters letter case. Anything that is neither falls to
    /// the move-and-rename wording in the title and finding.
    /// </summary>
    public bool IsRenameOnly => CanReviewMove
        && string.Equals(Path.GetDirectoryName(MoveFrom), Path.GetDirectoryName(MoveTo), StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Path.GetFileName(MoveFrom), Path.GetFileName(MoveTo), StringComparison.OrdinalIgnoreCase);
    public bool IsMoveOnly => CanReviewMove
        && !string.Equals(Path.GetDirectoryName(MoveFrom), Path.GetDirectoryName(MoveTo), StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path.GetFileName(MoveFrom), Path.GetFileName(MoveTo), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Also returns the move-and-rename title when no move review is open, because both flags are
    /// then false.
    /// </summary>
    public string LocationReviewTitle => IsRenameOnly
        ? AppText.Main_FileInspector.LocationReviewTitle_PossibleRenameReviewRequired_Text
        : IsMoveOnly
            ? AppText.Main_FileInspector.LocationReviewTitle_PossibleMoveReviewRequired_Text
            : AppText.Main_FileInspector.LocationReviewTitle_PossibleMoveAndRename_Text;
    /// <summary>
    /// Only a pure rename offers "accept new name". Moves and move-plus-rename both offer "accept
    /// new location".
    /// </summary>
    public string LocationReviewAction => IsRenameOnly
        ? AppText.Main_FileInspector.LocationReviewAction_AcceptNewName_Text
        : AppText.Main_FileInspector.LocationReviewAction_AcceptNewLocation_Text;
    public string LocationReviewFinding => IsRenameOnly
        ? AppText.Main_FileInspector.LocationReviewFinding_ReviewRename_Text
        : IsMoveOnly
            ? AppText.Main_FileInspector.LocationReviewFinding_ReviewMove_Text
            : AppText.Main_FileInspector.LocationReviewFinding_ReviewMoveRename_Text;
    /// <summary>
    /// A digest exists but the verification requirement is not Current. The checksum behind a move
    /// or duplicate relationship may therefore predate the file's latest state, and the extra
    /// warning clauses in Checksum, MoveEvidence and GetActionFindings depend on this flag.
    /// </summary>
    public bool RelationshipUsesNonCurrentHash => Record.CurrentDigest is not null && Record.VerificationRequirement != VerificationRequirement.Current;
    /// <summary>
    /// The first matching rule wins. The order is scope, then presence, then an open move review,
    /// then the three unexpected-file cases, then read failures, then missing configured
    /// references, then the general checksum states. For example, an observed-only file under
    /// pending review shows the possible-move text even if its checksum is outdated.
    /// </summary>
    public string Checksum
    {
        get
        {
            if (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly)
                return AppText.Main_FileInspector.Checksum_InventoryOnly_Text;
            if (Record.ScopeTreatment == FileScopeTreatment.Excluded)
                return AppText.Main_FileInspector.Checksum_Excluded_Text;

            if (Record.PresenceState == PresenceState.Missing)
            {
                return Record.DuplicateState == DuplicateState.RemovedCopy
                    ? AppText.Main_FileInspector.Checksum_RemovedDuplicateCopy_Text
                    : AppText.Main_FileInspector.Checksum_Missing_Text;
            }

            if (Record.PresenceState == PresenceState.AcceptedMissing)
                return AppText.Main_FileInspector.Checksum_AcceptedDeletion_Text;

            if (CanReviewMove)
                return IsRenameOnly ? AppText.Main_FileInspector.Checksum_PossibleRename_Text : AppText.Main_FileInspector.Checksum_PossibleMove_Text;

            if (Record.IsObservedOnly && Record.CurrentDigest is null)
                return AppText.Main_FileInspector.Checksum_UnexpectedNotChecked_Text;

            if (Record.IsObservedOnly && RelationshipUsesNonCurrentHash)
                return AppText.Main_FileInspector.Checksum_UnexpectedChecksumOutdated_Text;

            if (Record.IsObservedOnly)
                return AppText.Main_FileInspector.Checksum_UnexpectedChecked_Text;

            if (Record.ChecksumState == ChecksumState.Mismatch)
                return AppText.Main_FileInspector.Checksum_Mismatch_Text;
            if (Record.ChecksumState == ChecksumState.Unreadable)
                return AppText.Main_FileInspector.Checksum_Unreadable_Text;
            if (Record.ChecksumState == ChecksumState.ChangedDuringRead)
                return AppText.Main_FileInspector.Checksum_ChangedDuringRead_Text;
            if (Record.ChecksumState == ChecksumState.Failed)
                return AppText.Main_FileInspector.IntegrityStatus_Failed_Label;
            // Lists only the configured algorithms with no accepted reference, comma-separated
            // through FormatAlgorithm. Example: configured {Sha256, Sha512} with only Sha256
            // accepted gives "SHA-512".
            if (HasMissingConfiguredDigestReferences)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.Checksum_Missing_Text_Variant2, string.Join(", ", _configuredDigestAlgorithms.Where(algorithm => !_acceptedDisplayDigests.ContainsKey(algorithm)).Select(FormatAlgorithm)));
            // An accepted reference is known from the display values, but the record holds no
            // approved digest of its own.
            if (Record.ApprovedDigest is null && _hasAnyAcceptedDigestReference)
                return AppText.Main_FileInspector.Checksum_SavedChecksumAvailableDisplay_Text;
            // Only reached when neither an accepted reference nor a current digest exists.
            if (!_hasAnyAcceptedDigestReference && Record.CurrentDigest is null)
                return AppText.Main_FileInspector.Checksum_NoSavedChecksum_Text;

            // Remaining states without a dedicated arm, such as Match, show their enum name in
            // upper case, for example "MATCH".
            return Record.ChecksumState switch
            {
                ChecksumState.NotChecked => AppText.Main_FileInspector.Checksum_NotCompared_Text,
                ChecksumState.BaselineCreated => AppText.Main_FileInspector.Checksum_CalculatedNotAccepted_Text,
                ChecksumState.ChangedDuringRead => AppText.Main_FileInspector.Checksum_ChangedDuringRead_Text,
                _ => Record.ChecksumState.ToString().ToUpperInvariant(),
            };
        }
    }
    /// <summary>
    /// Checks run in order: missing, accepted removal, the two inventory-only cases, then an open
    /// move review, then the observed-only variants (pending duplicate, rejected relocation, plain
    /// unexpected). Everything else gets the plain "expected at" text with RelativePath.
    /// </summary>
    public string LocationExpectation
    {
        get
        {
            if (Record.PresenceState == PresenceState.Missing)
                return string.Format(CultureInfo.CurrentCulture,
                    AppText.Main_FileInspector.LocationExpectation_ExpectedAtCurrentlyMissing_Text, Record.RelativePath);
            if (Record.PresenceState == PresenceState.AcceptedMissing)
                return string.Format(CultureInfo.CurrentCulture,
                    AppText.Main_FileInspector.LocationExpectation_RemovalAccepted_Text, Record.DisplayRelativePath);

            if (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly && Record.IsObservedOnly)
                return string.Format(CultureInfo.CurrentCulture,
                    AppText.Main_FileInspector.LocationExpectation_UnexpectedAtTrackedWithout_Text, Record.RelativePath);

            if (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly)
                return string.Format(CultureInfo.CurrentCulture,
                    AppText.Main_FileInspector.LocationExpectation_ExpectedAtFileContents_Text, Record.RelativePath);

            if (CanReviewMove)
                return string.Format(CultureInfo.CurrentCulture,
                    AppText.Main_FileInspector.LocationExpectation_ExpectedObservedNotAccepted_Text, ExpectedRelativePath, CandidateRelativePath);
            if (Record.IsObservedOnly && Record.DuplicateState == DuplicateState.Unauthorized)
                return AppText.Main_FileInspector.LocationExpectation_UnexpectedLocationPendingDuplicate_Text;
            if (Record.IsObservedOnly && Record.RelocationReviewState == RelocationReviewState.Rejected)
                return AppText.Main_FileInspector.LocationExpectation_UnexpectedSeparateFileLocation_Text;
            if (Record.IsObservedOnly)
                return AppText.Main_FileInspector.LocationExpectation_UnexpectedLocationReadBefore_Text;

            return string.Format(CultureInfo.CurrentCulture,
                AppText.Main_FileInspector.LocationExpectation_ExpectedAt_Text, Record.RelativePath);
        }
    }
    /// <summary>
    /// The presence states take priority. Otherwise an open move review reuses
    /// LocationReviewFinding, so the status matches the action finding's label.
    /// </summary>
    public string LocationStatus => Record.PresenceState switch
    {
        PresenceState.Missing => AppText.Main_FileInspector.LocationStatus_Missing_Text,
        PresenceState.AcceptedMissing => AppText.Main_FileInspector.LocationStatus_RemovalAccepted_Text,
        _ => CanReviewMove ? LocationReviewFinding : Record.IsObservedOnly ? AppText.Main_FileInspector.LocationStatus_Unexpected_Text : AppText.Main_FileInspector.LocationStatus_Expected_Text
    };
    /// <summary>
    /// The guarded arm is tested before AcceptedMissing. An observed-only record whose removal was
    /// accepted therefore gets Attention rather than Neutral.
    /// </summary>
    public StatusTone LocationTone => Record.PresenceState switch
    {
        PresenceState.Missing => StatusTone.Problem,
        _ when CanReviewMove || Record.IsObservedOnly => StatusTone.Attention,
        PresenceState.AcceptedMissing => StatusTone.Neutral,
        _ => StatusTone.Good
    };
    /// <summary>
    /// The record's own media state wins unless it is NotChecked. In that case the latest history
    /// result is used if SetMediaHistory confirmed it belongs to the current file version.
    /// Otherwise the state stays NotChecked.
    /// </summary>
    private MediaState EffectiveMediaState => Record.MediaState != MediaState.NotChecked
        ? Record.MediaState
        : _latestCurrentMediaState ?? MediaState.NotChecked;
    /// <summary>
    /// True when the latest media test set by SetMediaHistory is known to have been made on this
    /// file version (same size, write time and bytes), so its result stands for the current file.
    /// </summary>
    public bool LatestMediaHistoryAppliesToCurrentFile => _latestCurrentMediaState is not null;
    /// <summary>
    /// True only when no usable result exists and the latest history result was made on different
    /// bytes or a different file version. A file that was never tested has both flags false, so
    /// this is false.
    /// </summary>
    public bool NeedsMediaRetest => EffectiveMediaState == MediaState.NotChecked && (_latestMediaBytesDiffer || _latestMediaFileVersionDiffers);
    /// <summary>
    /// The fallback arm formats Record.MediaState, not the effective state, in upper case.
    /// </summary>
    public string Media => EffectiveMediaState switch
    {
        MediaState.NotChecked => NeedsMediaRetest ? AppText.Main_FileInspector.Media_RetestNeeded_Text : AppText.Main_FileInspector.Media_NotTested_Text,
        MediaState.Valid => AppText.Main_FileInspector.Media_Passed_Text,
        MediaState.Warning => AppText.Main_FileInspector.Media_Warning_Text,
        MediaState.Invalid => AppText.Main_FileInspector.Media_InvalidMedia_Text,
        MediaState.Unsupported => AppText.Main_FileInspector.Media_Unsupported_Text,
        MediaState.Failed => AppText.Main_FileInspector.Media_TestFailed_Text,
        MediaState.TimedOut => AppText.Main_FileInspector.Media_TimedOut_Text,
        MediaState.Incomplete => AppText.Main_FileInspector.Media_Incomplete_Text,
        _ => Record.MediaState.ToString().ToUpperInvariant(),
    };
    /// <summary>
    /// A NotChecked state whose latest history ran on other bytes or another version shows as
    /// Attention. A plain NotChecked falls through to Neutral.
    /// </summary>
    public StatusTone MediaTone => EffectiveMediaState switch
    {
        MediaState.NotChecked when _latestMediaBytesDiffer || _latestMediaFileVersionDiffers => StatusTone.Attention,
        MediaState.Valid => StatusTone.Good,
        MediaState.Warning or MediaState.TimedOut or MediaState.Incomplete => StatusTone.Attention,
        MediaState.Invalid or MediaState.Failed => StatusTone.Problem,
        MediaState.Unsupported => StatusTone.Information,
        _ => StatusTone.Neutral
    };
    /// <summary>
    /// The byte-difference detail is chosen before the version-difference detail when both flags
    /// are set. States without their own arm reuse the short Media text.
    /// </summary>
    public string MediaStatusDetails => EffectiveMediaState switch
    {
        MediaState.NotChecked when _latestMediaBytesDiffer => AppText.Main_FileInspector.MediaStatusDetails_RetestNeededTheLast_Text,
        MediaState.NotChecked when _latestMediaFileVersionDiffers => AppText.Main_FileInspector.MediaStatusDetails_RetestNeededTheFile_Text,
        MediaState.NotChecked => AppText.Main_FileInspector.MediaStatusDetails_NoMediaTestHas_Text,
        MediaState.Valid => AppText.Main_FileInspector.MediaStatusDetails_PassedTheFullMedia_Text,
        MediaState.Warning => AppText.Main_FileInspector.MediaStatusDetails_WarningTheMediaDecoded_Text,
        MediaState.Invalid => AppText.Main_FileInspector.MediaStatusDetails_TheCurrentFileVersion_Text,
        MediaState.Unsupported => AppText.Main_FileInspector.MediaStatusDetails_TheCurrentFileIs_Text,
        MediaState.Failed => AppText.Main_FileInspector.MediaStatusDetails_TheMediaTestCould_Text,
        MediaState.TimedOut => AppText.Main_FileInspector.MediaStatusDetails_TheMediaTestDid_Text,
        MediaState.Incomplete => AppText.Main_FileInspector.MediaStatusDetails_TheMediaTestDid_Text_Variant2,
        _ => Media
    };

    /// <summary>
    /// Reduces the media-test evidence list to its most recent entry and works out whether that
    /// result still describes the current file. It then updates the four media-history fields. An
    /// empty list leaves latest null, which clears every flag and the stored state.
    /// </summary>
    internal void SetMediaHistory(IReadOnlyList<MediaValidationEvidence> history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // If any item has a positive RecordedSequence, the highest sequence wins, and items with
        // sequence 0 never beat it. Otherwise the item that finished last wins, measured as start
        // plus duration. Example: one test started at 10:00 and lasted 5 minutes, another started
        // at 10:02 and lasted 1 minute; the first ends at 10:05 and is chosen.
        var latest = history.Any(item => item.RecordedSequence > 0)
            ? history.MaxBy(item => item.RecordedSequence)
            : history.MaxBy(item => item.Result.StartedAtUtc + item.Result.Duration);
        // Captured before the field is overwritten so the notification check below can see a
        // change between having history and not having it.
        var hadHistory = _hasMediaHistory;
        // Digests are compared only when both exist and use the same algorithm. Otherwise the
        // bytes are treated as not differing. The value comparison ignores case, so the same hex
        // digest in upper or lower case counts as equal.
        var mediaBytesDiffer = latest?.Result.SourceDigest is { } source
            && Record.CurrentDigest is { } current
            && source.Algorithm == current.Algorithm
            && !string.Equals(source.Digest, current.Value, StringComparison.OrdinalIgnoreCase);
        // Prefers the recorded source-file observation. Failing that, it builds one from the size
        // and write time carried with the source digest. With neither, the version stays unknown.
        var sourceFile = latest?.Result.SourceFile
            ?? (latest?.Result.SourceDigest is { } digestSource
                ? new MediaSourceFileObservation(digestSource.FileSize, digestSource.LastWriteTimeUtc)
                : null);
        // Both write times are converted to UTC before comparing, so equal instants with different
        // offsets match. Example: same size but a write time one second later counts as a
        // different version.
        var fileVersionDiffers = sourceFile is not null
            && (sourceFile.FileSize != Record.Size
                || sourceFile.LastWriteTimeUtc.ToUniversalTime() != Record.LastWriteTimeUtc.ToUniversalTime());
        // A result is carried over only when the source version is known and neither the version
        // nor the bytes differ. A result with no source information never stands for the current
        // file.
        var currentState = latest is not null && sourceFile is not null && !fileVersionDiffers && !mediaBytesDiffer
            ? latest.Result.State : (MediaState?)null;

        _hasMediaHistory = latest is not null;
        _latestMediaBytesDiffer = mediaBytesDiffer;
        _latestMediaFileVersionDiffers = fileVersionDiffers;
        _latestCurrentMediaState = currentState;

        // Notifies only when the history presence changed, a mismatch was found, or the record's
        // own state is NotChecked, the only case in which history feeds the display.
        // LatestMediaHistoryAppliesToCurrentFile and NeedsMediaRetest get no notification of their
        // own here.
        if (hadHistory != _hasMediaHistory || mediaBytesDiffer || fileVersionDiffers || Record.MediaState == MediaState.NotChecked)
        {
            OnPropertyChanged(nameof(Media));
            OnPropertyChanged(nameof(MediaTone));
            OnPropertyChanged(nameof(MediaStatusDetails));
        }
    }

    /// <summary>
    /// A Unique file shows a dash.
    /// </summary>
    public string Duplicate => Record.DuplicateState switch
    {
        DuplicateState.Unauthorized => AppText.Main_FileInspector.Duplicate_Review_Text,
        DuplicateState.Authorized => AppText.Main_FileInspector.Duplicate_Accepted_Text,
        DuplicateState.RemovedCopy => AppText.Main_FileInspector.Duplicate_RemovedCopy_Text,
        _ => "—"
    };
    /// <summary>
    /// Any duplicate state other than Unique counts, including a removed copy.
    /// </summary>
    public bool HasDuplicateRelationship => Record.DuplicateState != DuplicateState.Unique;
    public string DuplicateRelationship => Record.DuplicateState switch
    {
        DuplicateState.Unauthorized => AppText.Main_FileInspector.DuplicateRelationship_DuplicateRelationshipNeedsReview_Text,
        DuplicateState.Authorized => AppText.Main_FileInspector.DuplicateRelationship_AcceptedDuplicateRelationship_Text,
        DuplicateState.RemovedCopy => AppText.Main_FileInspector.DuplicateRelationship_DuplicateCopyWasRemoved_Text,
        _ => string.Empty,
    };

    /// <summary>
    /// Each per-algorithm digest is read from the display map. It is null when that algorithm was
    /// never seeded or supplied.
    /// </summary>
    public string? Blake3Digest => GetDisplayDigest(FileDigestAlgorithm.Blake3);

    public string? Sha256Digest => GetDisplayDigest(FileDigestAlgorithm.Sha256);

    public string? Sha512Digest => GetDisplayDigest(FileDigestAlgorithm.Sha512);

    public string? Sha1Digest => GetDisplayDigest(FileDigestAlgorithm.Sha1);

    public string? Md5Digest => GetDisplayDigest(FileDigestAlgorithm.Md5);

    public bool HasAnyAcceptedDigestReference => _hasAnyAcceptedDigestReference;

    /// <summary>
    /// Requires at least one accepted reference. A protected file with no saved checksum at all is
    /// therefore reported through the "no saved checksum" and "save checksum" paths instead.
    /// Example: configured {Sha256, Blake3} with only Sha256 accepted gives true.
    /// </summary>
    public bool HasMissingConfiguredDigestReferences =>
        Record.ScopeTreatment == FileScopeTreatment.Protected
        && Record.IsExpectedLocation
        && Record.PresenceState == PresenceState.Present
        && _hasAnyAcceptedDigestReference
        && _configuredDigestAlgorithms.Any(algorithm => !_acceptedDisplayDigests.ContainsKey(algorithm));

    /// <summary>
    /// The record's approved digest wins. Otherwise the accepted reference with the lowest
    /// AutomaticPreferenceRank is used, or null when none is accepted.
    /// </summary>
    public FileDigestValue? ReferenceDigest =>
        Record.ApprovedDigest ?? _acceptedDisplayDigests.OrderBy(pair => DigestAlgorithmPolicy.AutomaticPreferenceRank(pair.Key)).Select(pair => new FileDigestValue(pair.Key, pair.Value)).FirstOrDefault();

    public string Action
    {
        get
        {
            // Identical labels from several findings appear once. An empty list shows a dash.
            if (GetActionFindings() is { Length: > 0 } findings)
                return string.Join(", ", findings.Select(finding => finding.Label).Distinct());
            return "—";
        }
    }

    public string ActionDetails
    {
        get
        {
            // One line per finding as "label: details", without removing duplicates.
            if (GetActionFindings() is { Length: > 0 } findings)
                return string.Join("\n", findings.Select(finding => finding.Label + ": " + finding.Details));
            return AppText.Main_FileInspector.ActionDetails_NoActionIsCurrently_Text;
        }
    }

    public string ApprovedHash => ReferenceDigest is null
        ? AppText.Main_FileInspector.ApprovedHash_NoSavedChecksum_Text
        : FormatAlgorithm(ReferenceDigest.Algorithm) + " " + ReferenceDigest.Value;
    /// <summary>
    /// DateTimeOffset.MinValue stands for an unknown write time. Other values use the current
    /// culture's short date-and-time pattern in local time.
    /// </summary>
    public string LastWrite => Record.LastWriteTimeUtc == DateTimeOffset.MinValue ? AppText.Main_FileInspector.LastWrite_Unknown_Text
        : Record.LastWriteTimeUtc.ToLocalTime().ToString("g");
    public string LastVerified => Record.LastVerifiedAtUtc?.ToLocalTime().ToString("g") ?? AppText.Main_FileInspector.LastVerified_Never_Text;
    public string SavedChecksumAt => Record.ApprovedAtUtc?.ToLocalTime().ToString("g") ?? AppText.Main_FileInspector.SavedChecksumAt_Never_Text;
    /// <summary>
    /// A recorded error takes precedence over the accepted-missing note.
    /// </summary>
    public string Details => Record.LastError ?? Record.AcceptedMissingNote ?? AppText.Main_FileInspector.Details_None_Text;
    public bool HasDetails => Record.LastError is not null || Record.AcceptedMissingNote is not null;
    /// <summary>
    /// Out-of-scope files return first, then the missing and removal-accepted states, then read
    /// failures. Without any accepted reference, integrity reads as not established before the
    /// verification requirement is even considered.
    /// </summary>
    public string IntegrityStatus
    {
        get
        {
            if (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly)
                return AppText.Main_FileInspector.IntegrityStatus_InventoryOnly_Text;
            if (Record.ScopeTreatment == FileScopeTreatment.Excluded)
                return AppText.Main_FileInspector.IntegrityStatus_Excluded_Text;

            switch (Record.PresenceState)
            {
                case PresenceState.Missing:
                    return AppText.Main_FileInspector.IntegrityStatus_Missing_Text;
                case PresenceState.AcceptedMissing:
                    return AppText.Main_FileInspector.IntegrityStatus_RemovalAccepted_Text;
            }

            if (Record.ChecksumState == ChecksumState.Unreadable)
            {
                return AppText.Main_FileInspector.IntegrityStatus_Unreadable_Text;
            }

            if (Record.ChecksumState == ChecksumState.Failed)
                return AppText.Main_FileInspector.IntegrityStatus_Failed_Label;
            if (Record.ChecksumState == ChecksumState.ChangedDuringRead)
                return AppText.Main_FileInspector.IntegrityStatus_ChangedDuringRead_Text;

            if (!_hasAnyAcceptedDigestReference)
                return AppText.Main_FileInspector.IntegrityStatus_NotEstablished_Text;

            // A stale verification requirement reads as check-needed even when the last comparison
            // was a match.
            if (Record.VerificationRequirement != VerificationRequirement.Current)
                return AppText.Main_FileInspector.IntegrityStatus_CheckNeeded_Text;

            return Record.ChecksumState switch
            {
                ChecksumState.Mismatch => AppText.Main_FileInspector.IntegrityStatus_Mismatch_Text,
                ChecksumState.Match => AppText.Main_FileInspector.IntegrityStatus_Match_Text,
                _ => AppText.Main_FileInspector.IntegrityStatus_CheckNeeded_Text
            };
        }
    }

    /// <summary>
    /// Any scope other than Protected is Neutral. Otherwise the order mirrors IntegrityStatus, so a
    /// missing reference or a stale requirement yields Attention ahead of the match result.
    /// </summary>
    public StatusTone IntegrityTone
    {
        get
        {
            if (Record.ScopeTreatment != FileScopeTreatment.Protected)
                return StatusTone.Neutral;
            switch (Record.PresenceState)
            {
                case PresenceState.Missing:
                    return StatusTone.Problem;
                case PresenceState.AcceptedMissing:
                    return StatusTone.Neutral;
            }

            if (Record.ChecksumState is ChecksumState.Unreadable or ChecksumState.Failed or ChecksumState.ChangedDuringRead)
                return StatusTone.Problem;
            if (!_hasAnyAcceptedDigestReference || Record.VerificationRequirement != VerificationRequirement.Current)
                return StatusTone.Attention;

            return Record.ChecksumState switch
            {
                ChecksumState.Mismatch => StatusTone.Problem,
                ChecksumState.Match => StatusTone.Good,
                _ => StatusTone.Attention
            };
        }
    }
    /// <summary>
    /// Only Excluded and InventoryOnly are neutralized by scope. A Match is Good even for an
    /// observed-only file because it is tested before the observed-only Attention rule. Remaining
    /// unmatched states are Information.
    /// </summary>
    public StatusTone ChecksumTone
    {
        get
        {
            if (Record.ScopeTreatment is FileScopeTreatment.Excluded or FileScopeTreatment.InventoryOnly)
                return StatusTone.Neutral;

            switch (Record.PresenceState)
            {
                case PresenceState.Missing:
                    return StatusTone.Problem;
                case PresenceState.AcceptedMissing:
                    return StatusTone.Neutral;
            }

            if (Record.ChecksumState is ChecksumState.Mismatch or ChecksumState.Unreadable or ChecksumState.Failed or ChecksumState.ChangedDuringRead)
                return StatusTone.Problem;
            if (HasMissingConfiguredDigestReferences)
                return StatusTone.Attention;

            if (Record.ChecksumState == ChecksumState.Match)
                return StatusTone.Good;
            if (Record.IsObservedOnly || Record.ChecksumState == ChecksumState.BaselineCreated)
                return StatusTone.Attention;
            return StatusTone.Information;
        }
    }
    /// <summary>
    /// Offers accepting the current version only for a present, content-protected file at its
    /// expected location. It also needs an existing accepted reference, no open relocation review,
    /// a Current verification, a readable current digest, and an approved digest that is absent or
    /// differs from the current one.
    /// </summary>
    public bool CanApprove => Record.IsContentProtected && Record.IsExpectedLocation && HasAnyAcceptedDigestReference
        && Record.PresenceState == PresenceState.Present
        && Record.RelocationReviewState == RelocationReviewState.None
        && Record.VerificationRequirement == VerificationRequirement.Current
        && Record.CurrentDigest is not null && Record.ChecksumState is not ChecksumState.Unreadable and not ChecksumState.Failed and not ChecksumState.ChangedDuringRead
        && (Record.ApprovedDigest is null || Record.ApprovedDigest != Record.CurrentDigest);
    /// <summary>
    /// Applies to a present, unique unexpected file whose relocation review is absent or rejected.
    /// Inventory-only files qualify without a digest. Protected files also need a current digest
    /// verified as Current. Excluded files never qualify.
    /// </summary>
    public bool CanAcceptAsExpected => Record.IsObservedOnly && Record.PresenceState == PresenceState.Present
        && Record.DuplicateState == DuplicateState.Unique
        && Record.RelocationReviewState is RelocationReviewState.None or RelocationReviewState.Rejected
        && (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly
            || (Record.ScopeTreatment == FileScopeTreatment.Protected
                && Record.CurrentDigest is not null
                && Record.VerificationRequirement == VerificationRequirement.Current));
    /// <summary>
    /// This is the protected branch of CanAcceptAsExpected. GetActionFindings tests it first, so
    /// protected files get the combined accept-and-save finding instead of the plain accept
    /// finding.
    /// </summary>
    public bool CanAcceptLocationAndSaveChecksum => CanAcceptAsExpected
        && Record.ScopeTreatment == FileScopeTreatment.Protected
        && Record.CurrentDigest is not null
        && Record.VerificationRequirement == VerificationRequirement.Current;
    /// <summary>
    /// Authorizing a duplicate needs a present, content-protected file with a current digest
    /// verified as Current and a checksum state of Match or BaselineCreated.
    /// </summary>
    public bool CanAuthorizeDuplicate => Record.IsContentProtected && Record.PresenceState == PresenceState.Present
        && Record.DuplicateState == DuplicateState.Unauthorized
        && Record.CurrentDigest is not null && Record.VerificationRequirement == VerificationRequirement.Current
        && Record.ChecksumState is ChecksumState.Match or ChecksumState.BaselineCreated;
    /// <summary>
    /// Accepting a removal applies only to an expected location that is currently missing.
    /// </summary>
    public bool CanAcceptMissing => Record.IsExpectedLocation && Record.PresenceState == PresenceState.Missing;
    public bool HasApprovedHash => ReferenceDigest is not null;
    public bool HasCurrentHash => Record.CurrentDigest is not null;
    public string MoveFrom => Record.PreviousRelativePath ?? AppText.Main_FileInspector.MoveFrom_ExpectedPathUnavailable_Text;
    public string MoveTo => Record.RelativePath;
    /// <summary>
    /// Chooses the evidence text: no digest yet, a digest that may be outdated, or a digest from
    /// the current read.
    /// </summary>
    public string MoveEvidence => Record.CurrentDigest is null ? AppText.Main_FileInspector.MoveEvidence_TheLocationRelationshipRequires_Text
        : RelationshipUsesNonCurrentHash ? AppText.Main_FileInspector.MoveEvidence_APreviouslyCalculatedChecksum_Text : AppText.Main_FileInspector.MoveEvidence_TheFoundFileWas_Text;
    /// <summary>
    /// Whole days since the last verification, floored and clamped at 0 so future timestamps do not
    /// go negative. A file never verified gets int.MaxValue so it sorts as the oldest. Example: 2.9
    /// days gives 2, and -0.5 days floors to -1 and clamps to 0.
    /// </summary>
    public int VerificationSortKey => Record.LastVerifiedAtUtc is { } verifiedAt ? (int)Math.Max(0, Math.Floor((_nowUtc - verifiedAt).TotalDays)) : int.MaxValue;
    /// <summary>
    /// Inventory-only files show the not-applicable text. Files never verified show a dash rather
    /// than the int.MaxValue sort key.
    /// </summary>
    public string VerificationDays => Record.ScopeTreatment == FileScopeTreatment.InventoryOnly
        ? AppText.Main_FileInspector.VerificationDays_NA_Text
        : Record.LastVerifiedAtUtc is null ? "—" : VerificationSortKey.ToString();
    /// <summary>
    /// The comparison is inclusive, so a check stamped exactly at session start counts.
    /// </summary>
    public bool VerifiedThisSession => Record.LastVerifiedAtUtc is { } verifiedAt && verifiedAt >= _sessionStartedAtUtc;
    /// <summary>
    /// Only protected files can need verification: when they are not present (including accepted
    /// removals) or when their requirement is not Current.
    /// </summary>
    public bool NeedsVerification => Record.ScopeTreatment == FileScopeTreatment.Protected
        && (Record.PresenceState != PresenceState.Present || Record.VerificationRequirement != VerificationRequirement.Current);
    /// <summary>
    /// The comparison is strict. With the default of 180, a key of 181 is stale and 180 is not. A
    /// never-verified file has key int.MaxValue, so it is stale unless it needs verification.
    /// </summary>
    public bool IsStale => !NeedsVerification && !VerifiedThisSession && VerificationSortKey > _staleAfterDays;
    public bool IsChecksumMismatch => Record.IsExpectedLocation && Record.PresenceState == PresenceState.Present
        && Record.ChecksumState == ChecksumState.Mismatch;
    /// <summary>
    /// Precedence runs inventory-only, then mismatch, then never-verified with nothing needed
    /// (Neutral), then needs verification, then verified this session, then stale, then fresh.
    /// </summary>
    public StatusTone VerificationTone => Record.ScopeTreatment == FileScopeTreatment.InventoryOnly ? StatusTone.InventoryOnly
        : IsChecksumMismatch ? StatusTone.NeedsVerification : Record.LastVerifiedAtUtc is null && !NeedsVerification ? StatusTone.Neutral
        : NeedsVerification ? StatusTone.NeedsVerification : VerifiedThisSession ? StatusTone.VerifiedThisSession : IsStale ? StatusTone.Stale : StatusTone.Fresh;
    public string VerificationDetails
    {
        get
        {
            if (Record.ScopeTreatment == FileScopeTreatment.InventoryOnly)
                return AppText.Main_FileInspector.VerificationDetails_IntegrityChecksAreNot_Text;
            if (Record.ScopeTreatment == FileScopeTreatment.Excluded)
                return AppText.Main_FileInspector.VerificationDetails_ThisFileIsExcluded_Text;

            // Both texts are built from LastVerifiedAtUtc, formatted into different templates with
            // the time in local time.
            var lastCheck = Record.LastVerifiedAtUtc is { } verifiedAt
                ? string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_LastIntegrityCheck_Text, verifiedAt.ToLocalTime())
                : AppText.Main_FileInspector.VerificationDetails_NoIntegrityCheckHas_Text;
            var lastRead = Record.LastVerifiedAtUtc is { } readAt
                ? string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_LastCompleteContentRead_Text, readAt.ToLocalTime())
                : AppText.Main_FileInspector.VerificationDetails_NoCompleteContentRead_Text;

            // Observed-only files and files without an accepted reference report the last complete
            // read. The remaining cases report the last integrity check, in the order: needs
            // verification, mismatch, this session, fresh, stale.
            if (Record.IsObservedOnly)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_IntegrityIsNotEstablished_Text, lastRead);
            if (!_hasAnyAcceptedDigestReference)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_IntegrityIsNotEstablished_Text_Variant2, lastRead);
            if (NeedsVerification)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_IntegrityCheckNeeded_Text, lastCheck, VerificationReason);
            if (IsChecksumMismatch)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_TheCalculatedChecksumDid_Text, lastCheck);
            if (VerifiedThisSession)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_CheckedDuringThisApplication_Text, lastCheck);
            if (!IsStale)
                return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_IntegrityCheckIsFresh_Text, lastCheck, _staleAfterDays);

            return string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.VerificationDetails_IntegrityCheckIsStale_Text, lastCheck, _staleAfterDays);
        }
    }
    /// <summary>
    /// Takes over the record, names and digest caches of a newly built row for the same file id,
    /// and throws for a different id. Media-history fields are cleared because the new record may
    /// describe another version. _sessionStartedAtUtc is not copied, so this row keeps its own
    /// session start. The empty property name tells INotifyPropertyChanged listeners that every
    /// property may have changed.
    /// </summary>
    internal void UpdateFrom(FileRowViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Id != Id)
        {
            throw new InvalidOperationException(AppText.Main_Window.UpdateFrom_AFileRowCan_Text);
        }

        Record = source.Record;
        ArchiveName = source.ArchiveName;
        ArchiveRoot = source.ArchiveRoot;
        _displayDigests = source._displayDigests;
        _acceptedDisplayDigests = source._acceptedDisplayDigests;
        _configuredDigestAlgorithms = source._configuredDigestAlgorithms;
        _hasAnyAcceptedDigestReference = source._hasAnyAcceptedDigestReference;
        _hasMediaHistory = false;
        _latestMediaBytesDiffer = false;
        _latestMediaFileVersionDiffers = false;
        _latestCurrentMediaState = null;
        _nowUtc = source._nowUtc;
        _staleAfterDays = source._staleAfterDays;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Rebuilds both digest maps from the record, then overlays the entries whose FileId matches
    /// this row. A later entry for the same algorithm overwrites an earlier one. The sequence is
    /// enumerated twice, once for the overlay and once for the accepted-reference flag.
    /// </summary>
    internal void SetDigestDisplayValues(IEnumerable<FileDigestDisplayValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var displayValues = CreateInitialDigestValues(Record);
        var acceptedValues = CreateInitialAcceptedDigestValues(Record);
        foreach (var value in values.Where(value => value.FileId == Id))
        {
            displayValues[value.Algorithm] = value.Digest;
            if (value.AcceptedReferenceDigest is { } acceptedDigest)
            {
                acceptedValues[value.Algorithm] = acceptedDigest;
            }
        }

        // The flag comes from each entry's HasAcceptedReference, independent of whether that entry
        // carried an accepted digest value. A record-level approved digest also sets it.
        _hasAnyAcceptedDigestReference = values.Any(value => value.FileId == Id && value.HasAcceptedReference) || Record.ApprovedDigest is not null;
        _displayDigests = displayValues;
        _acceptedDisplayDigests = acceptedValues;
        OnPropertyChanged(nameof(Blake3Digest));
        OnPropertyChanged(nameof(Sha256Digest));
        OnPropertyChanged(nameof(Sha512Digest));
        OnPropertyChanged(nameof(Sha1Digest));
        OnPropertyChanged(nameof(Md5Digest));
        OnPropertyChanged(nameof(HasAnyAcceptedDigestReference));
        OnPropertyChanged(nameof(ReferenceDigest));
        OnPropertyChanged(nameof(ApprovedHash));
        OnPropertyChanged(nameof(HasApprovedHash));
        OnPropertyChanged(nameof(Checksum));
        OnPropertyChanged(nameof(ChecksumTone));
        OnPropertyChanged(nameof(HasMissingConfiguredDigestReferences));
        OnPropertyChanged(nameof(Action));
        OnPropertyChanged(nameof(ActionDetails));
        OnPropertyChanged(nameof(IntegrityStatus));
        OnPropertyChanged(nameof(IntegrityTone));
    }

    /// <summary>
    /// Replaces the configured set, and duplicate entries collapse. An empty set means no algorithm
    /// can count as missing. Only the properties that depend on the configured set are notified.
    /// </summary>
    internal void SetConfiguredDigestAlgorithms(IEnumerable<FileDigestAlgorithm> algorithms)
    {
        ArgumentNullException.ThrowIfNull(algorithms);
        _configuredDigestAlgorithms = algorithms.ToHashSet();
        OnPropertyChanged(nameof(HasMissingConfiguredDigestReferences));
        OnPropertyChanged(nameof(Checksum));
        OnPropertyChanged(nameof(ChecksumTone));
        OnPropertyChanged(nameof(Action));
        OnPropertyChanged(nameof(ActionDetails));
    }

    /// <summary>
    /// Returns null both for an algorithm that has no entry and for an entry stored as null.
    /// </summary>
    private string? GetDisplayDigest(FileDigestAlgorithm algorithm)
    {
        return _displayDigests.TryGetValue(algorithm, out var digest) ? digest : null;
    }

    public string? GetDisplayedDigest(FileDigestAlgorithm algorithm)
    {
        return GetDisplayDigest(algorithm);
    }

    /// <summary>
    /// The current digest is written after the approved one, so when both use the same algorithm
    /// the display shows the current value.
    /// </summary>
    private static Dictionary<FileDigestAlgorithm, string?> CreateInitialDigestValues(FileIntegrityRecord record)
    {
        Dictionary<FileDigestAlgorithm, string?> values = new();
        if (record.ApprovedDigest is { } approvedDigest)
        {
            values[approvedDigest.Algorithm] = approvedDigest.Value;
        }

        if (record.CurrentDigest is { } currentDigest)
        {
            values[currentDigest.Algorithm] = currentDigest.Value;
        }

        return values;
    }

    /// <summary>
    /// Holds only the record's approved digest. Further accepted references arrive through
    /// SetDigestDisplayValues.
    /// </summary>
    private static Dictionary<FileDigestAlgorithm, string> CreateInitialAcceptedDigestValues(FileIntegrityRecord record)
    {
        Dictionary<FileDigestAlgorithm, string> values = new();
        if (record.ApprovedDigest is { } approvedDigest)
        {
            values[approvedDigest.Algorithm] = approvedDigest.Value;
        }

        return values;
    }
    /// <summary>
    /// Presence reasons come first, then the observed-only cases. A NeedsVerification requirement
    /// prefers the record's last error over the generic text.
    /// </summary>
    public string VerificationReason => Record.PresenceState switch
    {
        PresenceState.Missing => AppText.Main_FileInspector.VerificationReason_TheExpectedPathIs_Text,
        PresenceState.AcceptedMissing => AppText.Main_FileInspector.VerificationReason_YouAcceptedThisExpected_Text,
        _ when Record.IsObservedOnly && Record.CurrentDigest is null => AppText.Main_FileInspector.VerificationReason_TheUnexpectedFileHas_Text,
        _ when Record.IsObservedOnly => AppText.Main_FileInspector.VerificationReason_TheUnexpectedFileS_Text,
        _ when Record.VerificationRequirement == VerificationRequirement.AcceptedWithoutVerification => AppText.Main_FileInspector.VerificationReason_TheLocationWasAccepted_Text,
        _ when Record.VerificationRequirement == VerificationRequirement.NeedsVerification => Record.LastError ?? AppText.Main_FileInspector.VerificationReason_AFreshFullContent_Text,
        _ => AppText.Main_FileInspector.VerificationReason_Current_Text
    };

    /// <summary>
    /// Collects the findings shown by Action and ActionDetails, in a fixed order. Approval,
    /// mismatch, read-failure, missing, move-review, duplicate and media findings are each added
    /// independently. Exactly one entry at most comes from the location and checksum chain.
    /// </summary>
    private ActionFinding[] GetActionFindings()
    {
        var findings = new List<ActionFinding>();
        if (CanApprove)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_AcceptCurrentVersion_Text, AppText.Main_FileInspector.GetActionFindings_UseAcceptCurrentVersion_Text));
        if (IsChecksumMismatch)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_ChecksumMismatch_Text, Record.LastError ?? AppText.Main_FileInspector.GetActionFindings_TheLatestCompleteRead_Text));
        // An unreadable file asks for recovery. A read that changed midway or failed asks for a
        // retry, with details matching the state.
        if (Record.ChecksumState == ChecksumState.Unreadable)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_Recover_Text, AppText.Main_FileInspector.GetActionFindings_TheFileCouldNot_Text));
        else if (Record.ChecksumState is ChecksumState.ChangedDuringRead or ChecksumState.Failed)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_Retry_Text, Record.ChecksumState == ChecksumState.ChangedDuringRead
                ? AppText.Main_FileInspector.GetActionFindings_TheFileChangedWhile_Text
                : AppText.Main_FileInspector.GetActionFindings_TheContentReadFailed_Text));
        // A missing file that was a removed duplicate copy gets its own label and details instead
        // of the restore advice.
        if (Record.PresenceState == PresenceState.Missing)
            findings.Add(Record.DuplicateState == DuplicateState.RemovedCopy
                ? new(AppText.Main_FileInspector.GetActionFindings_RemovedDuplicateCopy_Text, AppText.Main_FileInspector.GetActionFindings_AnotherExpectedFileWith_Text)
                : new(AppText.Main_FileInspector.GetActionFindings_Missing_Text, AppText.Main_FileInspector.GetActionFindings_RestoreTheFileOr_Text));
        if (CanReviewMove)
            findings.Add(new(LocationReviewFinding,
                AppText.Main_FileInspector.GetActionFindings_TheOriginalLocationRemains_Text + (RelationshipUsesNonCurrentHash ? AppText.Main_FileInspector.GetActionFindings_TheMatchingChecksumIs_Text : string.Empty)));
        // Only the first true branch adds a finding. An unchecked unexpected protected file asks
        // for a check. Then come accept-and-save, plain accept, missing configured references, no
        // approved digest (check integrity if another reference exists, save otherwise), and last
        // a verification need without a mismatch.
        if (Record.ScopeTreatment == FileScopeTreatment.Protected && Record.IsObservedOnly
            && Record.PresenceState == PresenceState.Present && Record.CurrentDigest is null)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_CheckUnexpectedFile_Text, AppText.Main_FileInspector.GetActionFindings_UseCheckFileTo_Text));
        else if (CanAcceptLocationAndSaveChecksum)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_AcceptLocationAndSave_Text, AppText.Main_FileInspector.GetActionFindings_UseAcceptLocationAnd_Text));
        else if (CanAcceptAsExpected)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_AcceptLocation_Text,
                Record.ScopeTreatment == FileScopeTreatment.InventoryOnly ? AppText.Main_FileInspector.GetActionFindings_UseAcceptLocationTo_Text : AppText.Main_FileInspector.GetActionFindings_UseAcceptLocationTo_Text_Variant2));
        else if (HasMissingConfiguredDigestReferences)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_AddMissingChecksums_Text, AppText.Main_FileInspector.GetActionFindings_OneOrMoreConfigured_Text));
        else if (Record.ScopeTreatment == FileScopeTreatment.Protected && Record.IsExpectedLocation
            && Record.PresenceState == PresenceState.Present && Record.ApprovedDigest is null)
            findings.Add(HasAnyAcceptedDigestReference
                ? new(AppText.Main_FileInspector.GetActionFindings_CheckIntegrity_Text, AppText.Main_FileInspector.GetActionFindings_UseCheckFileTo_Text_Variant2)
                : new(AppText.Main_FileInspector.GetActionFindings_SaveChecksum_Text, AppText.Main_FileInspector.GetActionFindings_UseSaveChecksumsTo_Text));
        else if (Record.ScopeTreatment == FileScopeTreatment.Protected && Record.IsExpectedLocation
            && Record.PresenceState == PresenceState.Present && NeedsVerification && !IsChecksumMismatch)
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_CheckIntegrity_Text,
                string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.GetActionFindings_UseCheckFileTo_Text_Variant3, VerificationReason)));
        // The details switch between the unexpected-file and identical-bytes wording and add the
        // outdated-checksum clause when RelationshipUsesNonCurrentHash is true.
        if (Record.DuplicateState == DuplicateState.Unauthorized)
        {
            var staleClause = RelationshipUsesNonCurrentHash ? AppText.Main_FileInspector.GetActionFindings_TheChecksumIsOlder_Text : string.Empty;
            var duplicateRelationship = Record.IsObservedOnly
                ? AppText.Main_FileInspector.GetActionFindings_ThisUnexpectedFileMatches_Text + staleClause
                : AppText.Main_FileInspector.GetActionFindings_IdenticalBytesExistAt_Text + staleClause;
            findings.Add(new(AppText.Main_FileInspector.GetActionFindings_ReviewDuplicate_Text,
                string.Format(CultureInfo.CurrentCulture, AppText.Main_FileInspector.GetActionFindings_UseReviewDuplicateGroup_Text, duplicateRelationship)));
        }

        // Uses Record.MediaState, not the effective state, so history-derived results and retest
        // needs add no finding here. Valid, Warning, Unsupported and NotChecked add nothing.
        switch (Record.MediaState)
        {
            case MediaState.Invalid:
                findings.Add(new(AppText.Main_FileInspector.GetActionFindings_InvalidMedia_Text,
                    AppText.Main_FileInspector.GetActionFindings_TheMediaTestFound_Text));
                break;
            case MediaState.Failed:
                findings.Add(new(AppText.Main_FileInspector.GetActionFindings_MediaTestFailed_Text,
                    AppText.Main_FileInspector.GetActionFindings_TheMediaTestCould_Text));
                break;
            case MediaState.TimedOut:
                findings.Add(new(AppText.Main_FileInspector.GetActionFindings_MediaTestTimedOut_Text,
                    AppText.Main_FileInspector.GetActionFindings_TheTimeLimitEnded_Text));
                break;
            case MediaState.Incomplete:
                findings.Add(new(AppText.Main_FileInspector.GetActionFindings_MediaTestIncomplete_Text,
                    AppText.Main_FileInspector.GetActionFindings_TheMediaTestDid_Text));
                break;
        }

        return findings.ToArray();
    }

    /// <summary>
    /// SHA names are fixed strings. BLAKE3 and MD5 come from localized text. Unknown values show
    /// their enum name.
    /// </summary>
    private static string FormatAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Blake3 => AppText.Shared_Controls.FormatAlgorithm_Blake3_Text,
        FileDigestAlgorithm.Sha256 => "SHA-256",
        FileDigestAlgorithm.Sha512 => "SHA-512",
        FileDigestAlgorithm.Sha1 => "SHA-1",
        FileDigestAlgorithm.Md5 => AppText.Shared_Controls.FormatAlgorithm_Md5_Text,
        _ => algorithm.ToString()
    };

    /// <summary>
    /// Label is the short text joined into Action. Details are paired with it in ActionDetails.
    /// </summary>
    private sealed record ActionFinding(string Label, string Details);
}
