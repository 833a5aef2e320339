/*
 * Queues media-testing jobs that fully read protected, present files with the ffmpeg and ffprobe
 * tools behind `_mediaValidator`. The command has two paths: an explicit row selection becomes one
 * job over concrete file ids, and an all-matching query selection becomes one job per online
 * archive, driven by a narrowed query snapshot. Both paths do the same steps in order. They check
 * that a validator exists, fetch its info, refuse anything not Certified and ask the user to
 * confirm. They then resolve per-archive settings through `_archiveSettingsResolver` and hand
 * `ExecuteMediaValidationJobAsync` to `QueueOperation` along with a serialized job definition.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using System.Text.Json;
using AppText = ArchiveWitness.App.Text.Main_FileChecks;

namespace ArchiveWitness.App.ViewModels;

/// <summary>
/// Defines the main window view model's media testing workflow.
/// </summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The RelayCommand attribute exposes this method as a bindable command, and it is the single
    /// entry point for both selection styles.
    /// </summary>
    [RelayCommand]
    private async Task ValidateMediaAsync()
    {
        // An all-matching selection is a query rather than loaded rows, so it takes the paged,
        // per-archive path instead of the row filtering below.
        if (HasAllMatchingSelection)
        {
            await ValidateAllMatchingMediaAsync();
            return;
        }

        // Keeps rows whose archive content is reachable and which are marked Present. This set
        // feeds both the test candidates and the skip counts shown in the confirmation.
        FileRowViewModel[] selected = GetActionSelection()
            .Where(file => IsArchiveContentAvailable(file.Record.ArchiveId) &&
                file.Record.PresenceState == PresenceState.Present)
            .ToArray();
        // Only content-protected rows are tested. Other rows in `selected` are not read.
        FileRowViewModel[] candidates = selected
            .Where(static file => file.Record.IsContentProtected)
            .ToArray();
        // With nothing to test, the method returns before any tool check, so the user sees no
        // dialog at all.
        if (candidates.Length == 0)
        {
            return;
        }

        // A null validator is reported as the tools not being found, and nothing is queued.
        if (_mediaValidator is null)
        {
            await _interaction.ShowMessageAsync(
                AppText.ArchiveLifecycle_ValidateMediaAsync_FfmpegToolsNotFound_Text,
                AppText.ArchiveLifecycle_ValidateMediaAsync_ArchiveWitnessCouldNot_Text);
            return;
        }

        // The skip counts are taken from `selected`, not from `candidates`, and describe
        // available, present rows whose scope treatment is inventory-only or excluded.
        int inventoryOnlyCount = selected.Count(
            static file => file.Record.ScopeTreatment == FileScopeTreatment.InventoryOnly);
        int excludedCount = selected.Count(
            static file => file.Record.ScopeTreatment == FileScopeTreatment.Excluded);
        var skippedBreakdown = new List<string>();
        if (inventoryOnlyCount > 0)
        {
            skippedBreakdown.Add(string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateMediaAsync_InventoryOnly_Text, inventoryOnlyCount));
        }

        if (excludedCount > 0)
        {
            skippedBreakdown.Add(string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateMediaAsync_Excluded_Text, excludedCount));
        }

        // Example: 2 inventory-only and 1 excluded rows give a skippedCount of 3, the plural verb
        // form and a breakdown of both phrases joined by a comma. With 0, the text is empty and
        // the confirmation omits the sentence.
        int skippedCount = inventoryOnlyCount + excludedCount;
        string scopeSkipText = skippedCount == 0
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                AppText.ArchiveLifecycle_ValidateMediaAsync_SelectedFileOutsideProtected_Text,
                skippedCount,
                skippedCount == 1 ? AppText.ArchiveLifecycle_ValidateMediaAsync_Is_Text : AppText.ArchiveLifecycle_ValidateMediaAsync_SAre_Text,
                string.Join(", ", skippedBreakdown));

        MediaValidatorInfo validatorInfo;
        // If `GetInfoAsync` throws, its message is shown as dialog detail and the command ends
        // without queuing.
        try
        {
            validatorInfo = await _mediaValidator.GetInfoAsync();
        }
        catch (Exception exception)
        {
            await _interaction.ShowMessageAsync(
                AppText.ArchiveLifecycle_ValidateMediaAsync_MediaToolsCouldNot_Text,
                new UserDialogContent(
                    AppText.ArchiveLifecycle_ValidateMediaAsync_ArchiveWitnessCouldNot_Text_Variant2,
                    exception.Message));
            return;
        }

        // Only a Certified status may proceed. The dialog detail lists the tool source, both tool
        // versions and the compatibility diagnostic.
        if (validatorInfo.CompatibilityStatus != FfmpegCompatibilityStatus.Certified)
        {
            await _interaction.ShowMessageAsync(
                AppText.ArchiveLifecycle_ValidateMediaAsync_MediaToolsAreNot_Text,
                new UserDialogContent(
                    AppText.ArchiveLifecycle_ValidateMediaAsync_TheSelectedFfmpegAnd_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        AppText.ArchiveLifecycle_ValidateMediaAsync_SourceFfmpegFfprobe_Text,
                        validatorInfo.ToolSource,
                        validatorInfo.FfmpegVersion,
                        validatorInfo.FfprobeVersion,
                        validatorInfo.CompatibilityDiagnostic)));
            return;
        }

        // Singular or plural fragments are picked by `candidates.Length`. The result also carries
        // `UseRecoveryMode`, which feeds the settings resolution below.
        ContentReadConfirmationResult confirmation = await _interaction.ConfirmContentReadAsync(
            AppText.ArchiveLifecycle_ValidateMediaAsync_TestMedia_Text,
            new UserDialogContent(
            string.Format(
                CultureInfo.CurrentCulture,
                AppText.ArchiveLifecycle_ValidateMediaAsync_ThisWillFullyRead_Text,
                candidates.Length,
                candidates.Length == 1 ? string.Empty : AppText.ArchiveLifecycle_ValidateMediaAsync_S_Text,
                candidates.Length == 1 ? AppText.ArchiveLifecycle_ValidateMediaAsync_Its_Text : AppText.ArchiveLifecycle_ValidateMediaAsync_Their_Text,
                scopeSkipText,
                candidates.Length == 1 ? string.Empty : AppText.ArchiveLifecycle_ValidateMediaAsync_S_Text),
            string.Format(
                CultureInfo.CurrentCulture,
                AppText.ArchiveLifecycle_ValidateMediaAsync_MediaTestingIsSeparate_Text,
                FormatMediaToolSummary(validatorInfo))),
            MediaTestPrimaryButtonText(candidates.Length),
            AppText.ArchiveLifecycle_ValidateMediaAsync_Cancel_Text);
        if (!confirmation.PrimarySelected)
        {
            return;
        }

        // Duplicate ids are removed, so each file appears once in the job definition.
        Guid[] candidateIds = candidates
            .Select(static candidate => candidate.Id)
            .Distinct()
            .ToArray();
        // Distinct archive ids scope the queued operation and limit which archives' settings are
        // resolved.
        Guid[] archiveIds = candidates
            .Select(static candidate => candidate.Record.ArchiveId)
            .Distinct()
            .ToArray();
        // Gentle reading starts from the user's recovery choice and is OR-ed with each archive's
        // ReadGently, so one archive needing it makes the whole job read gently.
        bool readGently = confirmation.UseRecoveryMode;
        TimeSpan? configuredTimeout = null;
        foreach (ArchiveCatalog archive in Archives
            .Where(item => item.Catalog is not null && archiveIds.Contains(item.Catalog.Id))
            .Select(static item => item.Catalog!))
        {
            EffectiveArchiveSettings settings = await _archiveSettingsResolver.ResolveAsync(
                archive, confirmation.UseRecoveryMode);
            readGently |= settings.ReadGently;
            // Keeps the largest per-file timeout among the involved archives, and archives with
            // none set cannot lower it. Example: timeouts of 10 and 30 minutes give 30 minutes.
            TimeSpan? timeout = settings.Hashing.PerFileTimeout;
            if (timeout is not null && (configuredTimeout is null || timeout.Value > configuredTimeout.Value))
            {
                configuredTimeout = timeout;
            }
        }

        // When no involved archive sets a per-file timeout, the job is allowed two days per file.
        TimeSpan timeoutLimit = configuredTimeout ?? TimeSpan.FromDays(2);
        // The note in configureJob reads these values back through PolicyId, PolicyVersion, Level,
        // Timeout and DelicateDrive.
        var definition = new MediaValidationJobDefinition(
            candidateIds,
            MediaValidationLevel.Normal,
            timeoutLimit,
            readGently,
            "ffmpeg-audio-video-streams",
            2);
        // The title names the file for a single candidate and gives the count otherwise. The job
        // body closure captures `definition`, and the same definition is stored as JSON with kind
        // "media.validation" and definition version 1.
        QueueOperation(
            candidates.Length == 1
                ? string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateMediaAsync_TestMedia_Text_Variant2, candidates[0].FileName)
                : string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateMediaAsync_TestSelectedMediaFiles_Text, candidates.Length),
            archiveIds,
            OperationFacts.MediaResults,
            OperationFacts.MediaResults | OperationFacts.ContentHashes | OperationFacts.PhysicalPaths,
            AppText.ArchiveLifecycle_ValidateMediaAsync_PreparingACompleteMedia_Text,
            (job, token) => ExecuteMediaValidationJobAsync(job, definition, token),
            configureJob: job =>
            {
                // Records on the job the policy and drive mode that were in force when it was
                // queued.
                job.RecordNote(string.Format(
                    CultureInfo.CurrentCulture,
                    AppText.ArchiveLifecycle_ValidateMediaAsync_MediaPolicyCapturedV_Text,
                    definition.PolicyId,
                    definition.PolicyVersion,
                    definition.Level,
                    definition.Timeout,
                    definition.DelicateDrive
                        ? AppText.ArchiveLifecycle_ValidateMediaAsync_DelicateDriveOneAttempt_Text
                        : AppText.ArchiveLifecycle_ValidateMediaAsync_NormalDriveOneAttempt_Text));
                // Keeps the compatibility result from the check above, so the job history shows
                // which tools passed.
                job.RecordNote(string.Format(
                    CultureInfo.CurrentCulture,
                    AppText.ArchiveLifecycle_ValidateMediaAsync_FfmpegCompatibilityCheckPassed_Text,
                    validatorInfo.ToolSource,
                    validatorInfo.Version,
                    validatorInfo.CompatibilityDiagnostic));
                // Two fixed explanatory notes complete the job's record before it runs.
                job.RecordNote(AppText.ArchiveLifecycle_ValidateMediaAsync_FormatHandlingIsProbe_Text);
                job.RecordNote(AppText.ArchiveLifecycle_ValidateMediaAsync_TheMediaTestReads_Text);
            },
            showFailureDialog: true,
            operationKind: "media.validation",
            definitionVersion: 1,
            definitionJson: JsonSerializer.Serialize(definition),
            claimDefinitions: CreateFileClaimDefinitions(candidates.Select(static candidate => candidate.Record),
                ResourceEffect.ReadContent | ResourceEffect.ReadContent | ResourceEffect.ReadContent));
    }

    /// <summary>
    /// Query-driven counterpart of the selection path. It never loads rows and instead counts and
    /// snapshots matching files per archive.
    /// </summary>
    private async Task ValidateAllMatchingMediaAsync()
    {
        IPagedFileSearchStore pagedStore;
        FileSearchQuery? selectedQuery = _allMatchingSelectionQuery;
        // Returns silently when there is no query, when the store cannot page, when there is no
        // validator, or when the query's own scope or presence filter could never yield protected,
        // present files.
        if (selectedQuery is null ||
            _catalogStore is not IPagedFileSearchStore store ||
            _mediaValidator is null ||
            selectedQuery.ScopeTreatment is FileScopeTreatment.InventoryOnly or FileScopeTreatment.Excluded ||
            selectedQuery.PresenceState is PresenceState.Missing or PresenceState.Missing)
        {
            return;
        }
        // The paged store is used below for the per-archive selection summaries.
        pagedStore = store;

        MediaValidatorInfo validatorInfo;
        try
        {
            validatorInfo = await _mediaValidator.GetInfoAsync();
        }
        catch (Exception exception)
        {
            await _interaction.ShowMessageAsync(
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_MediaToolsCouldNot_Text,
                new UserDialogContent(
                    AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_ArchiveWitnessCouldNot_Text,
                    exception.Message));
            return;
        }

        // Unlike the selection path, an uncertified result shows a fixed message without version
        // or diagnostic detail.
        if (validatorInfo.CompatibilityStatus != FfmpegCompatibilityStatus.Certified)
        {
            await _interaction.ShowMessageAsync(
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_MediaToolsAreNot_Text,
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_TheSelectedFfmpegAnd_Text);
            return;
        }

        // Each entry pairs an archive with its narrowed query and match count, and later becomes
        // one queued job.
        var groups = new List<(ArchiveCatalog Archive, FileSearchQuery Query, FileSelectionSummary Summary)>();
        // Only online archives with a catalog are considered, limited to the query's archive when
        // it names one.
        foreach (ArchiveListItemViewModel item in Archives.Where(item =>
            item.Catalog is not null &&
            item.IsOnline &&
            (selectedQuery.ArchiveId is null || selectedQuery.ArchiveId == item.Catalog.Id)))
        {
            // Copies the user's query but pins it to one archive, resets paging to the start and
            // forces Protected scope and Present state, so the summary counts only files this job
            // would test.
            var candidateQuery = selectedQuery with
            {
                ArchiveId = item.Catalog.Id,
                Offset = 0,
                ScopeTreatment = FileScopeTreatment.Protected,
                PresenceState = PresenceState.Present
            };
            // The summary runs through Task.Run, keeping the store call off the calling thread.
            FileSelectionSummary summary = await Task.Run(() => pagedStore.SummarizeFileSelectionAsync(candidateQuery));
            // Archives with no matching files get no job.
            if (summary.TotalCount > 0)
            {
                groups.Add((item.Catalog, candidateQuery, summary));
            }
        }

        // Sums the matches across archives. A total of 0 ends the command with no dialog.
        long candidateCount = groups.Sum(static group => group.Summary.TotalCount);
        if (candidateCount == 0)
        {
            return;
        }

        // This confirmation states only the total count and has no scope-skip sentence.
        ContentReadConfirmationResult confirmation = await _interaction.ConfirmContentReadAsync(
            AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_TestAllMatchingMedia_Text,
            new UserDialogContent(
            string.Format(
                CultureInfo.CurrentCulture,
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_ThisWillFullyRead_Text,
                candidateCount),
            string.Format(
                CultureInfo.CurrentCulture,
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_MediaTestingIsSeparate_Text,
                FormatMediaToolSummary(validatorInfo))),
            AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_TestMatchingMedia_Text,
            AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_Cancel_Text);
        if (!confirmation.PrimarySelected)
        {
            return;
        }

        // Queues one job per archive with that archive's own settings. Timeouts and gentle reading
        // are not merged across archives here, and the recovery choice reaches them only through
        // the resolver.
        foreach ((ArchiveCatalog archive, FileSearchQuery query, FileSelectionSummary summary) in groups)
        {
            EffectiveArchiveSettings settings = await _archiveSettingsResolver.ResolveAsync(
                archive, confirmation.UseRecoveryMode);
            // The file-id list is empty because the files come from the durable selection snapshot
            // built from the narrowed query, which is also why no claim definitions are passed.
            var definition = new MediaValidationJobDefinition(
                Array.Empty<Guid>(),
                MediaValidationLevel.Normal,
                settings.Hashing.PerFileTimeout ?? TimeSpan.FromDays(2),
                settings.ReadGently,
                "ffmpeg-audio-video-streams",
                2);
            QueueOperation(
                string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_TestMatchingMediaFiles_Text, summary.TotalCount, archive.Name),
                [archive.Id],
                OperationFacts.MediaResults,
                OperationFacts.MediaResults | OperationFacts.ContentHashes | OperationFacts.PhysicalPaths,
                AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_PreparingACompleteMedia_Text,
                (job, token) => ExecuteMediaValidationJobAsync(job, definition, token),
                showFailureDialog: true,
                operationKind: "media.validation",
                definitionVersion: 1,
                definitionJson: JsonSerializer.Serialize(definition),
                claimDefinitions: Array.Empty<ResourceClaimDefinition>(),
                fileSelectionSnapshot: new DurableFileSelectionSnapshot(
                    query,
                    ResourceEffect.ReadContent |
                    ResourceEffect.ReadContent |
                    ResourceEffect.ReadContent,
                    false,
                    false));
        }

        // Example: two archives with 40 and 60 matches produce two jobs and a status message
        // reporting 2 jobs covering 100 files.
        StatusMessage = groups.Count == 1
            ? string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_QueuedMediaTestingFor_Text, candidateCount)
            : string.Format(CultureInfo.CurrentCulture, AppText.ArchiveLifecycle_ValidateAllMatchingMediaAsync_QueuedMediaJobsFor_Text, groups.Count, candidateCount);
    }
    /// <summary>
    /// Throws for a count below 1. For any valid count it returns the same single label.
    /// </summary>
    internal static string MediaTestPrimaryButtonText(int fileCount)
    {
        if (fileCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(fileCount));
        }
        return AppText.ArchiveLifecycle_MediaTestPrimaryButtonText_TestMedia_Text;
    }

    /// <summary>
    /// Builds the tool line shown in both confirmations. A missing release string becomes the
    /// "unavailable" text, and compatibility reads "passed" only for Certified.
    /// </summary>
    internal static string FormatMediaToolSummary(MediaValidatorInfo validatorInfo)
    {
        ArgumentNullException.ThrowIfNull(validatorInfo);
        string ffmpegRelease = validatorInfo.FfmpegRelease ?? AppText.ArchiveLifecycle_FormatMediaToolSummary_Unavailable_Text;
        string ffprobeRelease = validatorInfo.FfprobeRelease ?? AppText.ArchiveLifecycle_FormatMediaToolSummary_Unavailable_Text;
        string compatibility = validatorInfo.CompatibilityStatus == FfmpegCompatibilityStatus.Certified
            ? AppText.ArchiveLifecycle_FormatMediaToolSummary_Passed_Text
            : AppText.ArchiveLifecycle_FormatMediaToolSummary_Failed_Text;
        return string.Format(
            CultureInfo.CurrentCulture,
            AppText.ArchiveLifecycle_FormatMediaToolSummary_FfmpegFfprobeCompatibility_Text,
            ffmpegRelease,
            ffprobeRelease,
            compatibility);
    }
}
