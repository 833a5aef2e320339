/*
 * Decides how one comparison row, pairing an imported checksum manifest entry set with an archive
 * file record, should be shown and what the user may do with it. Evaluate runs a fixed sequence of
 * checks and returns at the first that applies: an unprotected listed path, a mapping conflict,
 * compare-only mode, scope, entries absent from the manifest, and finally digest agreement. As it
 * goes, it builds the list of offered choices. ExternalCommandAction and Explain call Evaluate
 * again, and ExplainUnavailable takes its decision, so reordering Evaluate's checks changes their
 * results too. Statuses and Actions hold fixed lists for each mode, and AlgorithmWarning names
 * manifest algorithms that the digest policy lacks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ArchiveWitness.Core.Services;

/// <summary>A recorded removal that remains truthful for exactly the path generation accepted then.</summary>
public sealed record ManifestAcceptedRemoval(Guid FileId, DateTimeOffset AcceptedAtUtc);

/// <summary>
/// Every status string that Evaluate produces for a mode appears in Statuses for that same mode.
/// Mapping conflicts and unprotected rows use "Review" and "Unprotected", which are listed where
/// those outcomes can occur.
/// </summary>
public sealed record ManifestComparisonDecision(string Status, ComparisonProposal Proposal);

/// <summary>Maps immutable row evidence to the checksum decision the user is about to apply.</summary>
public static class ManifestComparisonPolicy
{
    /// <summary>
    /// Returns an empty string when every given algorithm is in policy.AllAlgorithms. Otherwise it
    /// fills the template with the missing names joined by ", " and picks "is" or "are" by their
    /// count, so two distinct missing algorithms produce both names and "are".
    /// </summary>
    public static string AlgorithmWarning(IEnumerable<FileDigestAlgorithm> algorithms, DigestAlgorithmPolicy policy)
    {
        // Except yields distinct values, so an algorithm listed several times in the input is
        // named and counted once.
        var unavailable = algorithms.Except(policy.AllAlgorithms).Select(ChecksumManifest.FormatAlgorithm).ToArray();
        return unavailable.Length == 0
            ? ""
            : string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Comparison_ManifestComparisonPolicy_AlgorithmWarning_NotConfiguredForThis_Text, false),
                string.Join(", ", unavailable), unavailable.Length == 1 ? "is" : "are");
    }

    /// <summary>The representation-defined statuses the comparison may modify, in the user's sort precedence.</summary>
    public static IReadOnlyList<string> Statuses(ManifestImportMode mode) => mode switch
    {
        ManifestImportMode.ImportSavedChecksums =>
        [
            "Unprotected", "Review", "Match", "New", "Mismatch", "Missing - Previously removed", "Missing", "Unexpected"
        ],
        ManifestImportMode.ImportExternalResults =>
        [
            "Unprotected", "Review", "Match", "Mismatch", "Not established", "Unexpected", "Missing", "Unexpected & Not Found"
        ],
        _ => ["Review", "Missing from Archive", "Missing from Manifest", "Match", "Partial - Saved Only", "Partial - Current Only", "Not checked", "Mismatch"]
    };

    /// <summary>
    /// CheckFile is not in any of these lists, although Evaluate may offer it in every mode;
    /// ExplainUnavailable therefore lets CheckFile through its mode check. CompareOnly offers only
    /// Review and Skip.
    /// </summary>
    public static IReadOnlyList<ComparisonAction> Actions(ManifestImportMode mode) => mode switch
    {
        ManifestImportMode.ImportSavedChecksums =>
        [
            ComparisonAction.Review, ComparisonAction.Skip, ComparisonAction.SaveManifestReference,
            ComparisonAction.CreateExpectedMissing, ComparisonAction.MarkUnexpected,
            ComparisonAction.AcceptManifestRemoval, ComparisonAction.RemoveRight
        ],
        ManifestImportMode.ImportExternalResults =>
        [
            ComparisonAction.Review, ComparisonAction.Skip, ComparisonAction.RecordExternalObservation,
            ComparisonAction.RecordAndSaveManifestReference, ComparisonAction.RecordMissing,
            ComparisonAction.RemoveUnexpectedRecord, ComparisonAction.RemoveRight
        ],
        _ => [ComparisonAction.Review, ComparisonAction.Skip]
    };

    /// <summary>
    /// Throws ArgumentException when the row carries no manifest source. Each local Decision call
    /// passes the choices list as built up to that return, so every choice added before a return is
    /// part of that proposal.
    /// </summary>
    public static ManifestComparisonDecision Evaluate(ComparisonRow row)
    {
        var source = row.Manifest ?? throw new ArgumentException(
            LegacyOperationText.Template(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_AManifestSourceIs_Text, false), nameof(row));
        var file = row.Right.File;
        // When false, the manifest lists nothing for this path, so the row stands for an archive
        // record the manifest omits.
        var present = source.Entries.Count > 0;
        // exactComparison gates the default action for manifest-listed paths, and
        // comparableExternal gates it for records the manifest omits; under other coverage values
        // those defaults fall back to Skip or Review.
        var exactComparison = source.Coverage is ManifestCoverage.ExactMatch or ManifestCoverage.ManifestSubset;
        var comparableExternal = source.Coverage is ManifestCoverage.ExactMatch or ManifestCoverage.ArchiveSubset;
        var choices = new List<ComparisonAction> { ComparisonAction.Review, ComparisonAction.Skip };
        // Added first, so every later return offers CheckFile whenever the record exists and its
        // content can be read.
        if (file?.CanReadContent() == true) choices.Add(ComparisonAction.CheckFile);
        // This check runs before the mapping-conflict check, so a listed path with no archive
        // record is reported as unprotected even when paths conflict. Excluded target scopes are
        // left out because the record may simply lie outside that scope.
        if (source.Mode != ManifestImportMode.CompareOnly && present && file == null
            && source.TargetScope is not FileScopeTreatment.Excluded)
        {
            return Decision("Unprotected", ComparisonAction.Skip,
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisListedPathIs_Text));
        }

        // A mapping conflict takes precedence over every later branch, including compare-only
        // mode, and always proposes Review.
        if (source.MappingConflict)
            return Decision("Review", ComparisonAction.Review, new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ResolveTheConflictingPaths_Text));

        if (source.Mode == ManifestImportMode.CompareOnly)
        {
            // Compare-only mode never proposes a change. A path with no manifest entries gives
            // "Missing from Manifest", a listed path with no record gives "Missing from Archive",
            // and otherwise StatusFor grades the digests.
            return Decision(!present ? "Missing from Manifest" : file == null ? "Missing from Archive" : StatusFor(file),
                ComparisonAction.Skip, new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ComparisonUsesRetainedEvidence_Text));
        }

        // A listed path whose record exists but is not Protected stops here, before any digests
        // are compared.
        if (present && file != null && file.ScopeTreatment != FileScopeTreatment.Protected)
        {
            return Decision("Unprotected", ComparisonAction.Skip,
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisArchiveFileIs_Text));
        }

        if (!present)
        {
            // Both flags are false when there is no record, because the null-conditional
            // comparison yields false rather than null.
            var expected = file?.LocationRole == ArchiveWitness.Core.Domain.LocationRole.Expected;
            var rightPresent = file?.IsPresent == true;
            if (source.Mode == ManifestImportMode.ImportExternalResults)
            {
                // An expected location omitted by the external check is "Missing". Without
                // comparable coverage it proposes Skip; if the file is still present it proposes
                // Review; otherwise it proposes RecordMissing.
                if (expected)
                {
                    choices.Add(ComparisonAction.RecordMissing);
                    return Decision("Missing",
                        !comparableExternal ? ComparisonAction.Skip : rightPresent ? ComparisonAction.Review : ComparisonAction.RecordMissing,
                        rightPresent
                            ? new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheChecksumFileOmits_Text)
                            : new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheChecksumFileOmits_Text_Variant2));
                }

                // True only when the archive verified the file strictly after the external check
                // time. For example, verified at 10:00 and checked at 09:00 counts as current, so
                // RemoveUnexpectedRecord is withheld and Skip is proposed.
                var verificationIsCurrent = file?.LastVerifiedAtUtc is { } verified
                    && verified > source.CheckTimeUtc;
                if (rightPresent && !verificationIsCurrent)
                    choices.Add(ComparisonAction.RemoveUnexpectedRecord);
                if (rightPresent)
                    choices.Add(ComparisonAction.RemoveRight);
                // RemoveUnexpectedRecord is proposed only when coverage is comparable, the file is
                // present and no newer verification exists.
                return Decision("Unexpected & Not Found",
                    comparableExternal && rightPresent && !verificationIsCurrent ? ComparisonAction.RemoveUnexpectedRecord : ComparisonAction.Skip,
                    verificationIsCurrent
                        ? new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheChecksumFileOmits_Text_Variant3)
                        : new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisUnexpectedFileIs_Text));
            }

            // From here on, the mode imports saved checksums and the manifest omits this path. A
            // managed manifest file cannot be marked unexpected, but it can still be removed.
            if (expected && rightPresent)
            {
                if (file.CurrentState?.FileRole != ArchiveFileRole.ManagedManifest)
                    choices.Add(ComparisonAction.MarkUnexpected);
                choices.Add(ComparisonAction.RemoveRight);
                return Decision("Unexpected", comparableExternal ? ComparisonAction.Review : ComparisonAction.Skip,
                    file.CurrentState?.FileRole == ArchiveFileRole.ManagedManifest
                        ? new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisIsAnArchive_Text)
                        : new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_MarkUnexpectedKeepsThe_Text));
            }

            // An expected location that is already missing may have its removal accepted; Review
            // is proposed only under comparable coverage.
            if (expected && file?.PresenceState == ArchiveWitness.Core.Domain.PresenceState.Missing)
            {
                choices.Add(ComparisonAction.AcceptManifestRemoval);
                return Decision("Unexpected", comparableExternal ? ComparisonAction.Review : ComparisonAction.Skip,
                    new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisExpectedFileIs_Text));
            }

            // The remaining records are not expected locations, so only removal of a present file
            // is offered, and Skip is proposed.
            if (rightPresent)
                choices.Add(ComparisonAction.RemoveRight);
            return Decision("Unexpected", ComparisonAction.Skip,
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheChecksumFileOmits_Text_Variant4));
        }

        // algorithmsCompared is true when at least one manifest algorithm has an active saved
        // reference. conflict is true when any shared algorithm's digests differ, compared
        // ignoring case, so "AB12" against a saved "ab12" agrees.
        var algorithmsCompared = file != null && source.Entries.Any(entry => file.ActiveReferences.ContainsKey(entry.Algorithm));
        var conflict = file != null && source.Entries.Any(entry => file.ActiveReferences.TryGetValue(entry.Algorithm, out var saved)
            && !string.Equals(saved, entry.Digest, StringComparison.OrdinalIgnoreCase));
        if (source.Mode == ManifestImportMode.ImportExternalResults)
        {
            choices.Add(ComparisonAction.RecordExternalObservation);
            // If the check time is before the accepted removal, the evidence predates it:
            // RecordExternalObservation is proposed without offering
            // RecordAndSaveManifestReference. For example, a removal accepted at 12:00 and a check
            // at 11:00 take the first branch.
            if (file == null && source.PreviousRemoval is { } removal)
            {
                if (source.CheckTimeUtc < removal.AcceptedAtUtc)
                    return Decision("Unexpected", ComparisonAction.RecordExternalObservation,
                        new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisCheckPredatesThe_Text));
                choices.Add(ComparisonAction.RecordAndSaveManifestReference);
                return Decision("Unexpected",
                    exactComparison ? ComparisonAction.Review : ComparisonAction.Skip,
                    new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThisPathWasPreviously_Text));
            }
            // RecordAndSaveManifestReference is withheld only when a record exists and its saved
            // references already cover a manifest algorithm without disagreement.
            if (file == null || !algorithmsCompared || conflict)
                choices.Add(ComparisonAction.RecordAndSaveManifestReference);

            if (file == null)
                return Decision("Unexpected", exactComparison ? ComparisonAction.Review : ComparisonAction.Skip,
                    new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_RecordingThisCheckCreates_Text));
            // A manifest that lists only algorithms with no saved reference gives "Not
            // established"; otherwise any conflict gives "Mismatch".
            var status = !algorithmsCompared ? "Not established" : conflict ? "Mismatch" : "Match";
            return Decision(status, ComparisonAction.RecordExternalObservation,
                file.LastVerifiedAtUtc is { } newerVerification && (newerVerification > source.CheckTimeUtc)
                    ? new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_RecordThisEarlierExternal_Text)
                    : new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheCheckTimeDetermines_Text));
        }

        // When importing saved checksums, a previously removed path with no record is sent for
        // review rather than recreated automatically.
        if (file == null && source.PreviousRemoval != null)
        {
            choices.Add(ComparisonAction.CreateExpectedMissing);
            return Decision("Missing - Previously removed", ComparisonAction.Review,
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_ThePathWasPreviously_Text));
        }

        // A listed path with no record proposes creating an expected-missing record only under
        // exact coverage.
        if (file == null)
        {
            choices.Add(ComparisonAction.CreateExpectedMissing);
            return Decision("Missing", exactComparison ? ComparisonAction.CreateExpectedMissing : ComparisonAction.Skip,
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_CreateAnExpectedMissing_Text));
        }

        choices.Add(ComparisonAction.SaveManifestReference);
        // MatchesAll needs every manifest entry to have an equal saved reference. If some
        // algorithms are unsaved but none disagree, the status is "New" and the manifest supplies
        // the missing references.
        if (MatchesAll(file.ActiveReferences))
            return Decision("Match", ComparisonAction.Skip, new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheSavedChecksumsAgree_Text));
        if (!conflict)
            return Decision("New", ComparisonAction.SaveManifestReference, new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheChecksumFileSupplies_Text));

        // For a conflict on content that was verified and accepted, saving is proposed only when
        // current evidence exists and matches every manifest digest; without that evidence, or on
        // any difference, Review is proposed.
        if (file.HasVerifiedAcceptedContent)
        {
            var currentMatches = file.HasCurrentContentEvidence && source.Entries.All(entry =>
                file.CurrentDigests.TryGetValue(entry.Algorithm, out var current)
                && string.Equals(current, entry.Digest, StringComparison.OrdinalIgnoreCase));
            if (!currentMatches)
                return Decision("Mismatch", ComparisonAction.Review,
                    new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_TheFileCurrentlyMatches_Text));
        }

        return Decision("Mismatch", ComparisonAction.SaveManifestReference,
            new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Evaluate_SavingTheseChecksumsRetains_Text));

        // Shared by the saved-reference and current-digest checks; a manifest entry whose
        // algorithm is absent from the dictionary counts as disagreement.
        bool MatchesAll(IReadOnlyDictionary<FileDigestAlgorithm, string> digests) => source.Entries.All(entry =>
            digests.TryGetValue(entry.Algorithm, out var digest)
            && string.Equals(digest, entry.Digest, StringComparison.OrdinalIgnoreCase));

        // Saved references and current digests are graded separately. Current digests count only
        // when current content evidence exists, so saved agreement without that evidence gives
        // "Partial - Saved Only". "Not checked" means no manifest algorithm appears in either
        // dictionary.
        string StatusFor(PeerCatalogFileSnapshot compared)
        {
            var savedAgrees = MatchesAll(compared.ActiveReferences);
            var currentAgrees = compared.HasCurrentContentEvidence && MatchesAll(compared.CurrentDigests);
            if (savedAgrees && currentAgrees) return "Match";
            if (savedAgrees) return "Partial - Saved Only";
            if (currentAgrees) return "Partial - Current Only";
            return source.Entries.All(entry => !compared.ActiveReferences.ContainsKey(entry.Algorithm)
                && !compared.CurrentDigests.ContainsKey(entry.Algorithm))
                ? "Not checked"
                : "Mismatch";
        }

        // Captures the choices list from the enclosing method, so a choice added after the call is
        // not reflected in a decision already returned.
        ManifestComparisonDecision Decision(string status, ComparisonAction action, OperationNotice reason) =>
            new(status, new ComparisonProposal(action, choices, reason));
    }

    /// <summary>
    /// Picks the action for an external-results command without user selection; other modes and a
    /// missing manifest give Skip. Rows with entries get RecordExternalObservation only when
    /// Evaluate offered it, which rules out the unprotected and conflict outcomes.
    /// </summary>
    public static ComparisonAction ExternalCommandAction(ComparisonRow row, bool recordMissing)
    {
        var source = row.Manifest;
        if (source?.Mode != ManifestImportMode.ImportExternalResults) return ComparisonAction.Skip;
        var proposal = Evaluate(row).Proposal;
        if (source.Entries.Count > 0)
            return proposal.Choices.Contains(ComparisonAction.RecordExternalObservation)
                ? ComparisonAction.RecordExternalObservation
                : ComparisonAction.Skip;

        // For rows without entries, a proposed RemoveUnexpectedRecord is kept whatever the value
        // of recordMissing.
        if (proposal.Action == ComparisonAction.RemoveUnexpectedRecord)
            return proposal.Action;
        // RecordMissing additionally needs the caller's flag, comparable coverage and Evaluate
        // having offered it; it applies even when Evaluate proposed Review for a still-present
        // file.
        return recordMissing && source.Coverage is ManifestCoverage.ExactMatch or ManifestCoverage.ArchiveSubset
            && proposal.Choices.Contains(ComparisonAction.RecordMissing)
            ? ComparisonAction.RecordMissing
            : ComparisonAction.Skip;
    }

    /// <summary>
    /// Requires a manifest on the row. An action outside the mode's list gets the generic notice,
    /// and "Review" and "Unprotected" reuse the decision's own reason. The switch arms with guards
    /// must stay ahead of the general arms for the same action, or their specific reasons would
    /// never be reached.
    /// </summary>
    public static OperationNotice ExplainUnavailable(ComparisonRow row, ComparisonAction action, ManifestComparisonDecision decision)
    {
        var source = row.Manifest!;
        if (!Actions(source.Mode).Contains(action) && action != ComparisonAction.CheckFile)
            return new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_ThisActionIsUnavailable_Text);
        if (decision.Status is "Review" or "Unprotected")
            return decision.Proposal.Notice;
        return action switch
        {
            ComparisonAction.SaveManifestReference when row.Right.File == null =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_ThereIsNoArchive_Text),
            ComparisonAction.CreateExpectedMissing when row.Right.File != null =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_ThisPathAlreadyHas_Text),
            ComparisonAction.SaveManifestReference or ComparisonAction.CreateExpectedMissing or ComparisonAction.RecordExternalObservation =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_TheChecksumFileHas_Text),
            ComparisonAction.RecordAndSaveManifestReference when source.Entries.Count == 0 =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_TheChecksumFileHas_Text),
            ComparisonAction.RecordAndSaveManifestReference when source.PreviousRemoval is { } removal
                && source.CheckTimeUtc < removal.AcceptedAtUtc =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_ThisCheckPredatesThe_Text),
            ComparisonAction.RecordAndSaveManifestReference =>
                new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_TheListedChecksumsAlready_Text),
            ComparisonAction.MarkUnexpected => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_MarkUnexpectedRequiresA_Text),
            ComparisonAction.RecordMissing => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_RecordMissingRequiresAn_Text),
            ComparisonAction.AcceptManifestRemoval => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_AcceptRemovalRequiresAn_Text),
            ComparisonAction.RemoveUnexpectedRecord => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_RemoveUnexpectedRecordRequires_Text),
            ComparisonAction.RemoveRight => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_RemovalRequiresAPresent_Text),
            ComparisonAction.CheckFile => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_CheckFilesRequiresA_Text),
            _ => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_ExplainUnavailable_ThisActionDoesNot_Text)
        };
    }

    /// <summary>
    /// Runs Evaluate again. When the asked action is the proposed one, its notice is returned;
    /// otherwise a fixed description for each action is returned, and an action value outside the
    /// switch throws.
    /// </summary>
    public static OperationNotice Explain(ComparisonRow row, ComparisonAction action)
    {
        var evaluated = Evaluate(row);
        if (action == evaluated.Proposal.Action)
            return evaluated.Proposal.Notice;
        // For a previously removed path with no record, RecordExternalObservation reuses the
        // decision's notice, which carries the predates or previously removed reason;
        // RecordAndSaveManifestReference gets its own explanation.
        if (row.Manifest?.PreviousRemoval is not null && row.Right.File == null)
        {
            if (action == ComparisonAction.RecordExternalObservation)
                return evaluated.Proposal.Notice;
            if (action == ComparisonAction.RecordAndSaveManifestReference)
                return new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_ThisPathWasPreviously_Text);
        }
        return action switch
        {
            ComparisonAction.Skip => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_LeaveThisFileAnd_Text),
            ComparisonAction.Review => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_LeaveThisFileUnchanged_Text),
            ComparisonAction.SaveManifestReference => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_SaveTheChecksumFile_Text),
            ComparisonAction.CreateExpectedMissing => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_CreateAnExpectedMissing_Text),
            ComparisonAction.RecordExternalObservation => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RecordTheExternalCheck_Text),
            ComparisonAction.RecordAndSaveManifestReference => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RecordTheExternalCheck_Text_Variant2),
            ComparisonAction.RecordMissing => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RecordThisExpectedLocation_Text),
            ComparisonAction.RemoveUnexpectedRecord => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RemoveThisUnexpectedFile_Text),
            ComparisonAction.AcceptManifestRemoval => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_AcceptThisAlreadyMissing_Text),
            ComparisonAction.MarkUnexpected => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RemoveThisLocationFrom_Text),
            ComparisonAction.RemoveRight => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_RemoveTheArchiveFile_Text),
            ComparisonAction.CheckFile => new OperationNotice(OperationReason.Comparison_ManifestComparisonPolicy_Explain_ReadThisArchiveFile_Text),
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
    }
}
