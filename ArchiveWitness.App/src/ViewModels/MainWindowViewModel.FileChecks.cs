/*
 * Saves reference checksums for the selected files, either by reusing complete checksum evidence
 * already calculated for them or by reading their content again. When the selection covers every
 * matching file, the work is handed to ReadAllMatchingAsync instead. Otherwise the selection is
 * narrowed to files needing a reference, and each is sorted into a reuse set or a read list. The
 * user is then asked to reuse or re-read, or to confirm a read. Any reuse set becomes one queued
 * job that re-validates each file before accepting its digests, and the read list becomes one
 * archive scan per archive.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.Linq;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The toolkit attribute generates an async command property for this method, so the view binds
    /// to that command rather than calling the method.
    /// </summary>
    [RelayCommand]
    private async Task SaveSelectedChecksumsAsync()
    {
        // A selection covering all matching files takes the bulk path, which is told to save
        // missing checksums, and none of the per-file logic below runs.
        if (HasAllMatchingSelection)
        {
            await ReadAllMatchingAsync(saveMissingChecksums: true);
            return;
        }

        // Keeps only files that are present and whose archive content can be read now. This wider
        // set, not the candidates, is what the skipped-scope text describes.
        var artifacts = GetActionSelection()
            .Where(file => IsArchiveContentAvailable(file.Record.ArchiveId) &&
                           file.Record.PresenceState == PresenceState.Present)
            .ToArray();
        // If no candidate needs an expected reference, the command ends silently: no dialog, no
        // job, no status change.
        var candidates = artifacts.Where(NeedsExpectedReference).ToArray();
        if (candidates.Length == 0)
            return;
        // Built before the dialog branch so both the reuse prompt and the read confirmation can
        // append the same note.
        var scopeSkipText = DescribeSkippedContentScope(artifacts);

        // When the catalog store does not implement the digest interface, no evidence can be
        // reused, so every candidate goes to the read list and the confirmation branch runs.
        var digestStore = _catalogStore as IFileDigestStore;
        var reusable = new Dictionary<Guid, CompleteCalculatedEvidence>();
        var requiresRead = new List<FileRowViewModel>();
        // Lookups run one at a time and cannot be cancelled. A candidate without complete current
        // evidence falls into requiresRead.
        foreach (var candidate in candidates)
        {
            // Evidence found here only drives the dialog. The queued job looks it up again before
            // saving anything.
            var evidence = digestStore is null
                ? null
                : await GetCompleteCurrentConfiguredEvidenceAsync(candidate.Record, digestStore, CancellationToken.None);
            if (evidence is null)
                requiresRead.Add(candidate);
            else
                reusable[candidate.Id] = evidence;
        }

        // Recovery mode can only be switched on from the read confirmation below; after the reuse
        // dialog it stays false.
        var useRecoveryMode = false;
        // This label is stored with the saved digests as the user's decision. It keeps the plain
        // save wording unless the reuse dialog replaces it.
        var decisionEvidenceChoice = candidates.Length == 1
            ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text
            : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksums_Text;
        // The reuse dialog appears when at least one candidate has reusable evidence, even if
        // others still need a read.
        if (reusable.Count > 0)
        {
            // The oldest and newest observation times give the multi-file summary the range of
            // evidence ages being offered.
            var oldestEvidenceTime = reusable.Values.Min(evidence => evidence.ObservedAtUtc);
            var newestEvidenceTime = reusable.Values.Max(evidence => evidence.ObservedAtUtc);
            // For one file, the summary shows that file's own evidence. For several, it shows
            // total size, reused and unread counts, and the age range.
            var summary = candidates.Length == 1
                ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveThisFileS_summary,
                    candidates[0].PrimaryPath, FormatEvidenceTime(reusable[candidates[0].Id].ObservedAtUtc),
                    FormatEvidenceAge(reusable[candidates[0].Id].ObservedAtUtc, _clock.UtcNow),
                    FormatEvidenceChecksums(reusable[candidates[0].Id].Digests), scopeSkipText)
                : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveTheseFilesReference_summary,
                    candidates.Length, DisplayFormatting.Bytes(candidates.Sum(candidate => candidate.Record.Size)),
                    reusable.Count, requiresRead.Count,
                    FormatEvidenceTime(oldestEvidenceTime), FormatEvidenceAge(oldestEvidenceTime, _clock.UtcNow),
                    FormatEvidenceTime(newestEvidenceTime), FormatEvidenceAge(newestEvidenceTime, _clock.UtcNow), scopeSkipText);
            var details = candidates.Length == 1
                ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_TheLocationIsAlready_details,
                    reusable[candidates[0].Id].ObservedAtUtc, candidates[0].Record.Size)
                : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_TheseFilesLocationsAre_details,
                    candidates.Length, FormatReusableEvidence(candidates, reusable));
            // A three-way choice: reuse what exists and read the rest, read every file again, or
            // cancel.
            var evidenceChoice = await _interaction.ChooseChecksumEvidenceAsync(candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text_Variant2
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksums_Text_Variant2,
                new UserDialogContent(summary, details),
                candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UseLatestCheck_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UseAvailableChecksRead_Text,
                candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadFileAgain_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadEveryFileAgain_Text,
                Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_Cancel_Text);
            if (evidenceChoice == ChecksumEvidenceChoice.Cancel)
                return;
            // Records the wording of the button the user picked, matched to single or multiple
            // files, so audit notes and saved versions name the actual decision.
            decisionEvidenceChoice = evidenceChoice == ChecksumEvidenceChoice.ReadEveryFileAgain
                ? candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadFileAgain_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadEveryFileAgain_Text
                : candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UseLatestCheck_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UseAvailableChecksRead_Text;
            // Re-reading discards all reusable evidence and sends every candidate to the scan
            // path, so no reuse job is queued.
            if (evidenceChoice == ChecksumEvidenceChoice.ReadEveryFileAgain)
            {
                reusable.Clear();
                requiresRead = candidates.ToList();
            }
        }
        else
        {
            // Shown only when nothing can be reused. The byte total lets the user judge the size
            // of the read before confirming.
            var totalBytes = candidates.Sum(candidate => candidate.Record.Size);
            var confirmation = await _interaction.ConfirmContentReadAsync(candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksums_Text,
                new UserDialogContent(candidates.Length == 1
                        ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadFileCalculateAnd_Text, candidates[0].PrimaryPath, scopeSkipText)
                        : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_ReadFilesCalculateAnd_Text, candidates.Length, DisplayFormatting.Bytes(totalBytes), scopeSkipText),
                    Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_NoFileOrLocation_Text),
                candidates.Length == 1
                    ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text
                    : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksums_Text,
                Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_Cancel_Text);
            // Declining ends the command before anything is queued.
            if (!confirmation.PrimarySelected)
                return;
            useRecoveryMode = confirmation.UseRecoveryMode;
        }

        // The archive filter and first file id are captured now so the queued job reloads the view
        // as it was when the command ran.
        var archiveFilterId = SelectedArchive?.Id;
        var preserveAllArchives = SelectedArchive?.IsAllArchives == true;
        var firstId = candidates[0].Id;
        if (reusable.Count > 0)
        {
            // reusableIds drives the job loop in dictionary order, while selectedReusable keeps
            // selection order and supplies the label, archives and claims.
            var reusableIds = reusable.Keys.ToArray();
            var selectedReusable = candidates.Where(candidate => reusable.ContainsKey(candidate.Id)).ToArray();
            QueueOperation(
                reusableIds.Length == 1
                    ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text_Variant3, selectedReusable[0].FileName)
                    : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksumsForFiles_Text, reusableIds.Length),
                selectedReusable.Select(row => row.Record.ArchiveId).Distinct().ToArray(),
                OperationFacts.ContentHashes | OperationFacts.References,
                OperationFacts.PhysicalPaths,
                Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_RecheckingTheSelectedCalculated_Text,
                async (job, token) =>
                {
                    // Each file's outcome, skipped or completed, is written to the job's result
                    // store.
                    await using var results = new JobResultWriter(_jobStore, job.Id);
                    var accepted = 0;
                    foreach (var candidateId in reusableIds)
                    {
                        // The record is fetched again because it may have changed since queueing.
                        // A file that has disappeared, is not an expected protected location, is
                        // not present, or already has active digest references is skipped.
                        var record = await _catalogStore.GetFileAsync(candidateId, token);
                        var intentionalVersions = await digestStore!.GetActiveFileDigestReferencesAsync([candidateId], token);
                        if (record is null || !record.IsExpectedLocation || !record.IsContentProtected ||
                            record.PresenceState != PresenceState.Present || intentionalVersions.Count > 0)
                        {
                            job.RecordNote(string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SkippedTheExpectedLocation_Text, record?.RelativePath ?? candidateId.ToString("D")));
                            await results.AddAsync(record, candidateId, JobResultCategory.Skipped,
                                Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_TheExpectedLocationOr_Text);
                            continue;
                        }

                        // Evidence is checked again for the same reason. If it is no longer
                        // complete and current, the file is skipped rather than saved from stale
                        // data.
                        var evidence = await GetCompleteCurrentConfiguredEvidenceAsync(record, digestStore!, token);
                        if (evidence is null)
                        {
                            job.RecordNote(string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SkippedTheCompleteCalculated_Text, record.RelativePath));
                            await results.AddAsync(record, candidateId, JobResultCategory.Skipped,
                                Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_TheCompleteCalculatedChecksum_Text);
                            continue;
                        }

                        // One timestamp is shared by the content approval and the digest
                        // acceptance, so both entries agree.
                        var recordedAt = _clock.UtcNow;
                        var version = record.ApproveCurrentContent(recordedAt,
                            string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UserChoseUsedThe_Text, decisionEvidenceChoice, evidence.ObservedAtUtc, FormatEvidenceChecksums(evidence.Digests, inline: true)));
                        // The accepted digests keep their original observation time apart from the
                        // save time, and the source links them to this job.
                        await digestStore!.AcceptCalculatedDigestVersionAsync(
                            record,
                            version,
                            evidence.Digests,
                            recordedAt,
                            evidence.ObservedAtUtc,
                            DigestEvidenceSource.ForJob(string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_UserChoseAndSaved_Text, decisionEvidenceChoice, evidence.ObservedAtUtc), job.Id),
                            token);
                        job.RecordNote(string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SavedCompleteCalculatedEvidence_Text, record.RelativePath, evidence.ObservedAtUtc, FormatEvidenceChecksums(evidence.Digests, inline: true)));
                        accepted++;
                        await results.AddAsync(record, candidateId, JobResultCategory.Completed,
                            Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SavedTheReviewedComplete_Text);
                    }

                    // The suffix argument is empty when exactly one file was accepted and the
                    // plural text otherwise. For example, 3 accepted files take the plural text.
                    var result = string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SavedReferenceChecksumsFor_result, accepted, accepted == 1 ? string.Empty : Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_S_Text);
                    // Views are reloaded before the job is marked complete, so the refreshed rows
                    // are in place when completion is reported.
                    await ReloadArchivesAsync(archiveFilterId, preserveAllArchives, firstId, false, true);
                    job.Complete("COMPLETED", result);
                    StatusMessage = result;
                },
                null,
                null,
                true,
                "legacy.in-session",
                1,
                "{}",
                null,
                CreateFileClaimDefinitions(
                    selectedReusable.Select(row => row.Record),
                    ResourceEffect.UpdateMetadata | ResourceEffect.ReadContent,
                    true,
                    false),
                null,
                null,
                null,
                null);
        }

        // Files still needing a read get one scan operation per archive, each limited to that
        // archive's selected file ids.
        foreach (var group in requiresRead.GroupBy(file => file.Record.ArchiveId))
        {
            var archive = await GetArchiveAsync(group.Key);
            var files = group.ToArray();
            // Hashing is forced with no skipping of unchanged metadata, so every included file is
            // read. Successful reads are approved as references under the user's decision label.
            var options = new ArchiveScanOptions(
                Hashing: HashingOptions.Default,
                HashFiles: true,
                SkipFilesWhoseMetadataIsUnchanged: false,
                ApproveSuccessfulReads: true,
                ContentReadScope: ArchiveContentReadScope.CheckSelectedFiles,
                RecoveryMode: useRecoveryMode,
                IncludedFileIds: files.Select(file => file.Id).ToArray(),
                FileScopePolicy: null,
                InventoryChangeGuard: null,
                DecisionEvidenceChoice: decisionEvidenceChoice);
            await RunArchiveOperationAsync(archive, options,
                files.Length == 1
                    ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksum_Text_Variant4, files[0].FileName)
                    : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_SaveChecksumsForFiles_Text_Variant2, files.Length));
        }

        // The reuse job counts as one job however many archives its files span. Example: reused
        // files in archives A and B plus reads in B and C give 1 + 2 = 3.
        var reusedArchiveCount = reusable.Count > 0 ? 1 : 0;
        var readArchiveCount = requiresRead.Select(file => file.Record.ArchiveId).Distinct().Count();
        var queuedArchiveCount = reusedArchiveCount + readArchiveCount;
        // The wording for a single queued job differs from the counted form used for several.
        StatusMessage = queuedArchiveCount == 1
            ? Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_QueuedTheSaveChecksum_Text
            : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsAsync_QueuedSaveChecksumJobs_Text, queuedArchiveCount);
    }
}
