/*
 * Approves the current content of the selected file rows as their accepted reference checksums. If
 * the whole matching set is selected, the work goes to the filter-based bulk acceptance path.
 * Otherwise the candidates are split into files whose stored checksum evidence is complete and
 * files that must be read again. The user sees counts and byte totals and then either chooses
 * which evidence to use or confirms a read. Files with ready evidence are accepted in one queued
 * job, which checks each record again before it writes the accepted digest version. Files that
 * need a read are grouped by archive and scanned with the user's decision text attached.
 */
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The toolkit generates a bindable async command from this method, so the view never calls the
    /// method directly.
    /// </summary>
    [RelayCommand]
    private async Task ApproveBaselinesSelectedAsync()
    {
        // When the selection covers every matching file, acceptance is driven by a filter over
        // current versions instead of per-row evidence lookups and dialogs.
        if (HasAllMatchingSelection)
        {
            await AcceptMatchingFilesAsync(FileAcceptanceFilter.CurrentVersions);
            return;
        }

        // Only rows whose CanApprove is true take part. The method quietly returns if none remain,
        // if approval is not allowed now, or if the catalog store is not also an IFileDigestStore,
        // which is needed to read and write digest evidence.
        var candidates = GetActionSelection()
            .Where(static file => file.CanApprove)
            .ToArray();
        if (candidates.Length == 0 || !CanApproveSelectionNow || _catalogStore is not IFileDigestStore digestStore)
            return;

        // Keyed by row Id. This map decides which files can skip a content read and feeds the
        // dialogs. The queued job looks the evidence up again rather than trusting these values.
        var readyEvidence = new Dictionary<Guid, CompleteCalculatedEvidence>();
        var requiresRead = new List<FileRowViewModel>();
        foreach (var candidate in candidates)
        {
            // This lookup runs before any dialog and cannot be cancelled, so each candidate's
            // evidence is fetched in turn.
            var evidence = await GetCompleteCurrentConfiguredEvidenceAsync(
                candidate.Record,
                digestStore,
                CancellationToken.None);
            // A null result means the stored evidence does not cover every currently configured
            // checksum type, so the file must be read before it can be accepted.
            if (evidence is null)
                requiresRead.Add(candidate);
            else
                readyEvidence[candidate.Id] = evidence;
        }

        // Files with no approved digest are being accepted for the first time, and all the others
        // replace an existing baseline. For example, 5 candidates with 2 null ApprovedDigest
        // values give 2 first-time files and 3 previously accepted.
        var firstCurrentTypeCount = candidates.Count(
            static file => file.Record.ApprovedDigest is null);
        var previouslyAcceptedCount = candidates.Length - firstCurrentTypeCount;
        // Only files on the read path add to the byte total, since files with ready evidence are
        // not read again.
        var requiredReadBytes = requiresRead.Sum(static file => file.Record.Size);
        // A single file is named by its path in backticks. Several files are described by a
        // localized count.
        var subject = candidates.Length == 1
            ? $"`{candidates[0].PrimaryPath}`"
            : string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_SelectedFiles_Text,
                candidates.Length);
        // Each fact line gets a plural suffix: an empty string when the count is exactly 1, and
        // the suffix text for 0 or 2 and above. The last line also carries the formatted byte
        // total to be read.
        var facts = new List<string>
        {
            string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ChangedFileReplaceThe_Text,
                previouslyAcceptedCount,
                previouslyAcceptedCount == 1
                    ? string.Empty
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text),
            string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_FileWithoutSavedChecksums_Text,
                firstCurrentTypeCount,
                firstCurrentTypeCount == 1
                    ? string.Empty
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text),
            string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_FileHaveEveryConfigured_Text,
                readyEvidence.Count,
                readyEvidence.Count == 1
                    ? string.Empty
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text),
            string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_FileRequireOneComplete_Text,
                requiresRead.Count,
                requiresRead.Count == 1
                    ? string.Empty
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text,
                DisplayFormatting.Bytes(requiredReadBytes))
        };
        // The safety note gains the duplicate-review paragraph when any candidate's duplicate
        // state is Unauthorized.
        var safety = Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ForEachAcceptedFile_safety;
        if (candidates.Any(static file => file.Record.DuplicateState == DuplicateState.Unauthorized))
            safety += Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_DuplicateReviewIsSeparate_safety;
        // The main prompt text uses the format that mentions read count and bytes only when at
        // least one file needs reading. The details hold the fact lines, a blank line, and the
        // safety note. This prompt is shown only on the branch with no ready evidence.
        var prompt = new UserDialogContent(
            requiresRead.Count > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptTheCurrentContent_Text,
                    subject,
                    previouslyAcceptedCount,
                    previouslyAcceptedCount == 1
                        ? string.Empty
                        : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text,
                    firstCurrentTypeCount,
                    firstCurrentTypeCount == 1
                        ? string.Empty
                        : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text,
                    requiresRead.Count,
                    requiresRead.Count == 1
                        ? string.Empty
                        : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text,
                    DisplayFormatting.Bytes(requiredReadBytes))
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptTheCurrentContent_Text_Variant2,
                    subject,
                    previouslyAcceptedCount,
                    previouslyAcceptedCount == 1
                        ? string.Empty
                        : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text,
                    firstCurrentTypeCount,
                    firstCurrentTypeCount == 1
                        ? string.Empty
                        : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text),
            string.Join(Environment.NewLine, facts) + "\n\n" + safety);
        // Recovery mode can only be turned on from the read-confirmation dialog, so it stays false
        // when the evidence-choice dialog is used.
        var useRecoveryMode = false;
        // This label is written into each acceptance reason as the user's decision. It starts as
        // the read-and-accept wording and is replaced by the clicked button's label when the
        // evidence dialog is shown.
        var decisionEvidenceChoice = candidates.Length == 1
            ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadAndAcceptVersion_Text
            : string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptVersionsAfterRequired_Text,
                candidates.Length);

        // If any file has ready evidence, the user chooses between using it and reading again.
        // Otherwise the user only confirms a content read.
        if (readyEvidence.Count > 0)
        {
            // The oldest and newest observation times bound the evidence age range shown in the
            // multi-file summary.
            var oldest = readyEvidence.Values.Min(
                static evidence => evidence.ObservedAtUtc);
            var newest = readyEvidence.Values.Max(
                static evidence => evidence.ObservedAtUtc);
            // In the single-file case the one candidate must be in readyEvidence, because the map
            // is not empty, so indexing by its Id cannot fail. Its age is measured against the
            // injected clock's current time.
            var summary = candidates.Length == 1
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptThisCheckedVersion_evidenceSummary,
                    candidates[0].PrimaryPath,
                    FormatEvidenceTime(readyEvidence[candidates[0].Id].ObservedAtUtc),
                    FormatEvidenceAge(
                        readyEvidence[candidates[0].Id].ObservedAtUtc,
                        _clock.UtcNow),
                    FormatEvidenceChecksums(
                        readyEvidence[candidates[0].Id].Digests,
                        inline: false))
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ChooseTheEvidenceFor_evidenceSummary,
                    candidates.Length,
                    readyEvidence.Count,
                    requiresRead.Count,
                    FormatEvidenceTime(oldest),
                    FormatEvidenceAge(oldest, _clock.UtcNow),
                    FormatEvidenceTime(newest),
                    FormatEvidenceAge(newest, _clock.UtcNow));
            // The multi-file details list one line per file with ready evidence, in selection
            // order: path, round-trip ("O") timestamp, and inline checksums. The fact lines and
            // safety note follow.
            var evidenceDetails = candidates.Length == 1
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseLatestCheckPerforms_evidenceDetails,
                    readyEvidence[candidates[0].Id].ObservedAtUtc,
                    candidates[0].Record.Size,
                    safety)
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseAvailableChecksRead_evidenceDetails,
                    string.Join(
                        Environment.NewLine,
                        candidates
                            .Where(candidate => readyEvidence.ContainsKey(candidate.Id))
                            .Select(candidate =>
                                $"{candidate.PrimaryPath} — {readyEvidence[candidate.Id].ObservedAtUtc:O} — {FormatEvidenceChecksums(readyEvidence[candidate.Id].Digests, inline: true)}")),
                    string.Join(Environment.NewLine, facts),
                    safety);
            // This three-way dialog returns use existing checks, read every file again, or cancel.
            // Its button labels change between the single-file and multi-file wording.
            var choice = await _interaction.ChooseChecksumEvidenceAsync(
                candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersion_Text
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersions_Text,
                new UserDialogContent(
                    summary,
                    evidenceDetails),
                candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseLatestCheck_Text
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseAvailableChecksRead_Text,
                candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadFileAgain_Text
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadEveryFileAgain_Text,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_Cancel_Text);
            // Cancelling here returns before any job or scan is queued.
            if (choice == ChecksumEvidenceChoice.Cancel)
                return;
            // The recorded decision text is taken from the label of the button actually chosen, so
            // the stored reason matches what the user clicked.
            decisionEvidenceChoice = choice == ChecksumEvidenceChoice.ReadEveryFileAgain
                ? candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadFileAgain_Text
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadEveryFileAgain_Text
                : candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseLatestCheck_Text
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UseAvailableChecksRead_Text;
            // Reading again drops all ready evidence and sends every candidate down the read path.
            // The ready-evidence job below is then skipped entirely.
            if (choice == ChecksumEvidenceChoice.ReadEveryFileAgain)
            {
                readyEvidence.Clear();
                requiresRead = candidates.ToList();
            }
        }
        else
        {
            // With no usable evidence, every candidate is read. The confirmation can also carry a
            // recovery-mode flag for the scans.
            var confirmation = await _interaction.ConfirmContentReadAsync(
                candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersion_Text_Variant2
                    : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersions_Text_Variant2,
                prompt,
                candidates.Length == 1
                    ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadAndAcceptVersion_Text
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptVersions_Text,
                        candidates.Length),
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_Cancel_Text);
            if (!confirmation.PrimarySelected)
                return;
            useRecoveryMode = confirmation.UseRecoveryMode;
        }
        // The archive filter and the all-archives flag are captured now, so the job's reload
        // restores this view even if the selection changes while it runs.
        var archiveFilterId = SelectedArchive?.Id;
        var preserveAllArchives = SelectedArchive?.IsAllArchives == true;
        // The first candidate's Id is passed to the reload as the row to keep in focus.
        var firstId = candidates[0].Id;

        if (readyEvidence.Count > 0)
        {
            // The job iterates this snapshot of Ids, not the row view models, which may be
            // replaced by a reload.
            var readyIds = readyEvidence.Keys.ToArray();
            var readyCandidates = candidates
                .Where(candidate => readyEvidence.ContainsKey(candidate.Id))
                .ToArray();
            // The distinct archive Ids touched by the job are handed to QueueOperation with the
            // job description.
            var readyArchiveIds = readyCandidates
                .Select(static candidate => candidate.Record.ArchiveId)
                .Distinct()
                .ToArray();
            // One job covers every ready file across all archives. Its title names the file when
            // there is exactly one and shows a count otherwise.
            QueueOperation(
                readyIds.Length == 1
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersion_Text_Variant3,
                        readyCandidates[0].FileName)
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptCurrentVersions_Text_Variant3,
                        readyIds.Length),
                readyArchiveIds,
                OperationFacts.PhysicalPaths | OperationFacts.None,
                OperationFacts.References | OperationFacts.References,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_RecheckingTheSelectedCalculated_Text,
                async (job, token) =>
                {
                    // The result writer is bound to this job's Id and disposed asynchronously when
                    // the lambda ends.
                    await using var results = new JobResultWriter(_jobStore, job.Id);
                    var accepted = 0;
                    foreach (var candidateId in readyIds)
                    {
                        // The record is fetched again inside the job because it may have changed
                        // since the dialog. A missing record or one without a current digest is
                        // recorded as skipped, not accepted.
                        var record = await _catalogStore.GetFileAsync(candidateId, token);
                        if (record?.CurrentDigest is null)
                        {
                            await results.AddAsync(
                                record,
                                candidateId,
                                JobResultCategory.Skipped,
                                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_TheCalculatedChecksumWas_Text);
                            continue;
                        }

                        // Evidence is checked again with the job's token. If it is no longer
                        // complete for the configured types, the file is skipped with a job note
                        // instead of being accepted on stale data.
                        var currentEvidence = await GetCompleteCurrentConfiguredEvidenceAsync(
                            record,
                            digestStore,
                            token);
                        if (currentEvidence is null)
                        {
                            job.RecordNote(string.Format(
                                CultureInfo.CurrentCulture,
                                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_SkippedTheCurrentConfigured_Text,
                                record.RelativePath));
                            await results.AddAsync(
                                record,
                                candidateId,
                                JobResultCategory.Skipped,
                                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_TheConfiguredChecksumEvidence_Text);
                            continue;
                        }

                        // One timestamp is used for both the record change and the stored digest
                        // version, so the two carry the same acceptance time.
                        var acceptedAtUtc = _clock.UtcNow;
                        // The change returned by ApproveCurrentContent is passed straight into the
                        // digest store together with the evidence digests. The reason string
                        // embeds the decision label, the evidence time, and the inline checksums.
                        var change = record.ApproveCurrentContent(
                            acceptedAtUtc,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UserChoseAndUsed_Text,
                                decisionEvidenceChoice,
                                currentEvidence.ObservedAtUtc,
                                FormatEvidenceChecksums(currentEvidence.Digests, inline: true)));
                        // The evidence source names the decision and observation time and is tied
                        // to this job's Id, so the accepted version can be traced back to the job.
                        await digestStore.AcceptCalculatedDigestVersionAsync(
                            record,
                            change,
                            currentEvidence.Digests,
                            acceptedAtUtc,
                            currentEvidence.ObservedAtUtc,
                            DigestEvidenceSource.ForJob(
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UserChoseAndAccepted_Text,
                                    decisionEvidenceChoice,
                                    currentEvidence.ObservedAtUtc),
                                job.Id),
                            token);
                        job.RecordNote(string.Format(
                            CultureInfo.CurrentCulture,
                            Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_UsedCompleteCalculatedEvidence_Text,
                            record.RelativePath,
                            currentEvidence.ObservedAtUtc,
                            FormatEvidenceChecksums(currentEvidence.Digests, inline: true)));
                        // Only accepted files are counted, so skipped files never inflate the
                        // completion message.
                        accepted++;
                        await results.AddAsync(
                            record,
                            candidateId,
                            JobResultCategory.Changed,
                            Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_CurrentVersionAcceptedUsing_Text);
                    }

                    // The completion message uses the same plural rule as the dialog: no suffix
                    // only when exactly one file was accepted.
                    var message = string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_AcceptedCurrentVersionWithout_message,
                        accepted,
                        accepted == 1
                            ? string.Empty
                            : Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_S_Text);
                    // Archives are reloaded once, after the loop, using the filter, all-archives
                    // flag, and focus row captured before queuing.
                    await ReloadArchivesAsync(
                        archiveFilterId,
                        preserveAllArchives,
                        firstId,
                        false,
                        true);
                    // The job is marked complete before the status bar message is replaced. This
                    // overwrites the "queued" message set at the end of the method.
                    job.Complete("COMPLETED", message);
                    StatusMessage = message;
                },
                claimDefinitions: CreateFileClaimDefinitions(
                    readyCandidates.Select(static candidate => candidate.Record),
                    ResourceEffect.UpdateReferenceChecksum | ResourceEffect.None,
                    true,
                    false));
        }

        // Files needing a read are grouped by ArchiveId, and each archive gets its own scan
        // operation restricted to its selected files.
        foreach (var archiveGroup in requiresRead.GroupBy(static file => file.Record.ArchiveId))
        {
            var archive = await GetArchiveAsync(archiveGroup.Key);
            var selected = archiveGroup.ToArray();
            // Metadata-based skipping is turned off so every included file is actually hashed. The
            // scan is limited to these file Ids and carries the recovery flag and the decision
            // label into the acceptance scope.
            var options = new ArchiveScanOptions(
                HashingOptions.Default,
                HashFiles: true,
                SkipFilesWhoseMetadataIsUnchanged: false,
                ApproveSuccessfulReads: false,
                ContentReadScope: ArchiveContentReadScope.AcceptCurrentVersions,
                RecoveryMode: useRecoveryMode,
                IncludedFileIds: [.. selected.Select(static file => file.Id)],
                DecisionEvidenceChoice: decisionEvidenceChoice);
            // Each archive's operation is awaited in turn. Its title names the file when the group
            // has one member and shows a count otherwise.
            await RunArchiveOperationAsync(
                archive,
                options,
                selected.Length == 1
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadAndAcceptCurrent_Text,
                        selected[0].FileName)
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_ReadAndAcceptCurrent_Text_Variant2,
                        selected.Length));
        }

        // The ready-evidence job counts as one operation however many archives it spans, and each
        // distinct archive on the read path adds one. For example, ready files in 2 archives plus
        // reads in 3 archives give 4.
        var queuedArchiveCount = (readyEvidence.Count > 0 ? 1 : 0) +
            requiresRead
                .Select(static file => file.Record.ArchiveId)
                .Distinct()
                .Count();
        // Exactly one queued operation gets fixed wording, and any other count is formatted into
        // the plural message.
        StatusMessage = queuedArchiveCount == 1
            ? Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_QueuedTheChangedVersion_Text
            : string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_FileChecks.BaselineApproval_ApproveBaselinesSelectedAsync_QueuedChangedVersionAcceptance_Text,
                queuedArchiveCount);
    }
}
