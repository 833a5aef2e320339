/*
 * Decides, for one row of the peer comparison table, which sync action to propose by default and
 * which alternative actions the user may pick. Propose runs its checks in a fixed order, and the
 * first one that matches returns. The order is: a forced review, mapping and scope problems,
 * renames, archive evidence updates, missing or unreadable master content, and last a copy or
 * replace. CanRename and CanCopy are the gates that decide whether rename and copy choices are
 * offered. The result depends only on the row, the mode, the master side and the archive-data
 * flag.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

// Pure functions over the peer comparison tables; no network, catalogue, or filesystem mutation.
public static class ArchiveSyncPlanner
{
    /// <summary>
    /// True only when the source holds verified accepted content and the target has been verified
    /// at least once. The evidence policy must also allow the source to update the target. The
    /// target must be either observed-only or verified itself.
    /// </summary>
    public static bool CanRename(PeerCatalogFileSnapshot? source, PeerCatalogFileSnapshot? target)
        => source?.HasVerifiedAcceptedContent == true && target?.LastVerifiedAtUtc is not null &&
           ArchiveSyncEvidencePolicy.CanUpdate(source, target) &&
           (target.LocationRole == LocationRole.ObservedOnly || target.HasVerifiedAcceptedContent);

    /// <summary>
    /// A null source, or one whose content cannot be read, yields false, so no copy or replace
    /// choice is offered from that side.
    /// </summary>
    public static bool CanCopy(PeerCatalogFileSnapshot? source) => source?.CanReadContent() == true;

    public static ComparisonProposal Propose(
        ComparisonRow row,
        ArchiveSyncMode mode,
        PeerComparisonSideKind master,
        bool includeArchiveData = true)
    {
        // The arguments are checked before anything else, so undefined enum values fail fast
        // instead of falling through to a default branch.
        ArgumentNullException.ThrowIfNull(row);
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if (!Enum.IsDefined(master)) throw new ArgumentOutOfRangeException(nameof(master));
        if (row.SyncReviewReason is { } reviewReason)
        {
            // The method calls itself with the review reason cleared, only to get the choices a
            // normal row would offer. The default is still forced to Review, with the stored
            // reason attached.
            return new(
                ComparisonAction.Review,
                Propose(row with { SyncReviewReason = null }, mode, master, includeArchiveData).Choices,
                reviewReason);
        }
        // If both sides share a FileId or ArchiveId, or either side has a non-default
        // ScopeTreatment, the row needs manual resolution. Such rows get only Skip and Review.
        if (row.Status is PeerComparisonStatus.MappingConflict ||
            (row.Left.File is not null && row.Right.File is not null &&
             (row.Left.File.FileId == row.Right.File.FileId || row.Left.File.ArchiveId == row.Right.File.ArchiveId)) ||
            (row.Left.File is not null && row.Left.File.ScopeTreatment != default) ||
            (row.Right.File is not null && row.Right.File.ScopeTreatment != default))
        {
            return new(
                ComparisonAction.Review,
                [ComparisonAction.Skip, ComparisonAction.Review],
                new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ResolveTheMappingOr_Text));
        }
        if (row.Rename is { } rename)
        {
            // The rename always acts on the side opposite the source: a Left source yields
            // RenameRight.
            var renameSource = rename.SourceSide == PeerComparisonSideKind.Left ? row.Left : row.Right;
            var action = rename.SourceSide == PeerComparisonSideKind.Left
                ? ComparisonAction.RenameRight
                : ComparisonAction.RenameLeft;
            // The target side is passed as the second argument. If the rename is not allowed, the
            // row falls back to Review without offering the rename.
            if (!CanRename(renameSource.File, (rename.SourceSide == PeerComparisonSideKind.Left ? row.Right : row.Left).File))
                return new(ComparisonAction.Review, [ComparisonAction.Skip, ComparisonAction.Review],
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ReviewTheRenamedSource_Text));
            // The rename becomes the default only when the master is the rename's source side.
            // Otherwise it stays a choice, and the default is Review.
            return new(
                master == rename.SourceSide ? action : ComparisonAction.Review,
                [ComparisonAction.Skip, ComparisonAction.Review, action],
                OperationNotice.Sequence(
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheSourceHasAn_Text,
                        (rename.SourceSide == PeerComparisonSideKind.Left ? row.Right : row.Left).DisplayRelativePath,
                        (rename.SourceSide == PeerComparisonSideKind.Left ? row.Right : row.Left).ExpectedRelativePath),
                    includeArchiveData
                        ? new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ItsArchiveStatusFollows_Text)
                        : new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ExpectedLocationDecisionsStay_Text)));
        }
        // The master side is the source: master Left means changes flow to the right.
        var toRight = master == PeerComparisonSideKind.Left;
        var source = toRight ? row.Left : row.Right;
        var target = toRight ? row.Right : row.Left;

        // The list starts with Skip and Review. Copy, evidence and remove actions are added below
        // for both directions, whichever side is master.
        var choices = new List<ComparisonAction>(2) { ComparisonAction.Skip, ComparisonAction.Review };
        var leftVerified = row.Left.File?.HasVerifiedAcceptedContent == true;
        var rightVerified = row.Right.File?.HasVerifiedAcceptedContent == true;
        var leftCanCopy = CanCopy(row.Left.File);
        var rightCanCopy = CanCopy(row.Right.File);
        // A present opposite side turns the copy into a replace. For example, a readable Left with
        // a present Right adds ReplaceRight.
        if (leftCanCopy) choices.Add(row.Right.IsPresent ? ComparisonAction.ReplaceRight : ComparisonAction.CopyLeftToRight);
        if (rightCanCopy) choices.Add(row.Left.IsPresent ? ComparisonAction.ReplaceLeft : ComparisonAction.CopyRightToLeft);
        // Evidence differences count only when archive data is included and the policy allows that
        // direction. Otherwise the list is empty, so no UpdateEvidence choice appears.
        var leftDifferences = includeArchiveData && ArchiveSyncEvidencePolicy.CanUpdate(row.Left.File, row.Right.File)
            ? ArchiveSyncEvidencePolicy.Differences(row.Left.File, row.Right.File)
            : [];
        var rightDifferences = includeArchiveData && ArchiveSyncEvidencePolicy.CanUpdate(row.Right.File, row.Left.File)
            ? ArchiveSyncEvidencePolicy.Differences(row.Right.File, row.Left.File)
            : [];
        if (leftDifferences.Count > 0) choices.Add(ComparisonAction.UpdateEvidenceRight);
        if (rightDifferences.Count > 0) choices.Add(ComparisonAction.UpdateEvidenceLeft);
        // Remove choices exist only in Mirror mode, one for each present side.
        if (mode == ArchiveSyncMode.Mirror)
        {
            if (row.Left.IsPresent) choices.Add(ComparisonAction.RemoveLeft);
            if (row.Right.IsPresent) choices.Add(ComparisonAction.RemoveRight);
        }
        var masterEvidenceDifferences = toRight ? leftDifferences : rightDifferences;
        // Evidence updates from the master take priority over every content check below. The
        // notice lists the differences and states that file contents are untouched.
        if (masterEvidenceDifferences.Count > 0)
            return new(
                toRight ? ComparisonAction.UpdateEvidenceRight : ComparisonAction.UpdateEvidenceLeft,
                choices,
                OperationNotice.Sequence(
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_UpdateArchiveEvidence_Text),
                    OperationNotice.Join(", ", masterEvidenceDifferences),
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_NoFileContentsWill_Text)));

        // A master accepted as missing means the target is removed in Mirror mode when it is
        // present. Otherwise the row is skipped.
        if (source.File?.PresenceState == PresenceState.AcceptedMissing)
            return new(
                target.IsPresent && mode == ArchiveSyncMode.Mirror
                    ? (toRight ? ComparisonAction.RemoveRight : ComparisonAction.RemoveLeft)
                    : ComparisonAction.Skip,
                choices,
                new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheMasterLocationWas_Text));
        if (!source.IsPresent)
        {
            // The master has a file record but no present file, so the planner cannot decide and
            // the row goes to review.
            if (source.File is not null)
                return new(
                    ComparisonAction.Review,
                    choices,
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheMasterHasA_Text));
            // When only the target survives and its checksum is bad, the row goes to review rather
            // than being removed.
            if (target.File?.ChecksumState is ChecksumState.Mismatch or ChecksumState.Unreadable or ChecksumState.Failed)
                return new(
                    ComparisonAction.Review,
                    choices,
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheSurvivingFileHas_Text));
            // With no master record, a present target is removed in Mirror mode and kept
            // otherwise. If neither side has the file, the row goes to review.
            return target.IsPresent
                ? new(
                    mode == ArchiveSyncMode.Mirror
                        ? (toRight ? ComparisonAction.RemoveRight : ComparisonAction.RemoveLeft)
                        : ComparisonAction.Skip,
                    choices,
                    mode == ArchiveSyncMode.Mirror
                        ? new(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ThisFileIsListed_Text)
                        : new(OperationReason.Comparison_ArchiveSyncPlanner_Propose_KeepTheTargetOnly_Text))
                : new(
                    ComparisonAction.Review,
                    choices,
                    new(OperationReason.Comparison_ArchiveSyncPlanner_Propose_NeitherSideHasA_Text));
        }
        // The notice names the master side first, then the other side. For example, master Right
        // gives "Right" and "Left".
        if (source.File?.ChecksumState == ChecksumState.Mismatch)
            return new(ComparisonAction.Review, choices,
                new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheMasterFileDiffers_Text, toRight ? "Left" : "Right", toRight ? "Right" : "Left"));
        // Mismatch was handled just above, so the checksum branch here covers only Unreadable and
        // Failed. A null ActiveReferences list does not equal 0, so that case falls through to the
        // last notice.
        if (source.File?.HasVerifiedAcceptedContent != true)
            return new(
                ComparisonAction.Review,
                choices,
                source.File?.ChecksumState is ChecksumState.Mismatch or ChecksumState.Unreadable or ChecksumState.Failed
                    ? new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheLastSourceRead_Text)
                    : source.File?.LocationRole == LocationRole.ObservedOnly
                        ? new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheSourceLocationIs_Text)
                        : source.File?.ActiveReferences?.Count == 0
                            ? new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheSourceHasNo_Text)
                            : new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheSourceHasNo_Text_Variant2));
        if (mode == ArchiveSyncMode.AddUpdateOnly)
        {
            // Add/update mode never removes a file. A target that was accepted as missing is
            // therefore reviewed rather than copied back.
            if (target.File?.PresenceState == PresenceState.AcceptedMissing)
                return new(ComparisonAction.Review, choices,
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ThisFileAppearsTo_Text));
        }
        // Copying over a target with a bad checksum would hide that problem, so the row goes to
        // review instead.
        if (target.File?.ChecksumState is ChecksumState.Mismatch or ChecksumState.Unreadable or ChecksumState.Failed)
            return new(ComparisonAction.Review, choices,
                new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheDestinationHasAn_Text));
        if (ArchiveSyncEvidencePolicy.SameCurrentContent(row.Left.File, row.Right.File))
        {
            // Reaching this line with differences means the earlier CanUpdate check rejected this
            // direction, so the agreeing bytes still need review.
            if (includeArchiveData && source.File is not null && target.File is not null &&
                ArchiveSyncEvidencePolicy.Differences(source.File, target.File).Count > 0)
                return new(ComparisonAction.Review, choices,
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheCurrentBytesAgree_Text));
            // The source is verified at this point, so its File is not null. A referenced source
            // whose target side is unverified still needs review.
            if (includeArchiveData && source.File!.ActiveReferences.Count > 0 &&
                !(toRight ? rightVerified : leftVerified))
                return new(ComparisonAction.Review, choices,
                    new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_TheCurrentChecksumObservations_Text));
            return new(ComparisonAction.Skip, choices,
                new OperationNotice(OperationReason.Comparison_ArchiveSyncPlanner_Propose_ComparableCurrentChecksumsAgree_Text));
        }
        return new(
            target.IsPresent ? (toRight ? ComparisonAction.ReplaceRight : ComparisonAction.ReplaceLeft) : (toRight ? ComparisonAction.CopyLeftToRight : ComparisonAction.CopyRightToLeft),
            choices,
            target.IsPresent
                ? new(OperationReason.Comparison_ArchiveSyncPlanner_Propose_CopyThisSourceVersion_Text)
                : new(OperationReason.Comparison_ArchiveSyncPlanner_Propose_CopyThisFileTo_Text));
    }
}
