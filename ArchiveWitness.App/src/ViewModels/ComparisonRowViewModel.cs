/*
 * Presents one ComparisonRow for display and holds the sync action picked for it. UpdateComparison
 * copies paths and status text from the row, switching to manifest-based values when the row
 * carries a manifest, then signals that every property changed. ConfigureSyncPreview builds the
 * sync proposal and, through SetActionChoices, the action menu and its selection. SyncExplanation
 * and InspectorNotes read that proposal, so their text depends on ConfigureSyncPreview having run
 * for the current row. Choices made by the user go through the SelectedSyncAction setter, which
 * raises SyncActionChanged, and RefreshManifestRemovalChoices rebuilds the menu when permission to
 * remove manifest files changes.
 */
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed class ComparisonRowViewModel : ViewModelBase
{
    /// <summary>
    /// Null until ConfigureSyncPreview runs, and only reassigned there. It supplies the menu's
    /// actions and the default selection.
    /// </summary>
    private ComparisonProposal? _syncProposal;
    /// <summary>
    /// SetActionChoices writes this field directly, bypassing the validation in the
    /// SelectedSyncAction setter.
    /// </summary>
    private ComparisonActionChoice? _selectedSyncAction;
    /// <summary>
    /// True only while SetActionChoices raises its notifications. A bound control that writes the
    /// selection back during that refresh is ignored by the setter.
    /// </summary>
    private bool _updatingActionChoices;

    public long Id { get; internal set; }
    /// <summary>
    /// Assigned by the constructor through UpdateComparison, so it is non-null once construction
    /// finishes.
    /// </summary>
    public ComparisonRow Row { get; private set; } = null!;
    /// <summary>
    /// Holds the enum name of row.Status, such as "Differing". For manifest rows it holds the
    /// status string from ManifestComparisonPolicy.Evaluate instead.
    /// </summary>
    internal string StatusKey { get; private set; } = "";
    public string LeftPath { get; private set; } = "";
    public string RightPath { get; private set; } = "";
    /// <summary>
    /// Gives an empty string when the left side has no file, because the regex in StateLabel leaves
    /// "" unchanged.
    /// </summary>
    public string LeftProtection =>
        StateLabel(Row.Left.File?.ScopeTreatment.ToString() ?? "");
    public string RightProtection =>
        StateLabel(Row.Right.File?.ScopeTreatment.ToString() ?? "");
    public string LeftLocation =>
        StateLabel(Row.Left.File?.LocationRole.ToString() ?? "");
    public string RightLocation =>
        StateLabel(Row.Right.File?.LocationRole.ToString() ?? "");
    public string LeftChecksum
    {
        get
        {
            // With a manifest, the text lists every manifest entry as "Algorithm: Digest", joined
            // by "; ". For example, two entries give "A: x; B: y", and a manifest with no entries
            // gives "".
            var manifest = Row.Manifest;
            return manifest is null
                ? StateLabel(Row.Left.File?.ChecksumState.ToString() ?? "")
                : string.Join("; ", manifest.Entries.Select(entry =>
                    $"{entry.Algorithm}: {entry.Digest}"));
        }
    }
    public string RightChecksum => StateLabel(Row.Right.File?.ChecksumState.ToString() ?? "");
    public string StatusText { get; private set; } = "";
    public string RestoreSourceText { get; private set; } = "";
    public event EventHandler? SyncActionChanged;
    public IReadOnlyList<ComparisonActionChoice> SyncActionChoices { get; private set; } =
        Array.Empty<ComparisonActionChoice>();
    /// <summary>
    /// Manifest rows with a selection are explained by the policy for the selected action. Other
    /// rows show nothing without a proposal. A selection that differs from the proposal gets the
    /// "your choice" text plus its label, and a selection matching the proposal shows the
    /// proposal's notice.
    /// </summary>
    public string SyncExplanation =>
        Row.Manifest is not null && SelectedSyncAction is not null
            ? OperationNoticeText.Render(ManifestComparisonPolicy.Explain(
                Row, SelectedSyncAction.Action))
            : _syncProposal is null
                ? ""
                : SelectedSyncAction?.Action != _syncProposal.Action
                    ? Text.Comparison_Workbench.Sync_SyncExplanation_YourChoice_Text + SelectedSyncAction?.Label + "."
                    : OperationNoticeText.Render(_syncProposal.Notice);
    public string InspectorNotes
    {
        get
        {
            // The checks run in order and the first match wins. A mapping conflict therefore
            // outranks every proposal-based note.
            var evidence = Row.Manifest;
            if (evidence is not null)
            {
                if (evidence.MappingConflict)
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_TheListedPathsOr_Text;
                // Without a proposal, a default notice is rendered.
                if (evidence.PreviousRemoval is not null &&
                    evidence.Mode != ManifestImportMode.CompareOnly)
                    return OperationNoticeText.Render(
                        _syncProposal?.Notice ?? default);
                if (evidence.Mode == ManifestImportMode.ImportExternalResults &&
                    _syncProposal?.Action == ComparisonAction.RemoveUnexpectedRecord)
                    return OperationNoticeText.Render(
                        _syncProposal?.Notice ?? default);
                // The comparison is false when there is no right file or no verification time, so
                // the note then falls through to later checks.
                if (evidence.Mode == ManifestImportMode.ImportExternalResults &&
                    Row.Right.File?.LastVerifiedAtUtc > evidence.CheckTimeUtc)
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_ThisCheckIsOlder_Text;
                if (_syncProposal?.Action == ComparisonAction.Skip &&
                    evidence.Mode != ManifestImportMode.CompareOnly &&
                    (evidence.Entries.Count == 0 || Row.Right.File is null))
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_ThisFileIsOutside_Text;
                // Past this point the remaining notes apply only to rows whose proposal is
                // Review.
                if (_syncProposal?.Action != ComparisonAction.Review)
                    return "";
                if (evidence.TargetScope != FileScopeTreatment.Protected)
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_ThisPathIsOutside_Text;
                if (evidence.Entries.Count == 0)
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_ThisArchiveFileIs_Text;
                if (Row.Right.File is null)
                    return Text.Comparison_ManifestImport.Sync_InspectorNotes_ThereIsNoArchive_Text;
                return OperationNoticeText.Render(_syncProposal.Notice);
            }
            // Only rows without a manifest reach this point.
            if (_syncProposal?.Action == ComparisonAction.Review)
                return OperationNoticeText.Render(_syncProposal.Notice);
            if (Row.Left.File?.HasCurrentContentEvidence == true &&
                Row.Right.File?.HasCurrentContentEvidence == true &&
                _syncProposal?.Action is ComparisonAction.UpdateEvidenceLeft or
                    ComparisonAction.UpdateEvidenceRight)
            {
                // For UpdateEvidenceRight the left file is the source and the right file is the
                // target; UpdateEvidenceLeft swaps the two.
                var source = _syncProposal.Action == ComparisonAction.UpdateEvidenceRight
                    ? Row.Left.File
                    : Row.Right.File;
                var target = _syncProposal.Action == ComparisonAction.UpdateEvidenceRight
                    ? Row.Right.File
                    : Row.Left.File;
                return Text.Comparison_ArchiveSync.Sync_InspectorNotes_ArchiveEvidenceDiffers_Text +
                    OperationNoticeText.Render(OperationNotice.Join(
                        ", ", ArchiveSyncEvidencePolicy.Differences(source, target))) +
                    ".";
            }
            // Used as a fallback: the evidence label of the first mapped peer candidate, or "" if
            // there is none.
            return Row.SourceCandidates.FirstOrDefault(candidate =>
                    candidate.Relationship == PeerSourceRelationship.MappedPeer)
                ?.EvidenceLabel ?? "";
        }
    }
    public ComparisonActionChoice? SelectedSyncAction
    {
        get => _selectedSyncAction;
        set
        {
            // Rejected values are dropped silently: a null value, an unavailable choice, or one
            // not in the current menu. A rejected value raises no notification or event.
            if (_updatingActionChoices ||
                value is null ||
                !value.IsAvailable ||
                !SyncActionChoices.Contains(value))
            {
                return;
            }
            // SetProperty returns false when the value is unchanged, so re-selecting the same
            // choice raises neither the explanation change nor SyncActionChanged.
            if (!SetProperty(ref _selectedSyncAction, value)) return;
            OnPropertyChanged(nameof(SyncExplanation));
            SyncActionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public ComparisonRowViewModel(ComparisonRow row)
    {
        UpdateComparison(row);
    }

    /// <summary>
    /// Can be called again for a new row. It does not rebuild the proposal or the menu, so
    /// ConfigureSyncPreview must follow if those should reflect the new row.
    /// </summary>
    public void UpdateComparison(ComparisonRow row)
    {
        Row = row ?? throw new ArgumentNullException(nameof(row));
        LeftPath = DisplayFormatting.NativePath(row.Left.DisplayRelativePath);
        RightPath = DisplayFormatting.NativePath(row.Right.DisplayRelativePath);
        StatusKey = row.Status.ToString();
        StatusText = StatusLabel(row.Status);
        if (row.Manifest is not null)
        {
            // The manifest values overwrite the paths and status set above. LeftPath comes from
            // the first manifest entry, or "" when there are no entries.
            LeftPath = row.Manifest.Entries.FirstOrDefault()?.SourceRelativePath ?? "";
            RightPath = row.Right.File?.RelativePath ?? "";
            StatusKey = ManifestComparisonPolicy.Evaluate(row).Status;
            StatusText = ManifestStatusLabel(StatusKey);
        }
        // Only the first restore-eligible candidate is shown, formatted as "archive name /
        // relative path".
        var candidate = row.SourceCandidates.FirstOrDefault(candidate => candidate.IsRestoreEligible);
        RestoreSourceText = candidate is null
            ? string.Empty
            : candidate.SourceArchiveName + " / " + candidate.SourceRelativePath;

        // An empty property name tells listeners that all properties changed, which covers the
        // computed properties that read Row.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Statuses without a dedicated text fall back to their enum name in upper case.
    /// </summary>
    public static string StatusLabel(PeerComparisonStatus status) => status switch
    {
        PeerComparisonStatus.MissingOnLeft => Text.Comparison_ArchiveSync.StatusLabel_MissingLeft_Text,
        PeerComparisonStatus.MissingOnRight => Text.Comparison_ArchiveSync.StatusLabel_MissingRight_Text,
        PeerComparisonStatus.Matching => Text.Comparison_ArchiveSync.StatusLabel_Matching_Text,
        PeerComparisonStatus.Differing => Text.Comparison_ArchiveSync.StatusLabel_Differing_Text,
        PeerComparisonStatus.NeedsVerification => Text.Comparison_ArchiveSync.StatusLabel_IntegrityCheckNeeded_Text,
        PeerComparisonStatus.MappingConflict => Text.Comparison_ArchiveSync.StatusLabel_MappingConflict_Text,
        _ => status.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// The regex inserts a space before each capital that follows a lowercase letter. For example,
    /// "NeedsVerification" becomes "Needs Verification". "ObservedOnly" is mapped to its own text
    /// instead.
    /// </summary>
    public static string StateLabel(string value) => value == "ObservedOnly"
        ? Text.Comparison_Workbench.Sync_StateLabel_Unexpected_Text
        : System.Text.RegularExpressions.Regex.Replace(value, "(?<=[a-z])([A-Z])", " $1");

    /// <summary>
    /// For manifest rows, mode, master and includeArchiveData are not used, because the proposal
    /// comes from the manifest policy. The action argument overrides the proposed action as the
    /// selection. It must be one of the proposal's choices other than CheckFile, because
    /// SetActionChoices looks it up with Single.
    /// </summary>
    public void ConfigureSyncPreview(
        ArchiveSyncMode mode,
        PeerComparisonSideKind master,
        ComparisonAction? action = null,
        bool includeArchiveData = true,
        bool canRemoveManifestFiles = true)
    {
        _syncProposal = Row.Manifest is null
            ? ArchiveSyncPlanner.Propose(Row, mode, master, includeArchiveData)
            : ManifestComparisonPolicy.Evaluate(Row).Proposal;
        SetActionChoices(action ?? _syncProposal.Action, canRemoveManifestFiles);
        OnPropertyChanged(nameof(SyncExplanation));
        OnPropertyChanged(nameof(InspectorNotes));
    }

    /// <summary>
    /// Keep the action menu in step with whether manifest files may be removed.
    /// </summary>
    public void RefreshManifestRemovalChoices(bool canRemove)
    {
        // Returns early for rows without a manifest, before any preview is configured, or when the
        // proposal never offers RemoveRight.
        if (Row.Manifest is null || _syncProposal?.Choices.Contains(
                ComparisonAction.RemoveRight) != true) return;
        // The menu is rebuilt only when the current availability of RemoveRight disagrees with
        // canRemove. The current selection is kept.
        if (SyncActionChoices.Any(choice => choice.Action ==
                    ComparisonAction.RemoveRight
                && choice.IsAvailable) != canRemove)
        {
            SetActionChoices(SelectedSyncAction?.Action ?? _syncProposal.Action, canRemove);
        }
    }

    private void SetActionChoices(ComparisonAction selected, bool canRemoveManifestFiles)
    {
        var manifest = Row.Manifest is not null;
        // Only RemoveRight on a manifest row can be unavailable; every other action is always
        // available.
        bool Available(ComparisonAction action) => !manifest ||
            action != ComparisonAction.RemoveRight || canRemoveManifestFiles;
        // CheckFile is never offered; an unavailable action stays listed, marked
        // unavailable, only when it is the current selection so that selection still has an entry.
        var choices = _syncProposal!.Choices
            .Where(action => action != ComparisonAction.CheckFile &&
                (Available(action) || action == selected))
            .OrderBy(action => ProposalOrder(action))
            .Select(action => new ComparisonActionChoice(action,
                ActionLabel(action, manifest) +
                (Available(action) ? "" : Text.Comparison_Workbench.Sync_SetActionChoices_Unavailable_Text), Available(action)))
            .ToArray();
        // When the new list equals the current one, the existing array is kept and no change
        // notification for the list is raised.
        var changed = !SyncActionChoices.SequenceEqual(choices);
        if (changed) SyncActionChoices = choices;
        // Single throws if the selected action is absent from the built list or appears in it more
        // than once.
        _selectedSyncAction = SyncActionChoices.Single(choice => choice.Action == selected);
        // The flag stays set across both notifications, and the finally block clears it even if a
        // handler throws.
        _updatingActionChoices = true;
        try
        {
            if (changed) OnPropertyChanged(nameof(SyncActionChoices));
            OnPropertyChanged(nameof(SelectedSyncAction));
        }
        finally { _updatingActionChoices = false; }
    }

    /// <summary>
    /// Sort key putting Review first, then Skip, with all other actions after in their
    /// original relative order.
    /// </summary>
    public static int ProposalOrder(ComparisonAction? action) => action switch
    {
        ComparisonAction.Review => 0,
        ComparisonAction.Skip => 1,
        null => 2,
        _ => 3
    };

    /// <summary>
    /// Copy and Replace actions in the same direction share a label. RemoveRight is worded
    /// differently for manifest rows. An action not listed here throws.
    /// </summary>
    public static string ActionLabel(ComparisonAction action, bool manifest = false) => action switch
    {
        ComparisonAction.Skip => Text.Comparison_Workbench.Sync_ActionLabel_Skip_Text,
        ComparisonAction.Review => Text.Comparison_Workbench.Sync_ActionLabel_Review_Text,
        ComparisonAction.CopyLeftToRight => Text.Comparison_ArchiveSync.Sync_ActionLabel_CopyToRight_Text,
        ComparisonAction.CopyRightToLeft => Text.Comparison_ArchiveSync.Sync_ActionLabel_CopyToLeft_Text,
        ComparisonAction.ReplaceLeft => Text.Comparison_ArchiveSync.Sync_ActionLabel_CopyToLeft_Text,
        ComparisonAction.ReplaceRight => Text.Comparison_ArchiveSync.Sync_ActionLabel_CopyToRight_Text,
        ComparisonAction.RemoveLeft => Text.Comparison_ArchiveSync.Sync_ActionLabel_RemoveFromLeft_Text,
        ComparisonAction.RemoveRight => manifest
            ? Text.Comparison_ManifestImport.Sync_ActionLabel_RemoveFromArchive_Text
            : Text.Comparison_ArchiveSync.Sync_ActionLabel_RemoveFromRight_Text,
        ComparisonAction.UpdateEvidenceLeft => Text.Comparison_ArchiveSync.Sync_ActionLabel_UpdateEvidenceOnLeft_Text,
        ComparisonAction.UpdateEvidenceRight => Text.Comparison_ArchiveSync.Sync_ActionLabel_UpdateEvidenceOnRight_Text,
        ComparisonAction.RenameLeft => Text.Comparison_ArchiveSync.Sync_ActionLabel_RenameOnLeft_Text,
        ComparisonAction.RenameRight => Text.Comparison_ArchiveSync.Sync_ActionLabel_RenameOnRight_Text,
        ComparisonAction.SaveManifestReference => Text.Comparison_ManifestImport.Sync_ActionLabel_SaveReferenceChecksums_Text,
        ComparisonAction.RecordExternalObservation => Text.Comparison_ManifestImport.Sync_ActionLabel_RecordExternalObservation_Text,
        ComparisonAction.RecordAndSaveManifestReference => Text.Comparison_ManifestImport.Sync_ActionLabel_RecordAndSaveAs_Text,
        ComparisonAction.MarkUnexpected => Text.Comparison_ManifestImport.Sync_ActionLabel_MarkUnexpected_Text,
        ComparisonAction.CreateExpectedMissing => Text.Comparison_ManifestImport.Sync_ActionLabel_CreateExpectedFileAnd_Text,
        ComparisonAction.RecordMissing => Text.Comparison_ManifestImport.Sync_ActionLabel_RecordMissing_Text,
        ComparisonAction.AcceptManifestRemoval => Text.Comparison_ManifestImport.Sync_ActionLabel_AcceptRemoval_Text,
        ComparisonAction.RemoveUnexpectedRecord => Text.Comparison_ManifestImport.Sync_ActionLabel_RemoveUnexpectedRecord_Text,
        ComparisonAction.CheckFile => Text.Comparison_ManifestImport.Sync_ActionLabel_CheckFiles_Text,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    public string EvidenceSummary => Row.EvidenceSummary;
    /// <summary>
    /// Maps the status strings returned by ManifestComparisonPolicy to display text. Any other
    /// string is returned unchanged.
    /// </summary>
    public static string ManifestStatusLabel(string status) => status switch
    {
        "Review" => Text.Comparison_ManifestImport.Manifest_Status_Review,
        "Unprotected" => Text.Comparison_ManifestImport.Manifest_Status_Unprotected,
        "Match" => Text.Comparison_ManifestImport.Manifest_Status_Match,
        "Mismatch" => Text.Comparison_ManifestImport.Manifest_Status_Mismatch,
        "New" => Text.Comparison_ManifestImport.Manifest_Status_New,
        "Not established" => Text.Comparison_ManifestImport.Manifest_Status_NotEstablished,
        "Unexpected" => Text.Comparison_ManifestImport.Manifest_Status_Unexpected,
        "Missing" => Text.Comparison_ManifestImport.Manifest_Status_Missing,
        "Unexpected & Not Found" => Text.Comparison_ManifestImport.Manifest_Status_UnexpectedNotFound,
        "Missing - Previously removed" => Text.Comparison_ManifestImport.Manifest_Status_MissingPreviouslyRemoved,
        "Missing from Archive" => Text.Comparison_ManifestImport.Manifest_Status_MissingFromArchive,
        "Missing from Manifest" => Text.Comparison_ManifestImport.Manifest_Status_MissingFromManifest,
        "Partial - Saved Only" => Text.Comparison_ManifestImport.Manifest_Status_PartialSavedOnly,
        "Partial - Current Only" => Text.Comparison_ManifestImport.Manifest_Status_PartialCurrentOnly,
        "Not checked" => Text.Comparison_ManifestImport.Manifest_Status_NotChecked,
        _ => status
    };
}
