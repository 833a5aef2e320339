/*
 * Supplies the review-page row type for ArchiveSync comparisons, the paged plan contract a sync
 * session exposes, and the evidence rules behind sync decisions. ComparisonReviewEntry turns an
 * optional ComparisonAction into display text. IArchiveSyncCopyPlan reports totals and serves
 * review rows, dependencies and space requirements on request. ArchiveSyncEvidencePolicy compares
 * catalog snapshots by digests, role and media result: it keeps media evidence only while it still
 * matches the file, decides whether a target may be updated, and lists the reasons two snapshots
 * differ.
 */
using ArchiveWitness.Core.Domain;
using System.Buffers;

namespace ArchiveWitness.Core.Services;

public sealed record ComparisonReviewEntry(
    string SourceArchive, string SourcePath, string TargetArchive, string TargetPath, long Size,
    ComparisonAction? Action = null, string Detail = "")
{
    /// <summary>
    /// Any value without its own arm, including a null Action, gets the copy-to-right text, so a
    /// plain copy entry can leave Action unset.
    /// </summary>
    public string ActionText => Action switch
    {
        ComparisonAction.ReplaceLeft => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_ReplaceLeft_Text, false),
        ComparisonAction.ReplaceRight => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_ReplaceRight_Text, false),
        ComparisonAction.RemoveLeft => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_RemoveFromLeft_Text, false),
        ComparisonAction.RemoveRight => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_RemoveFromRight_Text, false),
        ComparisonAction.UpdateEvidenceLeft => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_UpdateEvidenceOnLeft_Text, false),
        ComparisonAction.UpdateEvidenceRight => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_UpdateEvidenceOnRight_Text, false),
        ComparisonAction.RenameLeft => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_RenameOnLeft_Text, false),
        ComparisonAction.RenameRight => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_RenameOnRight_Text, false),
        ComparisonAction.CopyRightToLeft => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_CopyToLeft_Text, false),
        _ => LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncCopyContracts_ActionText_CopyToRight_Text, false)
    };
}
/// <summary>Bounded page reader for a durable ArchiveSync session.</summary>
public interface IArchiveSyncCopyPlan : IPreparedJobPlan, IAsyncDisposable
{
    long Files { get; }
    long Bytes { get; }
    long Unchanged { get; }
    /// <summary>
    /// These members default to zero and RecycleBin, so an implementation overrides only the counts
    /// and mode it actually tracks.
    /// </summary>
    long Replacements => 0;
    long Removals => 0;
    long AuthorityChanges => 0;
    long EvidenceUpdates => 0;
    long Renames => 0;
    long MismatchingSources => 0;
    ArchiveDeleteMode RemovalMode => ArchiveDeleteMode.RecycleBin;
    bool SyncArchiveStatus { get; }
    /// <summary>
    /// Rows are addressed by a starting row offset and a maximum row count, so a large plan can be
    /// read a page at a time.
    /// </summary>
    Task<IReadOnlyList<ComparisonReviewEntry>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken);
    Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The default returns an empty list, so a plan with no space checks needs no override.
    /// </summary>
    Task<IReadOnlyList<ArchiveSyncSpaceRequirement>> ReadSpaceRequirementsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ArchiveSyncSpaceRequirement>>([]);
}

    public static class ArchiveSyncEvidencePolicy
{
    /// <summary>
    /// Either side null gives false. Digests are sorted by algorithm before a sequence comparison,
    /// so list order does not matter but count and values do; media is compared by Id only, so two
    /// missing media results count as equal.
    /// </summary>
    public static bool SameCurrentState(ArchiveSyncCurrentFileState? current, ArchiveSyncCurrentFileState? reviewed)
        => current is not null && reviewed is not null && current.FileRole == reviewed.FileRole &&
           current.Media?.Id == reviewed.Media?.Id &&
           current.Digests.OrderBy(static digest => digest.Algorithm).SequenceEqual(
               reviewed.Digests.OrderBy(static digest => digest.Algorithm));

    public static ArchiveSyncCurrentFileState Capture(ArchiveFileRole role,
        MediaState mediaState, long size, DateTimeOffset modified, IReadOnlyList<FileDigestValue> digests, MediaValidationEvidence? media)
    {
        var source = media?.Result.SourceFile;
        // Media evidence is dropped unless the state was checked, matches the recorded result, and
        // the recorded source file has the same size and write time. When the result is bound to a
        // digest, one supplied digest must also share its algorithm and value, ignoring case.
        // Example: a recorded size of 99 against a current size of 100 gives null media.
        if (mediaState == MediaState.NotChecked || media?.Result.State != mediaState ||
            source is null || source.FileSize != size || source.LastWriteTimeUtc != modified ||
            media.Result.SourceDigest is { } binding &&
            !digests.Any(digest => digest.Algorithm == binding.Algorithm &&
                string.Equals(digest.Value, binding.Digest, StringComparison.OrdinalIgnoreCase)))
            media = null;
        return new(role, digests, media);
    }

