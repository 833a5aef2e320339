/*
 * Compares the file catalogs of two linked archives and reports, for each mapped path, whether the
 * two sides match, differ, are missing, need verification or conflict, along with possible restore
 * sources. Compare validates the link and archives and normalizes the view definition and
 * mappings. MapFiles then sorts each side's files into buckets keyed by mapping ordinal and
 * relative key, and Compare walks the union of keys to build rows. A row's status comes from
 * DetermineStatus, its candidates from AddMappedPeerCandidate and AddDuplicateCandidates, and its
 * text from BuildEvidenceSummary, and MatchesDefinition then filters it. Digests are compared
 * trimmed and lower-cased, and paths case-insensitively through the shared PathComparer.
 */
using System.Globalization;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public static class PeerComparisonService
{
    /// <summary>
    /// Ordinal, case-insensitive comparer shared by MappedPathKey equality and hashing and by the
    /// row and candidate sort orders. Because of it, "Docs/a.txt" and "docs/A.TXT" land in the same
    /// bucket and sort together.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Checks the target against the source and returns false with a reason at the first check that
    /// fails: null input or the same FileId, the same archive, the source lacking verified accepted
    /// content, the target lacking it, or no real difference between them. It returns true only
    /// when at least one of the source's active references names an algorithm for which the target
    /// has a current digest, and those two digests differ after normalization.
    /// </summary>
    public static PeerDesiredVersionEligibility EvaluateDesiredVersionAdoption(
        PeerCatalogFileSnapshot source,
        PeerCatalogFileSnapshot target)
    {
        // Null is tested before any member access. Equal FileIds count as the same file even when
        // the two snapshot objects are distinct.
        if (source is null || target is null || source.FileId == target.FileId)
        {
            return new PeerDesiredVersionEligibility(false, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_TheLeftAndRight_Text));
        }

        if (source.ArchiveId == target.ArchiveId)
        {
            return new PeerDesiredVersionEligibility(false, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_YouCanChooseA_Text));
        }

        if (!source.HasVerifiedAcceptedContent)
        {
            return new PeerDesiredVersionEligibility(false, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_TheVersionToKeep_Text));
        }

        if (!target.HasVerifiedAcceptedContent)
        {
            return new PeerDesiredVersionEligibility(false, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_TheOtherFileMust_Text));
        }

        // Algorithms that the target has no current digest for are ignored, so a source with no
        // overlapping algorithm is rejected too. Example: a source reference Sha256 "AB12 " and a
        // target current Sha256 "ab12" are equal after trimming and lower-casing, so when that is
        // the only shared algorithm there is nothing to adopt and the call returns false.
        if (!source.ActiveReferences.Any(reference =>
                target.CurrentDigests.TryGetValue(reference.Key, out var currentDigest) &&
                !DigestEquals(reference.Value, currentDigest)))
        {
            return new PeerDesiredVersionEligibility(false, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_ChoosingThisVersionWould_Text));
        }

        return new PeerDesiredVersionEligibility(true, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_EvaluateDesiredVersionAdoption_TheVersionToKeep_Text_Variant2));
    }

    /// <summary>
    /// Builds the filtered comparison for one peer link. It throws for null required arguments, an
    /// empty link or archive id, a link that joins an archive to itself, or archives whose ids do
    /// not match the link's sides. additionalSources only enrich the file lookup used for duplicate
    /// candidates and never create rows. includeAcceptedDeletions lets AcceptedMissing files take
    /// part in mapping. The two path contexts are read only by the resolution branch of MapFiles.
    /// </summary>
    public static PeerComparisonResult Compare(
        PeerArchiveLink link,
        ArchiveCatalog leftArchive,
        ArchiveCatalog rightArchive,
        IReadOnlyList<PeerSubtreeMapping> mappings,
        IReadOnlyList<PeerCatalogFileSnapshot> leftFiles,
        IReadOnlyList<PeerCatalogFileSnapshot> rightFiles,
        IReadOnlyList<PeerDuplicateRelationshipSnapshot> duplicateRelationships,
        PeerComparisonViewDefinition? definition = null,
        IReadOnlyList<PeerCatalogFileSnapshot>? additionalSources = null,
        bool includeAcceptedDeletions = false,
        IReadOnlySet<string>? leftPathContext = null,
        IReadOnlySet<string>? rightPathContext = null)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(leftArchive);
        ArgumentNullException.ThrowIfNull(rightArchive);
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(leftFiles);
        ArgumentNullException.ThrowIfNull(rightFiles);
        ArgumentNullException.ThrowIfNull(duplicateRelationships);

        if (link.Id == Guid.Empty || link.LeftArchiveId == Guid.Empty || link.RightArchiveId == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_Compare_PeerComparisonRequiresA_Text), nameof(link));
        }

        if (link.LeftArchiveId == link.RightArchiveId)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_Compare_AnArchiveCannotBe_Text), nameof(link));
        }

        if (leftArchive.Id != link.LeftArchiveId || rightArchive.Id != link.RightArchiveId)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_Compare_TheSuppliedArchivesDo_Text), nameof(link));
        }

        // A null definition falls back to the default. After normalization SearchText is never
        // null and at least one status bit is set, which MatchesDefinition relies on.
        var normalizedDefinition = NormalizeDefinition(definition ?? PeerComparisonViewDefinition.Default);
        var normalizedMappings = NormalizeMappings(link.Id, mappings);
        var orderedMappings = normalizedMappings
            .Select(mapping => new OrderedPathMapping(mapping.Id, mapping.Ordinal, mapping.LeftPrefix, mapping.RightPrefix))
            .ToArray();
        // When the mappings have shared patterns and the caller supplied no context, each side's
        // context is built from the same files MapFiles will keep. That means files that are not
        // Excluded, with AcceptedMissing files included only when includeAcceptedDeletions is set,
        // all in normalized form inside a case-insensitive set. Caller-supplied sets are kept as
        // given. Without shared patterns, an absent context stays null and MapFiles falls back to
        // plain projection.
        if (OrderedPathMappingPolicy.HasSharedPatterns(orderedMappings))
        {
            leftPathContext ??= leftFiles
                .Where(file => file.ScopeTreatment != FileScopeTreatment.Excluded &&
                               (includeAcceptedDeletions ||
                                file.PresenceState != PresenceState.AcceptedMissing))
                .Select(file => OrderedPathMappingPolicy.NormalizeRelativePath(file.RelativePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            rightPathContext ??= rightFiles
                .Where(file => file.ScopeTreatment != FileScopeTreatment.Excluded &&
                               (includeAcceptedDeletions ||
                                file.PresenceState != PresenceState.AcceptedMissing))
                .Select(file => OrderedPathMappingPolicy.NormalizeRelativePath(file.RelativePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // Each side resolves against its own paths, with the other side's paths as the
        // counterpart. That is why the two context arguments are swapped for the right side below.
        var leftMapped = MapFiles(
            leftFiles,
            orderedMappings,
            PeerComparisonSideKind.Left,
            includeAcceptedDeletions,
            leftPathContext,
            rightPathContext);
        var rightMapped = MapFiles(
            rightFiles,
            orderedMappings,
            PeerComparisonSideKind.Right,
            includeAcceptedDeletions,
            rightPathContext,
            leftPathContext);
        // Groups the relationships by target file, so AddDuplicateCandidates needs only one
        // dictionary lookup per row side.
        var duplicatesByTarget = duplicateRelationships
            .GroupBy(relationship => relationship.TargetFileId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // When a FileId appears more than once, the first occurrence wins: left files take
        // precedence over right files, and right files over additionalSources.
        var filesById = leftFiles.Concat(rightFiles).Concat(additionalSources ?? [])
            .GroupBy(file => file.FileId)
            .ToDictionary(group => group.Key, group => group.First());
        // Takes the union of both sides' keys, ordered by mapping ordinal and then by
        // case-insensitive relative key. Distinct uses MappedPathKey's custom equality, so keys
        // that differ only in case collapse into one. Example: (1,"b"), (0,"z"), (0,"A") come out
        // as (0,"A"), (0,"z"), (1,"b").
        var orderedKeys = leftMapped.Keys
            .Concat(rightMapped.Keys)
            .Distinct()
            .OrderBy(key => key.MappingOrdinal)
            .ThenBy(key => key.RelativeKey, PathComparer)
            .ToArray();

        var rows = new List<ComparisonRow>(orderedKeys.Length);
        foreach (var key in orderedKeys)
        {
            // Finds the mapping by the key's ordinal. Single throws if no mapping, or more than
            // one mapping, carries that ordinal.
            var mapping = normalizedMappings.Single(item => item.Ordinal == key.MappingOrdinal);
            leftMapped.TryGetValue(key, out var leftMatches);
            rightMapped.TryGetValue(key, out var rightMatches);
            leftMatches ??= [];
            rightMatches ??= [];
            // A side with no match or with several matches gets a null file. When there are
            // several, the status below becomes MappingConflict.
            var left = leftMatches.Count == 1 ? leftMatches[0].File : null;
            var right = rightMatches.Count == 1 ? rightMatches[0].File : null;
            // A row is emitted only when some side has several matches, or a single match that is
            // not AcceptedMissing. A key whose only files are accepted deletions, which can exist
            // only when includeAcceptedDeletions is set, yields no row.
            if (leftMatches.Count > 1 || rightMatches.Count > 1 ||
                (left is not null && left.PresenceState != PresenceState.AcceptedMissing) ||
                (right is not null && right.PresenceState != PresenceState.AcceptedMissing))
            {
                var leftSide = new PeerComparisonSide(
                    PeerComparisonSideKind.Left,
                    Combine(mapping.LeftPrefix, key.RelativeKey),
                    left);
                var rightSide = new PeerComparisonSide(
                    PeerComparisonSideKind.Right,
                    Combine(mapping.RightPrefix, key.RelativeKey),
                    right);
                // More than one match on either side, or any match that resolution flagged as
                // ambiguous, forces MappingConflict. Only otherwise does DetermineStatus compare
                // the two single files.
                var status = leftMatches.Count <= 1 &&
                             rightMatches.Count <= 1 &&
                             !leftMatches.Any(match => match.Ambiguous) &&
                             !rightMatches.Any(match => match.Ambiguous)
                    ? DetermineStatus(left, right)
                    : PeerComparisonStatus.MappingConflict;
                var candidates = new List<PeerSourceCandidate>();

                // Each non-null side is treated in turn as a restore target. The file on the
                // opposite side is offered as the mapped peer source, together with the other
                // archive, whose name labels the candidate. The target's recorded duplicates are
                // added as further sources.
                if (left is not null)
                {
                    AddMappedPeerCandidate(candidates, left, right, PeerComparisonSideKind.Left, rightArchive);
                    AddDuplicateCandidates(candidates, left, PeerComparisonSideKind.Left, duplicatesByTarget, filesById);
                }

                if (right is not null)
                {
                    AddMappedPeerCandidate(candidates, right, left, PeerComparisonSideKind.Right, leftArchive);
                    AddDuplicateCandidates(candidates, right, PeerComparisonSideKind.Right, duplicatesByTarget, filesById);
                }

                // Candidates equal on target side, target, source, relationship, algorithm and
                // target digest are collapsed, keeping the first. The rest are sorted with
                // eligible candidates first, then by source archive name and path.
                // BuildEvidenceSummary relies on this order when it picks the first eligible
                // candidate.
                candidates = candidates
                    .DistinctBy(candidate => new
                    {
                        candidate.TargetSide,
                        candidate.TargetFileId,
                        candidate.SourceFileId,
                        candidate.Relationship,
                        candidate.Algorithm,
                        candidate.TargetReferenceDigest
                    })
                    .OrderByDescending(candidate => candidate.IsRestoreEligible)
                    .ThenBy(candidate => candidate.SourceArchiveName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(candidate => candidate.SourceRelativePath, PathComparer)
                    .ToList();

                var evidenceSummary = BuildEvidenceSummary(status, left, right, candidates);

                var row = new ComparisonRow(
                    mapping.Id,
                    mapping.Ordinal,
                    key.RelativeKey,
                    leftSide,
                    rightSide,
                    status,
                    candidates,
                    evidenceSummary);

                // The filter runs only after the row is fully built, because the search text is
                // matched against the evidence summary and the candidates' names and paths.
                if (MatchesDefinition(row, normalizedDefinition))
                {
                    rows.Add(row);
                }
            }
        }

        // Every count is taken over the filtered rows only, so the totals describe the current
        // view definition rather than the unfiltered comparison.
        return new PeerComparisonResult(
            link,
            leftArchive,
            rightArchive,
            normalizedMappings,
            rows,
            rows.Count(row => row.Status == PeerComparisonStatus.MissingOnLeft),
            rows.Count(row => row.Status == PeerComparisonStatus.MissingOnRight),
            rows.Count(row => row.Status == PeerComparisonStatus.Matching),
            rows.Count(row => row.Status == PeerComparisonStatus.Differing),
            rows.Count(row => row.Status == PeerComparisonStatus.NeedsVerification),
            rows.Count(row => row.Status == PeerComparisonStatus.MappingConflict),
            rows.Count(row => row.HasEligibleRestoreSource));
    }

    /// <summary>
    /// Returns a new mapping list with an exact left/right path pair at ordinal 0, followed by the
    /// existing mappings renumbered from 1 in their original ordinal order. Example: existing
    /// ordinals 0, 3, 7 become 1, 2, 3 behind the new 0. Only Ordinal is rewritten, so a mapping
    /// from another link still fails in NormalizeMappings. The result goes through the same
    /// validation and exceptions that Compare applies.
    /// </summary>
    public static IReadOnlyList<PeerSubtreeMapping> PrependExactFileMapping(
        Guid linkId,
        Guid mappingId,
        string leftRelativePath,
        string rightRelativePath,
        IReadOnlyList<PeerSubtreeMapping> existingMappings)
    {
        if (linkId == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_PrependExactFileMapping_AnExactPeerMapping_Text), nameof(linkId));
        }

        if (mappingId == Guid.Empty)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_PrependExactFileMapping_AnExactPeerMapping_Text_Variant2), nameof(mappingId));
        }

        ArgumentNullException.ThrowIfNull(existingMappings);

        // Both paths are normalized with the same function that builds the path contexts, so the
        // new prefixes are in the form used when paths are looked up.
        string left = OrderedPathMappingPolicy.NormalizeRelativePath(leftRelativePath);
        string right = OrderedPathMappingPolicy.NormalizeRelativePath(rightRelativePath);
        var ordered = new List<PeerSubtreeMapping>
        {
            new(mappingId, linkId, 0, left, right)
        };
        ordered.AddRange(existingMappings
            .OrderBy(mapping => mapping.Ordinal)
            .Select((mapping, index) => mapping with { Ordinal = index + 1 }));

        return NormalizeMappings(linkId, ordered.ToArray());
    }

    /// <summary>
    /// Drops status bits outside All and turns an empty selection into All, so a definition can
    /// never hide every row by status. It also trims the search text. Example: Statuses None
    /// becomes All, "  foo " becomes "foo", and a null search text becomes empty.
    /// </summary>
    private static PeerComparisonViewDefinition NormalizeDefinition(PeerComparisonViewDefinition definition)
    {
        var statuses = definition.Statuses & PeerComparisonStatusFilter.All;
        if (statuses == PeerComparisonStatusFilter.None)
        {
            statuses = PeerComparisonStatusFilter.All;
        }

        return definition with
        {
            SearchText = definition.SearchText?.Trim() ?? string.Empty,
            Statuses = statuses
        };
    }

    /// <summary>
    /// An empty list is replaced by a single mapping with a new version-7 id, ordinal 0 and "**" on
    /// both sides. Otherwise the mappings are checked in ordinal order, and each must have a
    /// non-empty id, belong to linkId and carry a unique non-negative ordinal, else an
    /// ArgumentException is thrown. The validated list is passed through
    /// OrderedPathMappingPolicy.NormalizeAndValidate and rebuilt with linkId, the left prefix
    /// coming from SourcePrefix and the right from TargetPrefix.
    /// </summary>
    private static PeerSubtreeMapping[] NormalizeMappings(Guid linkId, IReadOnlyList<PeerSubtreeMapping> mappings)
    {
        var source = mappings.Count == 0
            ? new PeerSubtreeMapping[] { new(Guid.CreateVersion7(), linkId, 0, "**", "**") }
            : mappings.ToArray();
        var seenOrdinals = new HashSet<int>();
        var validated = new List<PeerSubtreeMapping>(source.Length);
        foreach (var mapping in source.OrderBy(item => item.Ordinal))
        {
            if (mapping.Id == Guid.Empty)
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_NormalizeMappings_EveryPeerPathMapping_Text), nameof(mappings));
            }

            if (mapping.LinkId != linkId)
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_NormalizeMappings_EveryPeerPathMapping_Text_Variant2), nameof(mappings));
            }

            // HashSet.Add returns false for a repeat, so this one test covers both negative and
            // duplicate ordinals. Example: ordinals 0, 2, 2 throw at the second 2, while a gap
            // such as 0, 2 passes here.
            if (mapping.Ordinal < 0 || !seenOrdinals.Add(mapping.Ordinal))
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_NormalizeMappings_SubtreeMappingOrdinalsMust_Text), nameof(mappings));
            }

            validated.Add(mapping);
        }

        return OrderedPathMappingPolicy.NormalizeAndValidate(
                validated
                    .Select(mapping => new OrderedPathMapping(
                        mapping.Id,
                        mapping.Ordinal,
                        mapping.LeftPrefix,
                        mapping.RightPrefix))
                    .ToArray(),
                nameof(mappings))
            .Select(mapping => new PeerSubtreeMapping(
                mapping.Id,
                linkId,
                mapping.Ordinal,
                mapping.SourcePrefix,
                mapping.TargetPrefix))
            .ToArray();
    }

    /// <summary>
    /// Buckets one side's files by mapping ordinal and relative key. Excluded files are always
    /// skipped, and AcceptedMissing files are skipped unless includeAcceptedDeletions is set.
    /// Without ownPaths, the plain projection is used and matches are never marked ambiguous. With
    /// ownPaths, Resolve sees both path sets and may flag ambiguity. Files that match no mapping
    /// are dropped. A bucket holding several files is what Compare treats as a conflict.
    /// </summary>
    private static Dictionary<MappedPathKey, List<MappedFile>> MapFiles(
        IReadOnlyList<PeerCatalogFileSnapshot> files,
        IReadOnlyList<OrderedPathMapping> mappings,
        PeerComparisonSideKind side,
        bool includeAcceptedDeletions,
        IReadOnlySet<string>? ownPaths,
        IReadOnlySet<string>? counterpartPaths)
    {
        var mapped = new Dictionary<MappedPathKey, List<MappedFile>>();
        foreach (var file in files)
        {
            if (file.ScopeTreatment == FileScopeTreatment.Excluded ||
                (!includeAcceptedDeletions && file.PresenceState == PresenceState.AcceptedMissing))
            {
                continue;
            }

            // The boolean passed to both policy calls selects the right-hand prefixes when mapping
            // the right side.
            OrderedPathMappingResolution resolution = ownPaths is null
                ? new OrderedPathMappingResolution(
                    OrderedPathMappingPolicy.ProjectToRelativeKey(
                        file.RelativePath,
                        mappings,
                        side == PeerComparisonSideKind.Right),
                    false,
                    null)
                : OrderedPathMappingPolicy.Resolve(
                    file.RelativePath,
                    mappings,
                    side == PeerComparisonSideKind.Right,
                    ownPaths,
                    counterpartPaths);
            // A resolution without a match means the file falls outside every mapping, so it does
            // not appear in any row.
            if (resolution.Match is not { } match)
            {
                continue;
            }

            var key = new MappedPathKey(match.MappingOrdinal, match.RelativeKey);
            if (!mapped.TryGetValue(key, out var bucket))
            {
                bucket = [];
                mapped.Add(key, bucket);
            }

            // Keys compare case-insensitively, so two files whose paths differ only in case share
            // this bucket and produce a MappingConflict row.
            bucket.Add(new MappedFile(match.MappingId, match.RelativeKey, file, resolution.IsAmbiguous));
        }

        return mapped;
    }

    /// <summary>
    /// Presence is decided first. Only the right side present gives MissingOnLeft, only the left
    /// present gives MissingOnRight, and neither present gives NeedsVerification. With both
    /// present, a VerificationRequirement other than Current on either side, or no algorithm in
    /// common, gives NeedsVerification. Otherwise, any shared algorithm with unequal normalized
    /// digests gives Differing, else Matching. Example: left {Sha256 "aa", Md5 "11"} against right
    /// {Sha256 "AA"} share only Sha256, whose digests agree, so the result is Matching.
    /// </summary>
    private static PeerComparisonStatus DetermineStatus(
        PeerCatalogFileSnapshot? left,
        PeerCatalogFileSnapshot? right)
    {
        // A null snapshot counts as absent, the same as a file whose IsPresent is false.
        var leftPresent = left?.IsPresent == true;
        var rightPresent = right?.IsPresent == true;

        if (!leftPresent && rightPresent)
        {
            return PeerComparisonStatus.MissingOnLeft;
        }

        if (leftPresent && !rightPresent)
        {
            return PeerComparisonStatus.MissingOnRight;
        }

        if (!leftPresent && !rightPresent)
        {
            return PeerComparisonStatus.NeedsVerification;
        }

        // Both null-forgiving dereferences hold because every case where either side is absent has
        // already returned.
        var leftDigests = left!.CurrentDigests;
        var rightDigests = right!.CurrentDigests;
        var sharedAlgorithms = leftDigests.Keys.Intersect(rightDigests.Keys).ToArray();

        if (left.VerificationRequirement != VerificationRequirement.Current ||
            right!.VerificationRequirement != VerificationRequirement.Current ||
            sharedAlgorithms.Length == 0)
        {
            return PeerComparisonStatus.NeedsVerification;
        }

        return sharedAlgorithms.Any(algorithm =>
            !DigestEquals(leftDigests[algorithm], rightDigests[algorithm]))
            ? PeerComparisonStatus.Differing
            : PeerComparisonStatus.Matching;
    }

    /// <summary>
    /// Adds at most one MappedPeer candidate, and passes true for both of its boolean flags. It
    /// requires the target to need restoration, both files to be Expected and Protected, the source
    /// to have current content evidence, and TryGetCompatibleReference to succeed. Success means at
    /// least one shared algorithm and no shared algorithm whose digests disagree. Any failing
    /// condition adds nothing.
    /// </summary>
    private static void AddMappedPeerCandidate(
        List<PeerSourceCandidate> candidates,
        PeerCatalogFileSnapshot target,
        PeerCatalogFileSnapshot? source,
        PeerComparisonSideKind targetSide,
        ArchiveCatalog sourceArchive)
    {
        if (!target.NeedsRestoration ||
            target.LocationRole != LocationRole.Expected ||
            target.ScopeTreatment != FileScopeTreatment.Protected ||
            source is null ||
            source.LocationRole != LocationRole.Expected ||
            source.ScopeTreatment != FileScopeTreatment.Protected ||
            !source.HasCurrentContentEvidence)
        {
            return;
        }

        if (!TryGetCompatibleReference(
                target.ActiveReferences,
                source.CurrentDigests,
                out var algorithm,
                out var targetDigest,
                out var sourceDigest,
                out _))
        {
            return;
        }

        candidates.Add(new PeerSourceCandidate(
            targetSide,
            target.FileId,
            source.FileId,
            source.ArchiveId,
            sourceArchive.Name,
            source.RelativePath,
            PeerSourceRelationship.MappedPeer,
            algorithm,
            targetDigest,
            sourceDigest,
            source.LastVerifiedAtUtc,
            true,
            true,
            LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_AddMappedPeerCandidate_MappedPeerAgreesWith_Text)));
    }

    /// <summary>
    /// Adds one candidate for each duplicate relationship recorded against this target, whether or
    /// not it is eligible. Source presence and currency come from the loaded snapshot when
    /// filesById has one, and otherwise from the presence, verification requirement and current
    /// digest stored on the relationship. Eligibility also requires the loaded snapshot, so a
    /// relationship whose source is missing from filesById never yields an eligible candidate.
    /// </summary>
    private static void AddDuplicateCandidates(
        List<PeerSourceCandidate> candidates,
        PeerCatalogFileSnapshot target,
        PeerComparisonSideKind targetSide,
        IReadOnlyDictionary<Guid, PeerDuplicateRelationshipSnapshot[]> duplicatesByTarget,
        IReadOnlyDictionary<Guid, PeerCatalogFileSnapshot> filesById)
    {
        if (!duplicatesByTarget.TryGetValue(target.FileId, out var relationships))
        {
            return;
        }

        foreach (var relationship in relationships)
        {
            // sourceFile stays null when the source is not in filesById. The relationship-based
            // fallbacks below apply only in that case and never override a loaded snapshot.
            filesById.TryGetValue(relationship.SourceFileId, out var sourceFile);
            var sourcePresent = sourceFile?.IsPresent == true ||
                (sourceFile is null &&
                 relationship.SourcePresenceState == PresenceState.Present);
            var sourceCurrent = sourceFile?.HasCurrentContentEvidence == true ||
                (sourceFile is null &&
                 relationship.SourceVerificationRequirement == VerificationRequirement.Current &&
                 relationship.SourceCurrentDigest is not null);
            // Agreement requires the source to be present and current, and its current digest to
            // equal the authorized digest. This alone decides between AuthorizedDuplicate and
            // HistoricalAuthorizedDuplicate.
            var currentAgreesWithAuthorization = sourcePresent &&
                sourceCurrent &&
                relationship.SourceCurrentDigest is not null &&
                DigestEquals(
                    relationship.SourceCurrentDigest,
                    relationship.AuthorizedDigest);
            // Defaults used when no compatible reference is found: the relationship's algorithm,
            // the target's active reference for it or else the authorized digest, and the source's
            // current digest or else an empty string.
            var algorithm = relationship.Algorithm;
            var targetDigest = target.ActiveReferences.GetValueOrDefault(relationship.Algorithm)
                ?? relationship.AuthorizedDigest;
            var sourceDigest = relationship.SourceCurrentDigest ?? string.Empty;
            var hasReferenceConflict = sourceFile is not null &&
                HasReferenceConflict(target.ActiveReferences, sourceFile.CurrentDigests);
            // When TryGetCompatibleReference runs, it overwrites all four out values, and on
            // failure it sets Sha256 with empty digests in place of the defaults above. When
            // sourceFile is null or lacks current evidence, the short-circuit skips the call and
            // the defaults stand.
            var compatible = sourceFile is not null &&
                sourceFile.HasCurrentContentEvidence &&
                TryGetCompatibleReference(
                    target.ActiveReferences,
                    sourceFile.CurrentDigests,
                    out algorithm,
                    out targetDigest,
                    out sourceDigest,
                    out hasReferenceConflict);
            // Eligibility requires both files to be Expected and Protected, the target to need
            // restoration, the source to be present, and the compatibility test to have passed.
            var eligible = target is not null &&
                target.LocationRole == LocationRole.Expected &&
                target.ScopeTreatment == FileScopeTreatment.Protected &&
                sourceFile is not null &&
                sourceFile.LocationRole == LocationRole.Expected &&
                sourceFile.ScopeTreatment == FileScopeTreatment.Protected &&
                target.NeedsRestoration &&
                sourcePresent &&
                compatible;
            var relationshipType = currentAgreesWithAuthorization
                ? PeerSourceRelationship.AuthorizedDuplicate
                : PeerSourceRelationship.HistoricalAuthorizedDuplicate;
            var evidenceLabel = BuildDuplicateEvidenceLabel(
                relationship,
                target.ActiveReferences.Count > 0,
                sourcePresent,
                sourceCurrent,
                currentAgreesWithAuthorization,
                compatible,
                hasReferenceConflict,
                eligible);

            // eligible is passed for both boolean flags. A null or empty source digest is stored
            // as null, and every other digest is stored in normalized form.
            candidates.Add(new PeerSourceCandidate(
                targetSide,
                target.FileId,
                relationship.SourceFileId,
                relationship.SourceArchiveId,
                relationship.SourceArchiveName,
                relationship.SourceRelativePath,
                relationshipType,
                algorithm,
                NormalizeDigest(targetDigest),
                string.IsNullOrEmpty(sourceDigest)
                    ? null
                    : NormalizeDigest(sourceDigest),
                relationship.SourceLastVerifiedAtUtc,
                eligible,
                eligible,
                evidenceLabel));
        }
    }

    /// <summary>
    /// Picks a label by testing in a fixed order: source absent, source not current, content no
    /// longer matching the authorization (split by compatibility), a reference conflict, a target
    /// with no active reference, incompatibility, and finally eligible or not. Earlier tests mask
    /// later ones, and only the last ineligible case formats in the relationship's algorithm.
    /// Example: a present, current source that agrees with its authorization, whose target has no
    /// references, gets the no-reference label even though compatible is false.
    /// </summary>
    private static string BuildDuplicateEvidenceLabel(
        PeerDuplicateRelationshipSnapshot relationship,
        bool targetHasReference,
        bool sourcePresent,
        bool sourceCurrent,
        bool stillAuthorizedContent,
        bool compatible,
        bool hasReferenceConflict,
        bool eligible)
    {
        if (!sourcePresent)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_PreviouslyAuthorizedDuplicateSource_Text);
        }

        if (!sourceCurrent)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_EarlierAcceptedDuplicateThe_Text);
        }

        if (!stillAuthorizedContent)
        {
            return compatible
                ? LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_EarlierAcceptedDuplicateContent_Text)
                : LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_EarlierAcceptedDuplicateContent_Text_Variant2);
        }

        if (hasReferenceConflict)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_EarlierAcceptedDuplicateThe_Text_Variant2);
        }

        if (!targetHasReference)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_AcceptedDuplicateIsCurrent_Text);
        }

        if (!compatible)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_TheAcceptedDuplicateHistory_Text);
        }

        return eligible
            ? LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_AcceptedDuplicateAgreesWith_Text)
            : string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildDuplicateEvidenceLabel_AcceptedDuplicateStillMatches_Text),
                relationship.Algorithm);
    }

    /// <summary>
    /// Intersects the two algorithm sets, sorts them by enum value, and reports a conflict if any
    /// shared algorithm's normalized digests differ. With no overlap, or with a conflict, it
    /// returns false with Sha256 and empty digests. Otherwise it returns the first shared algorithm
    /// in that order with both normalized digests. With no overlap, hasReferenceConflict is false,
    /// which lets BuildDuplicateEvidenceLabel tell "no reference" apart from "conflict".
    /// </summary>
    private static bool TryGetCompatibleReference(
        IReadOnlyDictionary<FileDigestAlgorithm, string> targetReferences,
        IReadOnlyDictionary<FileDigestAlgorithm, string> sourceCurrentDigests,
        out FileDigestAlgorithm algorithm,
        out string targetDigest,
        out string sourceDigest,
        out bool hasReferenceConflict)
    {
        var sharedAlgorithms = targetReferences.Keys
            .Intersect(sourceCurrentDigests.Keys)
            .OrderBy(value => value)
            .ToArray();
        hasReferenceConflict = sharedAlgorithms.Any(value =>
            !DigestEquals(targetReferences[value], sourceCurrentDigests[value]));

        if (sharedAlgorithms.Length == 0 || hasReferenceConflict)
        {
            algorithm = FileDigestAlgorithm.Sha256;
            targetDigest = string.Empty;
            sourceDigest = string.Empty;
            return false;
        }

        algorithm = sharedAlgorithms[0];
        targetDigest = NormalizeDigest(targetReferences[algorithm]);
        sourceDigest = NormalizeDigest(sourceCurrentDigests[algorithm]);
        return true;
    }

    /// <summary>
    /// Runs the same disagreement test without choosing an algorithm, so a conflict can still be
    /// reported when the compatibility check is skipped. Sets with no shared algorithm give false.
    /// </summary>
    private static bool HasReferenceConflict(
        IReadOnlyDictionary<FileDigestAlgorithm, string> targetReferences,
        IReadOnlyDictionary<FileDigestAlgorithm, string> sourceCurrentDigests)
    {
        return targetReferences.Keys.Intersect(sourceCurrentDigests.Keys).Any(algorithm =>
            !DigestEquals(targetReferences[algorithm], sourceCurrentDigests[algorithm]));
    }

    /// <summary>
    /// Chooses the summary in priority order: the mapping-conflict text, then the first eligible
    /// candidate in sorted order with its archive and path, then the first
    /// HistoricalAuthorizedDuplicate candidate's label next to the status, then status-specific
    /// text, and finally the formatted status alone.
    /// </summary>
    private static string BuildEvidenceSummary(
        PeerComparisonStatus status,
        PeerCatalogFileSnapshot? left,
        PeerCatalogFileSnapshot? right,
        IReadOnlyList<PeerSourceCandidate> candidates)
    {
        if (status == PeerComparisonStatus.MappingConflict)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildEvidenceSummary_TheMappingsDoNot_Text);
        }

        var restoreSource = candidates.FirstOrDefault(candidate => candidate.IsRestoreEligible);
        if (restoreSource is not null)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildEvidenceSummary_PossibleRestoreSourceArchive_Text),
                FormatStatus(status),
                restoreSource.SourceArchiveName,
                restoreSource.SourceRelativePath);
        }

        var unavailableHistoricalSource = candidates.FirstOrDefault(candidate =>
            candidate.Relationship == PeerSourceRelationship.HistoricalAuthorizedDuplicate);
        if (unavailableHistoricalSource is not null)
        {
            return $"{FormatStatus(status)} • {unavailableHistoricalSource.EvidenceLabel}";
        }

        // DetermineStatus returns Matching only with both files present, so both dereferences hold
        // here. The shared algorithms are listed in enum order and joined with ", ".
        if (status == PeerComparisonStatus.Matching)
        {
            var algorithms = string.Join(
                ", ",
                left!.CurrentDigests.Keys.Intersect(right!.CurrentDigests.Keys)
                    .OrderBy(algorithm => algorithm)
                    .Select(algorithm => algorithm.ToString()));
            return string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildEvidenceSummary_MostRecentChecksumObservations_Text),
                algorithms);
        }

        if (status == PeerComparisonStatus.Differing)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildEvidenceSummary_CurrentChecksumsDisagreePlease_Text);
        }

        if (status == PeerComparisonStatus.NeedsVerification)
        {
            return LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_BuildEvidenceSummary_ThereAreNotEnough_Text);
        }

        return FormatStatus(status);
    }

    /// <summary>
    /// A row passes only if its status bit is selected, if RestorableOnly is off or the row has an
    /// eligible source, and if the search text is empty or appears, ignoring case, in either side's
    /// display path, in the evidence summary, or in any candidate's source archive name or path. It
    /// relies on NormalizeDefinition for a non-null, trimmed SearchText.
    /// </summary>
    private static bool MatchesDefinition(ComparisonRow row, PeerComparisonViewDefinition definition)
    {
        if ((definition.Statuses & ToFilter(row.Status)) == PeerComparisonStatusFilter.None)
        {
            return false;
        }

        if (definition.RestorableOnly && !row.HasEligibleRestoreSource)
        {
            return false;
        }

        if (definition.SearchText.Length == 0)
        {
            return true;
        }

        return row.Left.DisplayRelativePath.Contains(
                   definition.SearchText,
                   StringComparison.OrdinalIgnoreCase) ||
               row.Right.DisplayRelativePath.Contains(
                   definition.SearchText,
                   StringComparison.OrdinalIgnoreCase) ||
               row.EvidenceSummary.Contains(
                   definition.SearchText,
                   StringComparison.OrdinalIgnoreCase) ||
               row.SourceCandidates.Any(candidate =>
                   candidate.SourceArchiveName.Contains(
                       definition.SearchText,
                       StringComparison.OrdinalIgnoreCase) ||
                   candidate.SourceRelativePath.Contains(
                       definition.SearchText,
                       StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps each status to its matching filter bit. An unknown status throws instead of being
    /// silently filtered out.
    /// </summary>
    private static PeerComparisonStatusFilter ToFilter(PeerComparisonStatus status)
    {
        return status switch
        {
            PeerComparisonStatus.MissingOnLeft => PeerComparisonStatusFilter.MissingOnLeft,
            PeerComparisonStatus.MissingOnRight => PeerComparisonStatusFilter.MissingOnRight,
            PeerComparisonStatus.Matching => PeerComparisonStatusFilter.Matching,
            PeerComparisonStatus.Differing => PeerComparisonStatusFilter.Differing,
            PeerComparisonStatus.NeedsVerification => PeerComparisonStatusFilter.NeedsVerification,
            PeerComparisonStatus.MappingConflict => PeerComparisonStatusFilter.MappingConflict,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_ToFilter_UnknownPeerComparisonStatus_Text))
        };
    }

    /// <summary>
    /// Returns the display label for a status. Matching and Differing are literal strings, and any
    /// unknown value falls back to its enum name.
    /// </summary>
    private static string FormatStatus(PeerComparisonStatus status)
    {
        return status switch
        {
            PeerComparisonStatus.MissingOnLeft => LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_FormatStatus_MissingOnLeft_Text),
            PeerComparisonStatus.MissingOnRight => LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_FormatStatus_MissingOnRight_Text),
            PeerComparisonStatus.Matching => "Matching",
            PeerComparisonStatus.Differing => "Differing",
            PeerComparisonStatus.NeedsVerification => LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_FormatStatus_NeedsVerification_Text),
            PeerComparisonStatus.MappingConflict => LegacyOperationText.Template(OperationReason.Comparison_PeerComparisonService_FormatStatus_MappingConflict_Text),
            _ => status.ToString()
        };
    }

    private static string Combine(string pattern, string suffix)
    {
        return OrderedPathMappingPolicy.Combine(pattern, suffix);
    }

    /// <summary>
    /// Normalizes both digests before an ordinal comparison, so " AB12 " equals "ab12", but any
    /// difference in the inner characters never matches.
    /// </summary>
    private static bool DigestEquals(string left, string right)
    {
        return string.Equals(NormalizeDigest(left), NormalizeDigest(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// The canonical digest form, used both for equality checks and for the digest values stored on
    /// candidates.
    /// </summary>
    private static string NormalizeDigest(string digest) =>
        digest.Trim().ToLowerInvariant();

    /// <summary>
    /// Replaces record equality so that RelativeKey compares through PathComparer. The hash uses
    /// the same comparer, keeping equal keys on equal hashes, which the bucket dictionaries and
    /// Distinct in Compare depend on.
    /// </summary>
    private readonly record struct MappedPathKey(int MappingOrdinal, string RelativeKey) : IEquatable<MappedPathKey>
    {
        public bool Equals(MappedPathKey other)
        {
            return MappingOrdinal == other.MappingOrdinal &&
                   PathComparer.Equals(RelativeKey, other.RelativeKey);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(MappingOrdinal, PathComparer.GetHashCode(RelativeKey));
        }
    }

    /// <summary>
    /// One file's place in a bucket. Ambiguous carries the resolution flag that forces the row to
    /// MappingConflict.
    /// </summary>
    private sealed record MappedFile(
        Guid MappingId,
        string RelativeKey,
        PeerCatalogFileSnapshot File,
        bool Ambiguous);
}
