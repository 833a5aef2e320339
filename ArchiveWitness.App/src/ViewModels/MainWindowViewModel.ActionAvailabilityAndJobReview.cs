/*
 * Decides whether a file action may run by checking the chosen rows against resource claims held
 * by active jobs. It also drives the job-review and resume flows of the main window.
 * GetActionAvailability turns each row into file, duplicate-group, path, inventory and
 * reference-set keys and passes each key to FindBlockingClaim, which scans the per-job claim
 * indexes and returns the first conflict as a disabled ActionAvailability with a localized reason.
 * A claim counts only while its job's persistent state is one that RetainsResourceClaims accepts.
 * GetJobReviewAsync builds review delegates over the job store, and
 * OfferToResumeIncompleteJobsAsync filters resumable jobs by kind and archive availability,
 * prompts the user, persists dismissals and resumes the chosen jobs.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using ArchiveWitness.App.Text;
using AppText = ArchiveWitness.App.Text;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Infrastructure.Media;
using System.Globalization;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns Allowed only when the license permits and no claim-retaining job holds any touched
    /// resource with an effect in invalidatedBy. Checks stop at the first conflict, so their order
    /// decides which reason is shown. For example, two rows in one archive cost two file checks but
    /// only one inventory check.
    /// </summary>
    private ActionAvailability GetActionAvailability(
        IEnumerable<FileRowViewModel> rows,
        ResourceEffect invalidatedBy,
        string actionName,
        string factDescription,
        bool includeDuplicateGroups = false,
        bool includeArchiveInventory = true,
        bool includePaths = false,
        bool includeReferenceSet = false)
    {
        // The license check comes first, and a denial carries only the notice text, with no owner,
        // resource or effect.
        LicenseCapabilityDecision decision = _licenseGate.GetDecision(
            LicenseCapability.FilesystemHashManifestCopyMedia);
        if (!decision.IsAllowed)
        {
            return new ActionAvailability(
                false,
                null,
                null,
                null,
                null,
                default,
                null,
                OperationNoticeText.Render(decision.Notice.GetValueOrDefault()));
        }

        // fileIds removes duplicate rows, and archiveIds collects the distinct archives for the
        // per-archive pass that runs after the row loop.
        var fileIds = new HashSet<Guid>();
        var archiveIds = new HashSet<Guid>();
        foreach (FileRowViewModel row in rows)
        {
            // A repeated row id is skipped whole, so its related file, digest and paths are not
            // checked a second time.
            if (!fileIds.Add(row.Id)) continue;
            archiveIds.Add(row.Record.ArchiveId);
            var blocked = FindBlockingClaim(
                ResourceKind.File,
                ResourceClaimKeys.File(row.Id),
                invalidatedBy,
                actionName,
                factDescription);
            if (blocked is not null) return blocked;
            // A row linked to an expected file is also blocked when that related file is claimed.
            if (row.Record.RelatedExpectedFileId is { } relatedFileId)
            {
                blocked = FindBlockingClaim(
                    ResourceKind.File,
                    ResourceClaimKeys.File(relatedFileId),
                    invalidatedBy,
                    actionName,
                    factDescription);
                if (blocked is not null) return blocked;
            }
            // The duplicate-group key is "Algorithm:Value" within the row's archive, and rows with
            // no current digest skip this check.
            if (includeDuplicateGroups && row.Record.CurrentDigest is { } digest)
            {
                blocked = FindBlockingClaim(
                    ResourceKind.DuplicateGroup,
                    ResourceClaimKeys.DuplicateGroup(
                        row.Record.ArchiveId,
                        $"{digest.Algorithm}:{digest.Value}"),
                    invalidatedBy,
                    actionName,
                    factDescription);
                if (blocked is not null) return blocked;
            }
            if (includePaths)
            {
                blocked = FindBlockingClaim(
                    ResourceKind.RelativePath,
                    ResourceClaimKeys.RelativePath(
                        row.Record.ArchiveId,
                        row.Record.RelativePath),
                    invalidatedBy,
                    actionName,
                    factDescription);
                if (blocked is not null) return blocked;
                // The previous path is checked too, so a renamed file is blocked whether the claim
                // is on its old path or its new one.
                if (!string.IsNullOrWhiteSpace(row.Record.PreviousRelativePath))
                {
                    blocked = FindBlockingClaim(
                        ResourceKind.RelativePath,
                        ResourceClaimKeys.RelativePath(
                            row.Record.ArchiveId,
                            row.Record.PreviousRelativePath),
                        invalidatedBy,
                        actionName,
                        factDescription);
                    if (blocked is not null) return blocked;
                }
            }
        }

        // Archive-level checks run only after every row passed, and run once per distinct archive.
        foreach (Guid archiveId in archiveIds)
        {
            if (includeArchiveInventory)
            {
                // The mask is widened with UpdatePresence, so a job that claims the inventory for
                // presence updates blocks even when the caller's invalidatedBy lacks that flag.
                var blocked = FindBlockingClaim(
                    ResourceKind.ArchiveInventory,
                    ResourceClaimKeys.Archive(archiveId),
                    invalidatedBy | ResourceEffect.UpdatePresence,
                    actionName,
                    factDescription);
                if (blocked is not null) return blocked;
            }
            if (includeReferenceSet)
            {
                var blocked = FindBlockingClaim(
                    ResourceKind.ArchiveReferenceSet,
                    ResourceClaimKeys.Archive(archiveId),
                    invalidatedBy,
                    actionName,
                    factDescription);
                if (blocked is not null) return blocked;
            }
        }
        return ActionAvailability.Allowed;
    }

    /// <summary>
    /// Searches two sources: the per-job item file sets for File keys that parse as a Guid, then
    /// each job's claim index by exact key, with an overlap search for relative paths. Claims of
    /// excludingJobId, of jobs missing from _claimOwners, and of jobs whose state no longer retains
    /// claims are ignored. Returns null when nothing blocks.
    /// </summary>
    private ActionAvailability? FindBlockingClaim(
        ResourceKind resourceKind,
        string resourceKey,
        ResourceEffect invalidatedBy,
        string actionName,
        string factDescription,
        Guid? excludingJobId = null)
    {
        // A File key that is not a Guid skips the item-file pass and is looked up only in the
        // general claim indexes.
        if (resourceKind == ResourceKind.File
            && Guid.TryParse(resourceKey, out Guid fileId))
        {
            foreach (KeyValuePair<Guid, HashSet<Guid>> owned in _jobItemFileClaimIds)
            {
                Guid ownerId = owned.Key;
                HashSet<Guid> fileIds = owned.Value;
                if (excludingJobId == ownerId) continue;
                if (!fileIds.Contains(fileId)) continue;
                if (!_claimOwners.TryGetValue(ownerId, out JobRowViewModel? owner)) continue;
                if (!_jobItemFileClaimEffects.TryGetValue(ownerId, out ResourceEffect effect)) continue;
                // A job blocks only when its recorded effect shares at least one flag with
                // invalidatedBy, and the result reports just that shared part.
                if ((effect & invalidatedBy) == 0) continue;
                if (!RetainsResourceClaims(owner.GetPersistentState())) continue;
                return new ActionAvailability(
                    false,
                    owner.Id,
                    owner.Name,
                    ResourceKind.File,
                    resourceKey,
                    effect & invalidatedBy,
                    factDescription,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        AppText.Main_Jobs.ResourceClaims_FindBlockingClaim_IsUnavailableBecauseMay_Text,
                        actionName,
                        owner.Name,
                        factDescription));
            }
        }
        foreach (var owned in _jobClaimIndexes)
        {
            Guid ownerId = owned.Key;
            Dictionary<(ResourceKind ResourceKind, string ResourceKey), ResourceClaimDefinition> claims = owned.Value;
            if (excludingJobId == ownerId) continue;
            if (!_claimOwners.TryGetValue(ownerId, out JobRowViewModel? owner)) continue;
            if (!RetainsResourceClaims(owner.GetPersistentState())) continue;
            ResourceClaimDefinition? claim;
            // The exact (kind, key) lookup is tried first, and only a RelativePath miss goes on to
            // the overlap search.
            if (!claims.TryGetValue((resourceKind, resourceKey), out claim))
            {
                if (resourceKind != ResourceKind.RelativePath) continue;
                // A key ending in '/' is treated as a directory and tested against all of the
                // job's RelativePath claims; any other path is tested only against the job's
                // subtree claims. A candidate must both overlap the key by ResourcesOverlap and
                // share an effect with invalidatedBy.
                IEnumerable<ResourceClaimDefinition> candidates = resourceKey.EndsWith('/')
                    ? claims.Values.Where(c => c.ResourceKind == ResourceKind.RelativePath)
                    : _jobSubtreeClaims.GetValueOrDefault(ownerId, Array.Empty<ResourceClaimDefinition>());
                claim = candidates.FirstOrDefault(c =>
                    ResourceClaimPolicy.ResourcesOverlap(
                        resourceKind, c.ResourceKey, resourceKey)
                    && (c.Effects & invalidatedBy) != 0);
                if (claim is null) continue;
            }
            // An exact match can still share no effect with invalidatedBy, and then this job does
            // not block and the scan moves on.
            ResourceEffect effect = claim.Effects & invalidatedBy;
            if (effect == 0) continue;
            // Without a display name the message shows the claim as "Kind/Key".
            string displayName = claim.DisplayName ?? $"{claim.ResourceKind}/{claim.ResourceKey}";
            return new ActionAvailability(
                false,
                owner.Id,
                owner.Name,
                claim.ResourceKind,
                displayName,
                effect,
                factDescription,
                string.Format(
                    CultureInfo.CurrentCulture,
                    AppText.Main_Jobs.ResourceClaims_FindBlockingClaim_IsUnavailableBecauseMay_Text_Variant2,
                    actionName,
                    owner.Name,
                    factDescription,
                    displayName));
        }
        return null;
    }

    /// <summary>
    /// Active and suspended states keep their claims, and any other state releases them, so
    /// FindBlockingClaim ignores those jobs.
    /// </summary>
    private static bool RetainsResourceClaims(PersistentJobState state)
        => state is PersistentJobState.Queued
            or PersistentJobState.Queued
            or PersistentJobState.Running
            or PersistentJobState.WaitingForResource
            or PersistentJobState.Cancelling
            or PersistentJobState.Pausing
            or PersistentJobState.Paused;

    /// <summary>
    /// Starts from fallback and replaces it with the formatted per-category counts when the store
    /// returns any. A SqliteException is written to the job's notes and leaves the fallback in
    /// place. Non-blank notes are trimmed and appended on a new line, so summary "S" with notes "
    /// n  " gives "S\nn".
    /// </summary>
    private async Task<string> BuildJobResultSummaryAsync(
        JobRowViewModel job,
        string fallback,
        string notes,
        CancellationToken token)
    {
        string summary = fallback;
        if (_jobStore is not null)
        {
            try
            {
                // The store query runs through Task.Run, off the calling thread.
                IReadOnlyDictionary<JobResultCategory, long> counts = await Task.Run(
                    () => _jobStore.GetJobResultCountsAsync(job.Id, token), token);
                if (counts.Count > 0) summary = JobResultPresentation.FormatSummary(counts);
            }
            catch (SqliteException ex)
            {
                job.RecordNote(string.Format(
                    CultureInfo.CurrentCulture,
                    AppText.Main_Jobs.JobResults_BuildJobResultSummaryAsync_PerFileSummaryCould_Text,
                    ex.Message));
            }
        }
        return string.IsNullOrWhiteSpace(notes)
            ? summary
            : $"{summary}\n{notes.Trim()}";
    }

    /// <summary>
    /// Returns null when there is no store or no record. The retry delegate is offered only for
    /// clone jobs whose counts hold the errors category and whose catalog store supports clone
    /// checkpoints. The definition must deserialize, the recorded retry count must be above zero,
    /// and the job must have ended with errors or findings.
    /// </summary>
    public async Task<JobReviewContext?> GetJobReviewAsync(JobRowViewModel job, CancellationToken token)
    {
        if (_jobStore is null) return null;
        PersistentJobRecord? record = await _jobStore.GetJobAsync(job.Id, token);
        if (record is null) return null;
        IReadOnlyDictionary<JobResultCategory, long> counts = await _jobStore.GetJobResultCountsAsync(job.Id, token);
        long cloneRetryCount = 0;
        if (record.Kind == CloneOperationKind && counts.ContainsKey(JobResultPresentation.GetCategory(JobResultCategory.Errors))
            && _catalogStore is IArchiveCloneCheckpointStore checkpointStore
            && JsonSerializer.Deserialize<ArchiveCloneDefinition>(record.DefinitionJson) is { } cloneDefinition)
        {
            cloneRetryCount = await checkpointStore.GetCloneRetryCountAsync(
                job.Id,
                cloneDefinition.Target.Id,
                token);
        }
        // The paging and choice delegates capture job.Id and query the store each time the review
        // asks, not once here.
        return new JobReviewContext(
            counts,
            (query, cancellation) => _jobStore.GetJobResultPageAsync(job.Id, query, cancellation),
            cloneRetryCount > 0 && record.State is PersistentJobState.CompletedWithErrors or PersistentJobState.CompletedWithFindings
                ? () => RetryCloneFailuresAsync(job)
                : null,
            ShowHistoricalResultInArchiveAsync,
            (query, facet, cancellation) => _jobStore.GetJobResultChoicesAsync(job.Id, query, facet, cancellation));
    }

    /// <summary>
    /// Shows a job result's file in the main window: its archive is selected and the file table
    /// searches for the file's path, with the file selected while it is still catalogued.
    /// </summary>
    private async Task ShowHistoricalResultInArchiveAsync(JobFileResult result)
    {
        // A result with no archive id, or whose archive is no longer listed, leaves the window
        // unchanged.
        if (result.ArchiveId is not { } archiveId ||
            Archives.FirstOrDefault(item => item.Id == archiveId) is not { } archive)
        {
            return;
        }
        // The selection is persisted before it is applied to the view.
        await PersistSelectedArchiveAsync(archive.Id);
        // The flag stops the SelectedArchive assignment from starting its own refresh. The finally
        // clears it even if the setter throws, and the one refresh below then runs with the search
        // text already set.
        _suppressSelectedArchiveRefresh = true;
        try
        {
            SelectedArchive = archive;
        }
        finally
        {
            _suppressSelectedArchiveRefresh = false;
        }
        // Presentation and page index are reset so the search starts on the first page.
        ClearFilePresentation();
        _fileResultPageIndex = 0;
        SearchText = result.RelativePath ?? string.Empty;
        // The file id is passed both as the focus and as a one-item selection list, and both are
        // null when the result has no file id.
        await RefreshFilesAsync(result.FileId, result.FileId is { } fileId ? [fileId] : null);
    }

    [RelayCommand]
    private Task ShowJobHistoryAsync()
    {
        // With no job store there is no history to show, so an already completed task is returned.
        return _jobStore is null
            ? Task.CompletedTask
            : _interaction.ShowJobHistoryAsync(_jobStore);
    }

    /// <summary>
    /// Does nothing unless the license allows it, and considers only resumable jobs whose prompt
    /// has not been suppressed.
    /// </summary>
    public async Task OfferToResumeIncompleteJobsAsync()
    {
        if (!_licenseGate.GetDecision(LicenseCapability.CatalogScanMediaProcessingReviewReport)
            .IsAllowed) return;
        JobRowViewModel[] waiting = Jobs
            .Where(job => job.CanResume && !_resumePromptSuppressedJobIds.Contains(job.Id))
            .ToArray();
        if (waiting.Length == 0) return;
        // A job is offered only when its metadata is known and its kind matches one listed here.
        // Selection-decision and manifest-reconcile jobs need nothing more. Import, workbench and
        // peer-version jobs need every archive listed, and scan, validation, clone, removal and
        // sync-copy jobs also need those archives online. All is true for an empty archive list.
        JobRowViewModel[] available = waiting
            .Where(job => _jobMetadata.TryGetValue(job.Id, out var metadata)
                && (metadata.Kind == SelectionDecisionOperationKind
                    || metadata.Kind == ManifestReconcileOperationKind
                    || (string.Equals(metadata.Kind, "archive.content-scan", StringComparison.Ordinal)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(item =>
                            item.Id == archiveId && item.IsOnline)))
                    || (string.Equals(metadata.Kind, "checksum.manifest-import", StringComparison.Ordinal)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(item =>
                            item.Id == archiveId)))
                    || (string.Equals(metadata.Kind, "checksum.manifest-workbench", StringComparison.Ordinal)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(item =>
                            item.Id == archiveId)))
                    || (string.Equals(
                            metadata.Kind,
                            PeerDesiredVersionOperationKind,
                            StringComparison.Ordinal)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(item =>
                            item.Id == archiveId)))
                    || (string.Equals(metadata.Kind, "media.validation", StringComparison.Ordinal)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(item =>
                            item.Id == archiveId && item.IsOnline)))
                    || ((string.Equals(metadata.Kind, CloneOperationKind, StringComparison.Ordinal)
                            || string.Equals(
                                metadata.Kind,
                                RemovalOperationKind,
                                StringComparison.Ordinal)
                            || metadata.Kind == SyncCopyOperationKind)
                        && metadata.ArchiveIds.All(archiveId => Archives.Any(
                            entry => entry.Id == archiveId && entry.IsOnline)))))
            .ToArray();
        // The jobs that were filtered out are counted so the final status can mention them.
        int unavailable = waiting.Length - available.Length;
        // When no job can be offered, the status reports the waiting count without prompting. The
        // plural suffix is empty for exactly one job.
        if (available.Length == 0)
        {
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_ReadyRestoredIncompleteJob_StatusMessage,
                waiting.Length, waiting.Length == 1
                ? string.Empty
                : AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_S_Text);
            return;
        }
        IncompleteJobPromptResult choice = await _interaction.ChooseIncompleteJobsAsync(
            available.Select(job => new IncompleteJobPromptItem(
                job.Id,
                job.Name,
                job.Progress,
                job.CurrentFile)).ToArray());
        // If the user does not apply the choices, nothing is suppressed or resumed.
        if (!choice.ApplyChoices) return;
        Guid[] dismissed = available
            .Where(job => !choice.SelectedJobIds.Contains(job.Id))
            .Select(job => job.Id)
            .ToArray();
        // Dismissed jobs are added to the in-memory suppression set and persisted only when a job
        // store exists, so without a store they are offered again next time.
        if (_jobStore is not null)
        {
            foreach (Guid id in dismissed)
            {
                _resumePromptSuppressedJobIds.Add(id);
                await _jobStore.SetResumePromptSuppressedAsync(
                    id, suppressed: true, CancellationToken.None);
            }
        }
        JobRowViewModel[] selected = available
            .Where(job => choice.SelectedJobIds.Contains(job.Id))
            .ToArray();
        // Selected jobs are resumed one after another, each awaited, in their order in available.
        foreach (JobRowViewModel job in selected)
            await ResumeJobAsync(job);
        // This extra clause is empty when every waiting job was offered. For example, 2
        // unavailable jobs format with the plural suffix, while 1 uses an empty suffix.
        string unavailableText = unavailable == 0
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_AdditionalIncompleteJobRemain_Text,
                unavailable,
                unavailable == 1 ? string.Empty : AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_S_Text);
        StatusMessage = selected.Length == 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_NoJobsResumedStartup_Text,
                dismissed.Length,
                dismissed.Length == 1 ? string.Empty : AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_S_Text,
                unavailableText)
            : string.Format(
                CultureInfo.CurrentCulture,
                AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_QueuedIncompleteJobTo_Text,
                selected.Length,
                selected.Length == 1 ? string.Empty : AppText.Main_Jobs.ResumableJobs_OfferToResumeIncompleteJobsAsync_S_Text,
                dismissed.Length,
                unavailableText);
    }

    /// <summary>
    /// The status changes only when RequestPause reports that it accepted the request.
    /// </summary>
    public void RequestJobPause(JobRowViewModel job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (job.RequestPause()) StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            AppText.Main_Jobs.ResumableJobs_RequestJobPause_PausingAPartialCurrent_StatusMessage,
            job.Name);
    }

    /// <summary>
    /// The status changes only when the job accepted the skip request for its current item.
    /// </summary>
    public void SkipCurrentJobItem(JobRowViewModel job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (job.RequestSkipCurrentItem()) StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            AppText.Main_Jobs.ResumableJobs_SkipCurrentJobItem_SkippingTheCurrentFile_StatusMessage,
            job.Name);
    }
}
