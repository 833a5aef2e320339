/*
 * Turns one comparison row into display strings for a bound view: both paths, a status label,
 * evidence text for each side, the first restore-eligible source, and a text block covering every
 * source candidate. All of the text is built once in the constructor. HasRestoreSource and
 * EvidenceSummary instead read through to the wrapped row on each access.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed class PeerComparisonRowViewModel : ViewModelBase
{
    public PeerComparisonRowViewModel(ComparisonRow row)
    {
        Row = row ?? throw new ArgumentNullException(nameof(row));

        LeftPath = row.Left.DisplayRelativePath;
        RightPath = row.Right.DisplayRelativePath;
        // Any status not listed here falls back to its enum name in upper case, so a new status
        // still gets a label.
        StatusText = row.Status switch
        {
            PeerComparisonStatus.MissingOnLeft => "MISSING LEFT",
            PeerComparisonStatus.MissingOnRight => "MISSING RIGHT",
            PeerComparisonStatus.Matching => "MATCHING",
            PeerComparisonStatus.Differing => "DIFFERING",
            PeerComparisonStatus.NeedsVerification => "INTEGRITY CHECK NEEDED",
            PeerComparisonStatus.MappingConflict => "MAPPING CONFLICT",
            _ => row.Status.ToString().ToUpperInvariant()
        };
        LeftEvidenceText = FormatSide(row.Left);
        RightEvidenceText = FormatSide(row.Right);

        // Only the first eligible candidate in list order is shown; if none is eligible, the text
        // stays empty.
        var sourceCandidate = row.SourceCandidates.FirstOrDefault(candidate => candidate.IsRestoreEligible);
        RestoreSourceText = sourceCandidate is null
            ? string.Empty
            : sourceCandidate.SourceArchiveName + " / " + sourceCandidate.SourceRelativePath;
        // Candidates are separated by two newlines, which leaves a blank line between blocks.
        CandidateDetails = row.SourceCandidates.Count == 0
            ? "No duplicate or mapped-peer source relationship is recorded for this row."
            : string.Join(
                Environment.NewLine + Environment.NewLine,
                row.SourceCandidates.Select(FormatCandidate));
    }

    public ComparisonRow Row { get; }
    public string LeftPath { get; }
    public string RightPath { get; }
    public string StatusText { get; }
    public string LeftEvidenceText { get; }
    public string RightEvidenceText { get; }
    public string RestoreSourceText { get; }
    public bool HasRestoreSource => Row.HasEligibleRestoreSource;
    public string EvidenceSummary => Row.EvidenceSummary;
    public string CandidateDetails { get; }

    /// <summary>
    /// The checks run in this order: no record, then any non-present state (shown by its enum
    /// name), then a non-current verification requirement, then no digests. Only a present, current
    /// file with digests lists its digest keys in sorted order, for example keys b and a give
    /// "Present • a, b".
    /// </summary>
    private static string FormatSide(PeerComparisonSide side)
    {
        if (side.File is null) return "No saved file record";
        if (side.File.PresenceState != Core.Domain.PresenceState.Present)
            return side.File.PresenceState.ToString();
        if (side.File.VerificationRequirement != Core.Domain.VerificationRequirement.Current)
            return "Present • integrity check needed";
        if (side.File.CurrentDigests.Count == 0) return "Present • no current checksum";
        return "Present • " + string.Join(", ",
            side.File.CurrentDigests.Keys.OrderBy(value => value));
    }

    /// <summary>
    /// Each candidate becomes three lines: the relationship with its archive and path, then the
    /// algorithm with its evidence label, then the eligibility note.
    /// </summary>
    private static string FormatCandidate(PeerSourceCandidate candidate)
    {
        var relationship = candidate.Relationship switch
        {
            PeerSourceRelationship.MappedPeer => "Mapped peer",
            PeerSourceRelationship.AuthorizedDuplicate => "Accepted duplicate",
            PeerSourceRelationship.HistoricalAuthorizedDuplicate => "Earlier duplicate relationship",
            _ => candidate.Relationship.ToString()
        };
        var eligibility = candidate.IsRestoreEligible
            ? "Possible restore source. Archive Witness must read it and check its integrity again before changing the target."
            : "Not eligible as a restore source from current retained evidence.";
        return
            $"{relationship}: {candidate.SourceArchiveName} / {candidate.SourceRelativePath}{Environment.NewLine}" +
            $"{candidate.Algorithm}: {candidate.EvidenceLabel}{Environment.NewLine}{eligibility}";
    }
}
