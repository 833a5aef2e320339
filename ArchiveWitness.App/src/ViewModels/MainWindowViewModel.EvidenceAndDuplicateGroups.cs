/*
 * Shows the stored evidence used when approving a baseline, and runs the command that accepts
 * selected duplicate groups as intended copies. The evidence lookup resolves the archive's
 * effective settings, reads the file's stored digest observations and asks
 * CalculatedEvidencePolicy for a complete read over the configured algorithms. Small formatters
 * turn evidence times, ages and digests into localized text. The duplicate command checks each
 * selected group's members, stops if any group has fewer than two eligible copies, and asks for
 * confirmation. It then queues a job that checks the groups again, accepts each one through an
 * atomic store call or a per-file fallback, reloads the archives and records per-file results.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppTextResources = ArchiveWitness.App.Text;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// The result is whatever CalculatedEvidencePolicy.FindCompleteRead returns for the record's
    /// stored observations, judged against the algorithms the archive's current effective digest
    /// policy lists, so the null case is decided by that policy.
    /// </summary>
    private async Task<CompleteCalculatedEvidence?> GetCompleteCurrentConfiguredEvidenceAsync(
        FileIntegrityRecord record,
        IFileDigestStore digestStore,
        CancellationToken cancellationToken)
    {
        ArchiveCatalog? archive = await GetArchiveAsync(record.ArchiveId);
        EffectiveArchiveSettings effective = await _archiveSettingsResolver.ResolveAsync(
            archive,
            false,
            cancellationToken);
        // The configured algorithm set is copied into an array once, and the policy check uses
        // that copy.
        FileDigestAlgorithm[] configuredAlgorithms = effective.DigestPolicy.AllAlgorithms.ToArray();
        IReadOnlyList<FileDigestObservation> observations = await digestStore.GetFileDigestObservationsAsync(
            record.Id,
            cancellationToken);
        return CalculatedEvidencePolicy.FindCompleteRead(record, observations, configuredAlgorithms);
    }

    /// <summary>
    /// The timestamp is converted to the machine's local time before formatting, so the same
    /// evidence can show a different clock time on another machine.
    /// </summary>
    private static string FormatEvidenceTime(DateTimeOffset observedAtUtc)
        => string.Format(
            CultureInfo.CurrentCulture,
            AppTextResources
                .Main_FileChecks.BaselineApproval_FormatEvidenceTime_Local_Text,
            observedAtUtc.ToLocalTime());

    /// <summary>
    /// Picks the coarsest unit that fits: under a minute, minutes below one hour, hours below one
    /// day, otherwise whole days, always rounded down.
    /// </summary>
    private static string FormatEvidenceAge(DateTimeOffset observedAtUtc, DateTimeOffset nowUtc)
    {
        TimeSpan age = nowUtc - observedAtUtc;
        // A negative age means the observation is stamped later than nowUtc. This happens when
        // clocks disagree, and it is shown as "just now" rather than as a negative number.
        if (age < TimeSpan.Zero)
        {
            return AppTextResources
                .Main_FileChecks
                .BaselineApproval_FormatEvidenceAge_RecordedJustNow_Text;
        }
        // For example, 59.9 seconds stays in this branch. 60 seconds moves on to the minute
        // branch.
        if (age.TotalMinutes < 1)
        {
            return AppTextResources
                .Main_FileChecks
                .BaselineApproval_FormatEvidenceAge_LessThanAMinute_Text;
        }
        if (age.TotalHours < 1)
        {
            // Math.Floor truncates, so 125 seconds gives TotalMinutes 2.08 and reads as 2 minutes
            // with the plural suffix. The earlier branch already takes anything under a minute, so
            // the floor is at least 1 here.
            int minutes = Math.Max(1, (int)Math.Floor(age.TotalMinutes));
            return string.Format(
                CultureInfo.CurrentCulture,
                AppTextResources
                    .Main_FileChecks
                    .BaselineApproval_FormatEvidenceAge_MinuteAgo_Text,
                minutes,
                minutes == 1
                    ? string.Empty
                    : AppTextResources
                        .Main_FileChecks
                        .BaselineApproval_FormatEvidenceAge_S_Text);
        }
        if (age.TotalDays < 1)
        {
            // An age of 90 minutes has TotalHours 1.5, which floors to 1 and uses the empty
            // suffix, so it reads as one hour.
            int hours = Math.Max(1, (int)Math.Floor(age.TotalHours));
            return string.Format(
                CultureInfo.CurrentCulture,
                AppTextResources
                    .Main_FileChecks
                    .BaselineApproval_FormatEvidenceAge_HourAgo_Text,
                hours,
                hours == 1
                    ? string.Empty
                    : AppTextResources
                        .Main_FileChecks
                        .BaselineApproval_FormatEvidenceAge_S_Text);
        }
        // Anything of one day or more ends here. For example, 3.9 days reads as 3 days.
        int days = Math.Max(1, (int)Math.Floor(age.TotalDays));
        return string.Format(
            CultureInfo.CurrentCulture,
            AppTextResources
                .Main_FileChecks.BaselineApproval_FormatEvidenceAge_DayAgo_Text,
            days,
            days == 1
                ? string.Empty
                : AppTextResources
                    .Main_FileChecks.BaselineApproval_FormatEvidenceAge_S_Text);
    }

    /// <summary>
    /// Writes each digest as its algorithm name, a space and its value, in list order. Entries are
    /// joined with "; " when inline and with newlines otherwise, and an empty list gives an empty
    /// string.
    /// </summary>
    private static string FormatEvidenceChecksums(
        IReadOnlyList<FileDigestValue> digests,
        bool inline = false)
    {
        IEnumerable<string> lines = digests.Select(value => FormatAlgorithm(value.Algorithm) + " " + value.Value);
        return inline ? string.Join("; ", lines) : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The toolkit generates AcceptSelectedDuplicateGroupsCommand from this method, dropping the
    /// Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task AcceptSelectedDuplicateGroupsAsync()
    {
        IReadOnlyList<SelectedDuplicateGroup> groups = GetSelectedDuplicateGroups();
        // With nothing selected, or when the enable flag is off, the command returns without any
        // message.
        if (groups.Count == 0 || !CanAcceptSelectedDuplicateGroupsNow)
        {
            return;
        }

        // Accepting duplicates needs the catalog store to also implement
        // IArchiveDuplicateCatalogStore. The cast result, duplicateStore, is used later by the
        // queued job's fallback path.
        if (_catalogStore is not IArchiveDuplicateCatalogStore duplicateStore)
        {
            await _interaction.ShowMessageAsync(
                AppTextResources
                    .Main_FileInspector
                    .SelectionContext_AcceptSelectedDuplicateGroupsAsync_DuplicateAcceptanceUnavailable_Text,
                AppTextResources
                    .Main_FileInspector
                    .SelectionContext_AcceptSelectedDuplicateGroupsAsync_DuplicateDecisionsAreNot_Text);
            return;
        }

        var previews = new List<SelectedDuplicatePreview>();
        foreach (SelectedDuplicateGroup group in groups)
        {
            // Limit is int.MaxValue so no group member is dropped by a result cap. This
            // confirmation-time check runs with CancellationToken.None and cannot be cancelled.
            IReadOnlyList<FileIntegrityRecord> files = await _catalogStore.SearchFilesAsync(new FileSearchQuery(
                Text: group.Digest.Value,
                ArchiveId: group.ArchiveId,
                ChecksumState: null,
                MediaState: null,
                DuplicateState: null,
                Limit: int.MaxValue),
                CancellationToken.None);
            // Text search on the digest value can match other files, so every candidate is
            // rechecked here: same archive, present, same current digest, a current verification,
            // and checksum state Match or BaselineCreated, as the enable check and the store ask.
            var members = files.Where(file =>
                    file.ArchiveId == group.ArchiveId &&
                    file.PresenceState == PresenceState.Present &&
                    file.CurrentDigest == group.Digest &&
                    file.VerificationRequirement == VerificationRequirement.Current &&
                    file.ChecksumState is ChecksumState.Match or ChecksumState.BaselineCreated)
                .ToArray();
            // Each preview keeps the members seen before confirmation. These members later build
            // the job's file claims and the Skipped results.
            previews.Add(new SelectedDuplicatePreview(group, members));
        }

        // Only groups that still have at least two present copies with a current, matching or
        // baseline checksum can be accepted together. The first group that has fewer stops the
        // whole command before the confirmation is shown.
        var changingAcceptedState = previews.FirstOrDefault(preview => preview.Members.Count < 2);
        if (changingAcceptedState is not null)
        {
            await _interaction.ShowMessageAsync(
                AppTextResources
                    .Main_FileInspector
                    .SelectionContext_AcceptSelectedDuplicateGroupsAsync_CheckTheDuplicateCopies_Text,
                string.Format(
                    CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_NoLongerHasAt_Text,
                    changingAcceptedState.Group.ArchiveName));
            return;
        }

        // Counts distinct archives for the dialog. For example, three groups spread over two
        // archives give "3 groups" and "2 locations", both with the plural suffix.
        int locations = groups.Select(group => group.ArchiveId).Distinct().Count();
        string plural = groups.Count == 1 ? string.Empty : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_S_Text;
        string locationsPlural = locations == 1 ? string.Empty : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_S_Text;
        var confirmation = new UserDialogContent(
            string.Format(
                CultureInfo.CurrentCulture,
                AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptTheseDuplicateCopies_Text,
                groups.Count,
                plural,
                locations,
                locationsPlural),
            AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_TheThreeDecisionsAre_Text);
        // The dialog title and accept button switch between singular and plural text by group
        // count. Cancelling returns before anything is queued, so nothing changes.
        if (!await _interaction.ConfirmAsync(
                groups.Count == 1 ? AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptThisDuplicateGroup_Text : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptTheseDuplicateGroups_Text,
                confirmation,
                groups.Count == 1 ? AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptDuplicateGroup_Text : string.Format(
                    CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptGroups_Text, groups.Count),
                AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_Cancel_Text))
        {
            return;
        }

        // The current archive filter is captured now, so the reload after the job restores the
        // same view even if the selection changes while the job runs.
        Guid? archiveFilterId = SelectedArchive?.Id;
        bool preserveAllArchives = SelectedArchive?.IsAllArchives == true;
        // The previews are copied to an array so the job works on a fixed list. The same array
        // supplies the members for the claim definitions, which declare metadata updates and
        // physical writes and include duplicate groups.
        var capturedPreviews = previews.ToArray();
        Guid[] archiveIds = groups.Select(group => group.ArchiveId).Distinct().ToArray();
        QueueOperation(
            groups.Count == 1 ? AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptDuplicateGroup_Text : string.Format(
                CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptDuplicateGroups_Text, groups.Count),
            archiveIds,
            OperationFacts.References
                | OperationFacts.LocationFindings
                | OperationFacts.ContentHashes,
            OperationFacts.LocationFindings
                | OperationFacts.Inventory,
            AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_RecheckingTheSelectedDuplicate_Text,
            async (job, token) =>
            {
                // The result writer is disposed in the finally block, so it is released even when
                // a step throws or the token cancels.
                var results = new JobResultWriter(_jobStore, job.Id);
                try
                {
                    // These totals feed only the summary text built after the loop.
                    int locationsAccepted = 0, referencesCreated = 0, acceptedGroups = 0;
                    foreach (SelectedDuplicatePreview preview in capturedPreviews)
                    {
                        // The search and eligibility filter are repeated with the job's token,
                        // because files may have changed between confirmation and the job's start.
                        IReadOnlyList<FileIntegrityRecord> files = await _catalogStore.SearchFilesAsync(new FileSearchQuery(
                            Text: preview.Group.Digest.Value,
                            ArchiveId: preview.Group.ArchiveId,
                            ChecksumState: null,
                            MediaState: null,
                            DuplicateState: null,
                            Limit: int.MaxValue),
                            token);
                        var matching = files.Where(file =>
                                file.ArchiveId == preview.Group.ArchiveId &&
                                file.PresenceState == PresenceState.Present &&
                                file.CurrentDigest == preview.Group.Digest &&
                                file.VerificationRequirement == VerificationRequirement.Current &&
                                file.ChecksumState is ChecksumState.Match or ChecksumState.BaselineCreated)
                            .ToArray();
                        // The group is skipped and the job goes on to the next one. Skipped
                        // results are written for the members seen at confirmation time, not for
                        // the current matches, since the current matches may now be empty.
                        if (matching.Length < 2)
                        {
                            job.RecordNote(string.Format(
                                CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_SkippedFewerThanTwo_Text,
                                preview.Group.Digest.Value));
                            foreach (var member in preview.Members)
                            {
                                await results.AddAsync(
                                    member, member.Id, JobResultCategory.Skipped,
                                    AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_FewerThanTwoEligible_Text);
                            }
                            continue;
                        }

                        // When the store supports atomic acceptance, the whole group is handled in
                        // one store call. The store's reported counts of new expected locations
                        // and new saved checksum sets are added to the totals.
                        if (_catalogStore is IAtomicDuplicateAcceptanceStore atomicDuplicateStore)
                        {
                            DuplicateGroupAcceptanceResult acceptance = await atomicDuplicateStore.AcceptDuplicateGroupAsync(
                                preview.Group.ArchiveId,
                                preview.Group.Digest,
                                _clock.UtcNow,
                                DigestEvidenceSource.ForJob(AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedFromAFile_Text, job.Id),
                                token);
                            locationsAccepted += acceptance.NewExpectedLocations;
                            referencesCreated += acceptance.NewSavedChecksumSets;
                            acceptedGroups++;
                            job.RecordNote(string.Format(
                                CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedDuplicateCopiesTogether_Text,
                                acceptance.AcceptedMembers,
                                acceptance.NewExpectedLocations,
                                acceptance.NewSavedChecksumSets));
                            foreach (var member in matching)
                            {
                                await results.AddAsync(
                                    member, member.Id, JobResultCategory.Completed, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedAsAnIntentional_Text);
                            }
                            // This continue keeps the per-file fallback below from running a
                            // second time on a group the atomic store already accepted.
                            continue;
                        }

                        // Fallback path: each observed-only member has its location adopted as
                        // expected and its current content approved, and the approval is saved one
                        // file at a time. Each one adds one location and one reference to the
                        // totals. The VerificationRequirement test repeats a condition the filter
                        // above already applied.
                        foreach (FileIntegrityRecord? legacyMember in matching.Where(file => file.IsObservedOnly &&
                                     file.VerificationRequirement == VerificationRequirement.Current))
                        {
                            legacyMember.AdoptLocationAsExpected(AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_HashedDuplicateAcceptedAs_Text);
                            ApprovedVersionChange approval = legacyMember.ApproveCurrentContent(
                                _clock.UtcNow, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedAFoundDuplicate_Text);
                            await _catalogStore.ApproveFileAsync(legacyMember, approval, token);
                            locationsAccepted++;
                            referencesCreated++;
                        }
                        // After any per-file approvals, the group as a whole is authorized through
                        // the duplicate store taken from the earlier type check. This happens even
                        // when no member was observed-only.
                        await duplicateStore.AuthorizeDuplicateGroupAsync(
                            preview.Group.ArchiveId,
                            preview.Group.Digest,
                            _clock.UtcNow,
                            AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_DuplicateGroupAcceptedFrom_Text,
                            token);
                        acceptedGroups++;
                        // Every current match is reported as Completed, including members that
                        // needed no approval.
                        foreach (FileIntegrityRecord? member in matching)
                        {
                            await results.AddAsync(
                                member, member.Id, JobResultCategory.Completed, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedAsAnIntentional_Text);
                        }
                    }

                    // When nothing new was recorded, a fixed sentence is used. Otherwise each
                    // count gets its own suffix: for example, 1 location and 3 references read as
                    // "location" and "references".
                    string effect = locationsAccepted == 0 && referencesCreated == 0
                        ? AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AllMemberLocationsAnd_Text
                        : string.Format(
                            CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedNewMemberLocation_Text,
                            locationsAccepted,
                            locationsAccepted == 1 ? string.Empty : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_S_Text,
                            referencesCreated,
                            referencesCreated == 1 ? string.Empty : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_S_Text);
                    string result = string.Format(
                        CultureInfo.CurrentCulture, AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_AcceptedArchiveLocalDuplicate_result,
                        acceptedGroups,
                        acceptedGroups == 1 ? string.Empty : AppTextResources.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsAsync_S_Text,
                        effect);
                    // Archives are reloaded with the captured filter before the job is marked
                    // complete. An exception here skips both the completion call and the status
                    // update.
                    await ReloadArchivesAsync(
                        archiveFilterId,
                        preserveAllArchives);
                    // The same summary text is stored on the job and shown as the window's status
                    // message.
                    job.Complete("COMPLETED", result);
                    StatusMessage = result;
                }
                finally
                {
                    await results.DisposeAsync();
                }
            },
            claimDefinitions: CreateFileClaimDefinitions(
                capturedPreviews.SelectMany(preview => preview.Members),
                ResourceEffect.UpdateMetadata | ResourceEffect.PhysicalWrite,
                includeDuplicateGroups: true));
    }
}
