/*
 * Lets the user accept each selected file's observed location and save its checksums as approved,
 * choosing whether to reuse checksum evidence already calculated or to read the files again.
 * Candidates are split into those with reusable evidence and those needing a content read. After
 * one dialog decision, reusable files go to a single queued job that rechecks, adopts and approves
 * each record through the digest store. Files needing a read get one archive scan per archive. The
 * evidence-choice text picked in the dialog is carried into both paths, where it appears in
 * approval notes and in the evidence source.
 */
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Catalog store used to reload records inside the queued job; it must also implement
    /// IFileDigestStore or the command does nothing.
    /// </summary>
    private readonly ICatalogStore _catalogStore;
    private readonly IUserInteractionService _interaction;
    /// <summary>
    /// Clock that supplies the decision timestamps and the "now" used when formatting how old
    /// evidence is.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Job store behind the JobResultWriter, which records a per-file result for every record the
    /// queued job handles.
    /// </summary>
    private readonly IPersistentJobStore _jobStore;

    /// <summary>
    /// The RelayCommand attribute makes the toolkit generate a bindable command that wraps this
    /// async method.
    /// </summary>
    [RelayCommand]
    private async Task AcceptObservedLocationsAndChecksumsAsync()
    {
        // When the selection stands for every matching file rather than explicit rows, the work
        // goes to the filter-based path and none of the per-row logic below runs.
        if (HasAllMatchingSelection)
        {
            await AcceptMatchingFilesAsync(FileAcceptanceFilter.LocationsAndChecksums);
            return;
        }
        // Only rows that report they can accept a location and save a checksum are considered;
        // other selected rows are silently dropped.
        var candidates = GetActionSelection().Where(file => file.CanAcceptLocationAndSaveChecksum).ToArray();
        // Returns without feedback if nothing qualifies, if the action is not currently allowed,
        // or if the catalog store lacks digest support, since both paths below need the digest
        // store.
        if (candidates.Length == 0 || !CanAcceptObservedLocationsAndChecksumsNow ||
            _catalogStore is not IFileDigestStore digestStore) return;

        // Candidate id to evidence that can be reused without reading the file; rows with no such
        // evidence go to requiresRead.
        var reusable = new Dictionary<Guid, CompleteCalculatedEvidence>();
        var requiresRead = new List<FileRowViewModel>();
        foreach (var candidate in candidates)
        {
            // Runs before any job exists, so there is no job token and the lookup cannot be
            // cancelled.
            var evidence = await GetCompleteCurrentConfiguredEvidenceAsync(candidate.Record, digestStore, CancellationToken.None);
            if (evidence is null) requiresRead.Add(candidate);
            else reusable[candidate.Id] = evidence;
        }

        // Only the content-read confirmation can turn recovery mode on, so when any evidence is
        // reusable the scans below run with it off.
        var useRecoveryMode = false;
        // Default label for the no-evidence case; it is replaced if the user answers the evidence
        // dialog.
        var decisionEvidenceChoice = candidates.Length == 1
            ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadAcceptAndSave_Text
            : string.Format(CultureInfo.CurrentCulture, Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadAndAcceptFiles_Text, candidates.Length);
        if (reusable.Count > 0)
        {
            // Span of evidence ages shown in the multi-file summary, for example checks from two
            // and nine days ago give that range.
            DateTimeOffset oldest = reusable.Values.Min(evidence => evidence.ObservedAtUtc);
            DateTimeOffset newest = reusable.Values.Max(evidence => evidence.ObservedAtUtc);
            string message, detail;
            // A single file gets its path, check time, age and checksums spelled out; several
            // files get totals instead.
            if (candidates.Length == 1)
            {
                var evidence = reusable[candidates[0].Id];
                message = string.Format(CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptThisLocationAnd_summary,
                    candidates[0].PrimaryPath, FormatEvidenceTime(evidence.ObservedAtUtc), FormatEvidenceAge(evidence.ObservedAtUtc, _clock.UtcNow),
                    FormatEvidenceChecksums(evidence.Digests, inline: false));
                detail = string.Format(CultureInfo.CurrentCulture,
                    Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseLatestCheckPerforms_details,
                    evidence.ObservedAtUtc, candidates[0].Record.Size);
            }
            else
            {
            // The byte total covers every candidate, not only those with reusable evidence,
            // because files needing a read are processed by the same command.
            var bytes = candidates.Sum(candidate => candidate.Record.Size);
            message = string.Format(CultureInfo.CurrentCulture,
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptTheseLocationsAnd_summary,
                candidates.Length, DisplayFormatting.Bytes(bytes), reusable.Count, requiresRead.Count,
                FormatEvidenceTime(oldest), FormatEvidenceAge(oldest, _clock.UtcNow),
                FormatEvidenceTime(newest), FormatEvidenceAge(newest, _clock.UtcNow));
            detail = string.Format(CultureInfo.CurrentCulture,
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseAvailableChecksRead_details,
                candidates.Length, FormatReusableEvidence(candidates, reusable));
            }
            // Three outcomes: reuse what is available and read the rest, read every file again, or
            // cancel.
            var choice = await _interaction.ChooseChecksumEvidenceAsync(
                candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationAndSave_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationsAndSave_Text,
                new UserDialogContent(message, detail),
                candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseLatestCheck_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseAvailableChecksRead_Text,
                candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadFileAgain_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadEveryFileAgain_Text,
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_Cancel_Text);
            if (choice == ChecksumEvidenceChoice.Cancel) return;
            // Stores the label of the chosen button so notes written later name the decision the
            // user actually made.
            decisionEvidenceChoice = choice == ChecksumEvidenceChoice.ReadEveryFileAgain
                ? (candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadFileAgain_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadEveryFileAgain_Text)
                : (candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseLatestCheck_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UseAvailableChecksRead_Text);
            // Reading again discards all reusable evidence, so every candidate, including those
            // that already needed a read, is scanned and the queued job below is skipped.
            if (choice == ChecksumEvidenceChoice.ReadEveryFileAgain)
            {
                reusable.Clear();
                requiresRead = candidates.ToList();
            }
        }
        else
        {
            // No candidate has reusable evidence, so the only choice is to confirm a full content
            // read, which may also enable recovery mode.
            var bytes = candidates.Sum(candidate => candidate.Record.Size);
            var confirmation = await _interaction.ConfirmContentReadAsync(
                candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationAndSave_Text
                    : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationsAndSave_Text,
                new UserDialogContent(
                    candidates.Length == 1
                        ? string.Format(CultureInfo.CurrentCulture,
                            Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadThisFileAccept_Text,
                            candidates[0].PrimaryPath)
                        : string.Format(CultureInfo.CurrentCulture,
                            Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadTheseFilesAccept_Text,
                            candidates.Length, DisplayFormatting.Bytes(bytes)),
                    Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_IfAFreshRead_Text),
                candidates.Length == 1
                    ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadAcceptAndSave_Text
                    : string.Format(CultureInfo.CurrentCulture, Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_ReadAndAcceptFiles_Text, candidates.Length),
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_Cancel_Text);
            if (!confirmation.PrimarySelected) return;
            useRecoveryMode = confirmation.UseRecoveryMode;
        }
        // Captured now because the queued job runs later and reloads the view with the archive
        // selection and focused row as they were when the command ran.
        var archiveFilterId = SelectedArchive?.Id;
        var preserveAllArchives = SelectedArchive?.IsAllArchives == true;
        var firstId = candidates[0].Id;
        if (reusable.Count > 0)
        {
            var reusableIds = reusable.Keys.ToArray();
            // Keeps selection order, so affected[0] names the file in the single-file title and
            // the archive ids cover only files this job touches.
            var affected = candidates.Where(candidate => reusable.ContainsKey(candidate.Id)).ToArray();
            QueueOperation(
                reusableIds.Length == 1
                    ? string.Format(CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationAndSave_Text_Variant2,
                        affected[0].FileName)
                    : string.Format(CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationsAndSave_Text_Variant2,
                        reusableIds.Length),
                affected.Select(row => row.Record.ArchiveId).Distinct().ToArray(),
                OperationFacts.Inventory | OperationFacts.ContentHashes,
                OperationFacts.None,
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_RecheckingTheSelectedLocations_Text,
                async (job, token) =>
                {
                    // Writer for per-file results; the finally block disposes it even when the job
                    // fails or is cancelled.
                    var results = new JobResultWriter(_jobStore, job.Id);
                    try
                    {
                    var accepted = 0;
                    // Each id is rechecked at run time against the stored record, because the
                    // catalog may have changed between queuing and running.
                    foreach (var candidateId in reusableIds)
                    {
                        var record = await _catalogStore.GetFileAsync(candidateId, token);
                        // A missing record or one that no longer meets every acceptance condition
                        // is recorded as Unchanged, and the note falls back to the id when there
                        // is no path.
                        if (!CanAcceptObservedLocationAndChecksum(record))
                        {
                            job.RecordNote(string.Format(CultureInfo.CurrentCulture,
                                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_SkippedTheLocationOr_Text,
                                record?.RelativePath ?? candidateId.ToString("D")));
                            await results.AddAsync(record, candidateId,
                                JobResultCategory.Unchanged,
                                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_TheLocationOrRelationship_Text);
                            continue;
                        }
                        // Evidence is looked up again with the job token; if it is no longer
                        // complete and current, the file is skipped rather than approved on stale
                        // data.
                        var evidence = await GetCompleteCurrentConfiguredEvidenceAsync(record, digestStore, token);
                        if (evidence is null)
                        {
                            job.RecordNote(string.Format(CultureInfo.CurrentCulture,
                                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_SkippedTheCompleteCalculated_Text,
                                record.RelativePath));
                            await results.AddAsync(record, candidateId,
                                JobResultCategory.Unchanged,
                                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_TheCompleteCalculatedChecksum_Text);
                            continue;
                        }
                        // One timestamp is shared by the approval and the digest version so both
                        // record the same decision time.
                        var decisionAt = _clock.UtcNow;
                        // The path is read before the record is modified, so the notes and
                        // evidence source name the path that was accepted.
                        var acceptedPath = record.RelativePath;
                        record.AdoptLocationAsExpected(
                            Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UserAcceptedThisChecked_Text);
                        // Approval must come after location adoption and before the digest call,
                        // which takes the returned approval together with the reused digests.
                        var approval = record.ApproveCurrentContent(
                            decisionAt,
                            string.Format(CultureInfo.CurrentCulture,
                                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UserChoseUsedThe_Text,
                                decisionEvidenceChoice, evidence.ObservedAtUtc, acceptedPath, FormatEvidenceChecksums(evidence.Digests, inline: true)));
                        // Saves the reused digests as the accepted version, keeping the decision
                        // time apart from the original observation time and tagging the source
                        // with this job's id.
                        await digestStore.AcceptCalculatedDigestVersionAsync(record, approval, evidence.Digests,
                            decisionAt, evidence.ObservedAtUtc,
                            DigestEvidenceSource.ForJob(
                                string.Format(CultureInfo.CurrentCulture,
                                    Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_UserChoseAcceptedLocation_Text,
                                    decisionEvidenceChoice, acceptedPath, evidence.ObservedAtUtc),
                                job.Id), token);
                        job.RecordNote(string.Format(CultureInfo.CurrentCulture,
                            Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptedLocationAndSaved_Text,
                            acceptedPath, evidence.ObservedAtUtc, FormatEvidenceChecksums(evidence.Digests, inline: true)));
                        accepted++;
                        await results.AddAsync(record, candidateId,
                            JobResultCategory.Changed,
                            Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptedTheReviewedLocation_Text);
                    }
                    // The same plural suffix fills two slots; it is empty when exactly one file
                    // was accepted, so 1 gives singular wording and 0 or 3 give plural.
                    var result = string.Format(CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptedLocationAndSaved_result,
                        accepted, accepted == 1 ? string.Empty : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_S_Text,
                        accepted == 1 ? string.Empty : Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_S_Text);
                    // Reload happens before completion so the refreshed rows are in place when the
                    // result message is shown.
                    await ReloadArchivesAsync(archiveFilterId, preserveAllArchives, firstId, false, true);
                    job.Complete("COMPLETED", result);
                    StatusMessage = result;
                    }
                    finally
                    {
                        await results.DisposeAsync();
                    }
                },
                null,
                null,
                true,
                "legacy.in-session",
                1,
                "{}",
                null,
                CreateFileClaimDefinitions(
                    affected.Select(row => row.Record),
                    ResourceEffect.None | ResourceEffect.None |
                        ResourceEffect.None,
                    true,
                    false));
        }

        // One scan is queued per archive; for example, three files in two archives give two scans,
        // each limited by IncludedFileIds to its own files.
        foreach (var archiveGroup in requiresRead.GroupBy(file => file.Record.ArchiveId))
        {
            var archive = await GetArchiveAsync(archiveGroup.Key);
            var all = archiveGroup.ToArray();
            // Metadata-unchanged skipping is off so every included file is actually read, and
            // ReuseAcceptanceChecksums together with the choice label carries the user's decision
            // into the scan.
            var operationOptions = new ArchiveScanOptions(
                HashingOptions.Default,
                HashFiles: true,
                SkipFilesWhoseMetadataIsUnchanged: false,
                ApproveSuccessfulReads: false,
                ContentReadScope: ArchiveContentReadScope.AcceptObservedFilesWithChecksums,
                RecoveryMode: useRecoveryMode,
                IncludedFileIds: all.Select(file => file.Id).ToArray(),
                DecisionEvidenceChoice: decisionEvidenceChoice,
                ReuseAcceptanceChecksums: true);
            await RunArchiveOperationAsync(
                archive,
                operationOptions,
                all.Length == 1
                    ? string.Format(CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationAndSave_Text_Variant3,
                        all[0].FileName)
                    : string.Format(CultureInfo.CurrentCulture,
                        Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_AcceptLocationsAndSave_Text_Variant3,
                        all.Length));
        }
        // Counts queued operations: one for the reuse job if it exists plus one per distinct
        // archive needing a read, for example 1 + 2 = 3.
        var queued = (reusable.Count > 0 ? 1 : 0) + requiresRead.Select(file => file.Record.ArchiveId).Distinct().Count();
        StatusMessage = queued == 1
            ? Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_QueuedTheLocationAnd_Text
            : string.Format(CultureInfo.CurrentCulture,
                Text.Main_FileChecks.ObservedChecksumAcceptance_AcceptObservedLocationsAndChecksumsAsync_QueuedLocationAndChecksum_Text, queued);
    }

    /// <summary>
    /// A null record fails the pattern, so missing files are rejected. The record must be
    /// observed-only, content-protected, present, unique, have no pending relocation review, need
    /// current verification and already hold a digest.
    /// </summary>
    private static bool CanAcceptObservedLocationAndChecksum(FileIntegrityRecord? record)
        => record is { IsObservedOnly: true, IsContentProtected: true,
            PresenceState: PresenceState.Present, DuplicateState: DuplicateState.Unique,
            RelocationReviewState: RelocationReviewState.None or RelocationReviewState.Accepted,
            VerificationRequirement: VerificationRequirement.Current, CurrentDigest: not null };

    /// <summary>
    /// One line per candidate with reusable evidence, in selection order: path, observation time in
    /// round-trip "O" format, then inline checksums; candidates without evidence are left out.
    /// </summary>
    private static string FormatReusableEvidence(
        IEnumerable<FileRowViewModel> candidates,
        IReadOnlyDictionary<Guid, CompleteCalculatedEvidence> reusable)
        => string.Join(Environment.NewLine, candidates
            .Where(candidate => reusable.ContainsKey(candidate.Id))
            .Select(candidate => $"{candidate.PrimaryPath} — {reusable[candidate.Id].ObservedAtUtc:O} — " +
                FormatEvidenceChecksums(reusable[candidate.Id].Digests, inline: true)));
}