    /// <summary>ArchiveSync updates only accepted file content and Archive Status on an existing target.</summary>
    public static bool CanUpdate(PeerCatalogFileSnapshot source, PeerCatalogFileSnapshot target)
        => source is not null && target is not null && source.FileId != target.FileId &&
           source.ScopeTreatment == FileScopeTreatment.Protected &&
           target.ScopeTreatment == FileScopeTreatment.Protected &&
           (source.PresenceState == PresenceState.AcceptedMissing
               ? target.LocationRole == LocationRole.Expected &&
                 target.PresenceState == PresenceState.Missing
               : source.HasVerifiedAcceptedContent && target.HasCurrentContentEvidence &&
                 source.ActiveReferences.Any(reference => target.CurrentDigests.TryGetValue(
                     reference.Key, out var digest) &&
                     string.Equals(reference.Value, digest, StringComparison.OrdinalIgnoreCase)) &&
                 !source.ActiveReferences.Any(reference => target.CurrentDigests.TryGetValue(
                     reference.Key, out var digest) &&
                     !string.Equals(reference.Value, digest, StringComparison.OrdinalIgnoreCase)) &&
                 SameCurrentContent(source, target));

    /// <summary>
    /// Only algorithms present on both sides are compared, and any mismatch fails. Example: left
    /// {SHA256:ab} and right {SHA256:AB, MD5:x} give true, while left {MD5} and right {SHA256} give
    /// false because nothing is comparable.
    /// </summary>
    public static bool SameCurrentContent(PeerCatalogFileSnapshot left, PeerCatalogFileSnapshot right)
    {
        if (left?.HasCurrentContentEvidence != true || right?.HasCurrentContentEvidence != true)
            return false;
        var comparable = false;
        foreach (var (algorithm, digest) in left.CurrentDigests)
        {
            if (!right.CurrentDigests.TryGetValue(algorithm, out var other))
                continue;
            comparable = true;
            if (!string.Equals(digest, other, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return comparable;
    }

    public static IReadOnlyList<OperationReason> Differences(
        PeerCatalogFileSnapshot source, PeerCatalogFileSnapshot target)
    {
        // For an accepted deletion only the target's presence matters: a missing target yields the
        // deletion reason, any other target yields no differences, and nothing else is compared.
        if (source.PresenceState == PresenceState.AcceptedMissing)
            return target.PresenceState == PresenceState.Missing
                ? [OperationReason.Comparison_ArchiveSyncEvidencePolicy_Differences_AcceptedDeletion_Text]
                : [];
        var differences = new List<OperationReason>();
        if (source.LocationRole != target.LocationRole)
            differences.Add(OperationReason.Comparison_ArchiveSyncEvidencePolicy_Differences_ExpectedLocation_Text);
        // The count check makes extra target checksums a difference too, since the per-key loop
        // only walks the source's keys.
        if (source.ActiveReferences.Count != target.ActiveReferences.Count ||
            source.ActiveReferences.Any(reference => !target.ActiveReferences.TryGetValue(
                reference.Key, out var digest) ||
                !string.Equals(reference.Value, digest, StringComparison.OrdinalIgnoreCase)))
            differences.Add(OperationReason.Comparison_ArchiveSyncEvidencePolicy_Differences_SavedChecksums_Text);
        // A snapshot without a current state counts as Ordinary, so a missing state and an
        // explicit Ordinary role do not differ.
        if ((source.CurrentState?.FileRole ?? ArchiveFileRole.Ordinary) !=
            (target.CurrentState?.FileRole ?? ArchiveFileRole.Ordinary))
            differences.Add(OperationReason.Comparison_ArchiveSyncEvidencePolicy_Differences_FileRole_Text);
        var sourceMedia = source.CurrentState?.Media;
        var targetMedia = target.CurrentState?.Media;
        // A difference is reported when exactly one side has media. When both do, each side's
        // inherited-from id, or its own id if it has none, is compared, so a result inherited from
        // a validation matches that validation. Both absent is no difference.
        if (sourceMedia is null ? targetMedia is not null : targetMedia is null ||
            (sourceMedia.InheritedFromValidationId ?? sourceMedia.Id) !=
            (targetMedia.InheritedFromValidationId ?? targetMedia.Id))
            differences.Add(OperationReason.Comparison_ArchiveSyncEvidencePolicy_Differences_MediaResult_Text);
        // An empty list means the snapshots agree on every compared aspect.
        return differences;
    }
}
