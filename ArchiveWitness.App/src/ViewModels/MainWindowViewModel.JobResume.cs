/*
 * Resumes a paused or interrupted job row by reading its saved metadata and picking a resume path
 * from the metadata's Kind string. Some kinds are passed to their own resume methods. Others
 * deserialize the saved definition JSON, reuse the claims kept in _jobClaimDefinitions for that
 * job id or rebuild them, and then requeue the same row through QueueOperation with existingJob.
 * The definition is loaded and checked before job.TryPrepareForResume runs, so a resume that fails
 * to load never reaches that call. Failures are shown through _interaction, and nothing is queued.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns without queuing anything when the license check fails, when the row is no longer
    /// resumable, or when an active operation still holds the row.
    /// </summary>
    public async Task ResumeJobAsync(JobRowViewModel job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Any prompt for a missing capability comes from EnsureLicenseCapabilityAsync; this method
        // only stops when it returns false.
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.BackgroundJobs))
        {
            return;
        }

        // A paused run lets go of its row only once its state is saved; Resume waits for that.
        while (job.CanResume && _activeOperations.Any(activeOperation => ReferenceEquals(activeOperation.Job, job)))
            await Task.Delay(50);
        // The loop ends as soon as either of its conditions fails. Testing both again here stops
        // the method when the row stopped being resumable while it waited.
        if (!job.CanResume || _activeOperations.Any(activeOperation => ReferenceEquals(activeOperation.Job, job)))
        {
            return;
        }

        // The metadata supplies the Kind used for dispatch. The queueing calls below pass its
        // archive ids, changes, dependencies, resource keys and definition JSON back unchanged, so
        // the resumed run keeps the saved identity.
        var metadata = GetMetadata(job);
        // Kinds held in constants are compared with ==, which is ordinal for strings, the same as
        // the string.Equals calls used for the literal kinds further down.
        if (metadata.Kind == SelectionDecisionOperationKind)
        {
            SelectionDecisionDefinition? definition;
            try
            {
                // Only JsonException is caught here. A literal JSON null also gives a null
                // definition, and both cases fall to the unavailable message.
                definition = JsonSerializer.Deserialize<SelectionDecisionDefinition>(metadata.DefinitionJson);
            }
            catch (JsonException)
            {
                definition = null;
            }

            // A catalog decision resumes only as location acceptance or missing-file removal on
            // exactly one archive.
            // Unreadable JSON becomes null above, so it falls to the message below and does not
            // throw.
            if (definition?.Action is FileAcceptanceFilter.Locations or FileAcceptanceFilter.Removals
                && metadata.ArchiveIds.Count == 1)
            {
                // This runs only after the action and the archive count have been checked. A false
                // result means the row refused to resume, and nothing is queued.
                if (!job.TryPrepareForResume())
                {
                    return;
                }

                // Single cannot throw here because the condition required exactly one archive id.
                // The existing row and its metadata are passed on so the row itself continues.
                QueueSelectionDecision(metadata.ArchiveIds.Single(), definition, job.Name, existingJob: job, retained: metadata);
            }
            else
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedCatalogDecision_Text);
            }
        }
        else if (metadata.Kind == ManifestReconcileOperationKind)
        {
            // These four kinds do their own checks, preparation and queueing inside their resume
            // methods; this method only forwards the row and its metadata.
            await ResumeManifestReconciliationAsync(job, metadata);
        }
        else if (metadata.Kind == SyncCopyOperationKind)
        {
            await ResumeSyncCopiesAsync(job, metadata);
        }
        else if (metadata.Kind == RemovalOperationKind)
        {
            await ResumeRemovalAsync(job, metadata);
        }
        else if (metadata.Kind == CloneOperationKind)
        {
            await ResumeCloneAsync(job, metadata);
        }
        else if (string.Equals(metadata.Kind, PeerDesiredVersionOperationKind, StringComparison.Ordinal))
        {
            PeerDesiredVersionRequest request;
            try
            {
                // The ?? throw turns a JSON null into an exception, so the single catch below
                // handles both null and unreadable definitions with the same dialog.
                request = JsonSerializer.Deserialize<PeerDesiredVersionRequest>(metadata.DefinitionJson)
                    ?? throw new InvalidOperationException(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ThePersistedPeerDesired_Text);
            }
            catch (Exception exception)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    new UserDialogContent(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedDesiredVersion_Text, exception.Message));
                return;
            }

            (ArchiveCatalog Source,
                ArchiveCatalog Target,
                FileIntegrityRecord SourceFile,
                FileIntegrityRecord TargetFile) context;
            try
            {
                // Any failure while loading the source and target catalogs and file records ends
                // the resume, and the exception's own message is shown.
                context = await LoadPeerDesiredVersionContextAsync(request);
            }
            catch (Exception exception)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    exception.Message);
                return;
            }

            // Claims kept from the earlier run take precedence. Only when none are stored for this
            // job id are they rebuilt, from the target file alone.
            if (!_jobClaimDefinitions.TryGetValue(job.Id, out var claims))
            {
                claims = CreatePeerDesiredVersionClaims(context.TargetFile);
            }

            if (!job.TryPrepareForResume())
            {
                return;
            }

            // The note is recorded only after TryPrepareForResume succeeds, so a refused resume
            // leaves no note on the row.
            job.RecordNote(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ContinuingTheSavedExplicitly_Text);
            QueuePeerDesiredVersionOperation(
                request,
                context.Source,
                context.Target,
                context.SourceFile,
                context.TargetFile,
                claims,
                existingJob: job,
                retainedMetadata: metadata);
            // The status text is formatted with the current UI culture, and the job name is its
            // only argument.
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_QueuedToFinishThe_StatusMessage,
                job.Name);
        }
        else if (string.Equals(metadata.Kind, "checksum.manifest-workbench", StringComparison.Ordinal))
        {
            ChecksumManifestApplyRequest request;
            try
            {
                request = JsonSerializer.Deserialize<ChecksumManifestApplyRequest>(metadata.DefinitionJson)
                    ?? throw new InvalidOperationException(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedChecksumFile_Text);
            }
            catch (Exception exception)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    new UserDialogContent(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedChecksumFile_Text_Variant2, exception.Message));
                return;
            }

            // Unlike the other branches, no claims are rebuilt here. When nothing is stored for
            // the job, an empty claim collection is passed on.
            var claims = _jobClaimDefinitions.TryGetValue(job.Id, out var resumeClaims)
                ? resumeClaims
                : [];
            if (!job.TryPrepareForResume())
            {
                return;
            }

            // The lambda captures the deserialized request, so the resumed run executes the saved
            // checksum definition rather than reading it again.
            QueueOperation(
                job.Name,
                metadata.ArchiveIds,
                metadata.Changes,
                metadata.DependsOn,
                metadata.StartMessage,
                (runningJob, token) => ExecuteChecksumManifestWorkbenchJobAsync(runningJob, request, token),
                existingJob: job,
                showFailureDialog: metadata.ShowFailureDialog,
                operationKind: metadata.Kind,
                definitionVersion: metadata.DefinitionVersion,
                definitionJson: metadata.DefinitionJson,
                resourceKeys: metadata.ResourceKeys,
                claimDefinitions: claims);
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_QueuedToFinishIts_StatusMessage,
                job.Name);
        }
        else if (string.Equals(metadata.Kind, "checksum.manifest-import", StringComparison.Ordinal))
        {
            await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ReviewThisChecksumFile_Text,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ThisInterruptedJobUsed_Text);
        }
        else if (string.Equals(metadata.Kind, "media.validation", StringComparison.Ordinal))
        {
            // The validator is checked before the definition is parsed, so a missing validator
            // ends the resume even when the saved JSON is valid.
            if (_mediaValidator is null)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheFfmpegAndFfprobe_Text);
                return;
            }

            MediaValidationJobDefinition mediaDefinition;
            try
            {
                mediaDefinition = JsonSerializer.Deserialize<MediaValidationJobDefinition>(metadata.DefinitionJson)
                    ?? throw new InvalidOperationException(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedMediaTest_Text);
            }
            catch (Exception exception)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    new UserDialogContent(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedMediaTest_Text_Variant2, exception.Message));
                return;
            }

            if (!_jobClaimDefinitions.TryGetValue(job.Id, out var claims))
            {
                // The definition's own FileIds are used when it lists any. For example, a
                // definition with zero FileIds takes its ids from the durable job items recorded
                // under this job id.
                var fileIds = mediaDefinition.FileIds.Count > 0
                    ? mediaDefinition.FileIds.ToHashSet()
                    : (await GetDurableJobItemFileIdsAsync(job.Id)).ToHashSet();
                var files = new List<FileIntegrityRecord>();
                // Each archive's full file list is loaded and then filtered by id. Ids that match
                // no file in these archives add no claim.
                foreach (var resumedArchiveId in metadata.ArchiveIds)
                {
                    var fileRecords = await _catalogStore.GetFilesForArchiveAsync(resumedArchiveId);
                    files.AddRange(fileRecords.Where(file => fileIds.Contains(file.Id)));
                }

                // Each selected file is claimed for both reading content and physical writes.
                claims = CreateFileClaimDefinitions(files, ResourceEffect.ReadContent | ResourceEffect.PhysicalWrite);
            }

            if (!job.TryPrepareForResume())
            {
                return;
            }

            job.RecordNote(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ContinuingFromSavedMedia_Text);
            // The captured mediaDefinition is the one parsed above, so a resumed run continues the
            // saved media test.
            QueueOperation(
                job.Name,
                metadata.ArchiveIds,
                metadata.Changes,
                metadata.DependsOn,
                metadata.StartMessage,
                (runningJob, token) => ExecuteMediaValidationJobAsync(runningJob, mediaDefinition, token),
                existingJob: job,
                showFailureDialog: metadata.ShowFailureDialog,
                operationKind: metadata.Kind,
                definitionVersion: metadata.DefinitionVersion,
                definitionJson: metadata.DefinitionJson,
                resourceKeys: metadata.ResourceKeys,
                claimDefinitions: claims);
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_QueuedToContinueCompleted_StatusMessage,
                job.Name);
        }
        else if (!string.Equals(metadata.Kind, "archive.content-scan", StringComparison.Ordinal))
        {
            // Every kind not matched above, including unknown ones, shows this message. Only
            // "archive.content-scan" reaches the else branch.
            await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ArchiveWitnessCannotSafely_Text);
        }
        else
        {
            ArchiveContentJobDefinition definition;
            try
            {
                definition = JsonSerializer.Deserialize<ArchiveContentJobDefinition>(metadata.DefinitionJson)
                    ?? throw new InvalidOperationException(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedContentReading_Text);
            }
            catch (Exception exception)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    new UserDialogContent(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheSavedContentReading_Text_Variant2, exception.Message));
                return;
            }

            // All archives are loaded and searched by the id saved in the definition, not by the
            // metadata's archive ids.
            var archives = await _catalogStore.GetArchivesAsync();
            // A deleted archive gives null and ends the resume.
            var archive = archives.FirstOrDefault(candidate => candidate.Id == definition.ArchiveId);
            if (archive is null)
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ResumeUnavailable_Text,
                    Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheArchiveUsedBy_Text);
                return;
            }

            // The archive root must exist on disk when the resume is requested. The check is not
            // repeated when the queued job actually starts.
            if (!Directory.Exists(archive.RootPath))
            {
                await _interaction.ShowMessageAsync(Text.Main_Jobs.ResumableJobs_ResumeJobAsync_ReconnectArchiveBeforeResuming_Text,
                    string.Format(CultureInfo.CurrentCulture,
                        Text.Main_Jobs.ResumableJobs_ResumeJobAsync_TheArchiveFolderFor_Text,
                        archive.RootPath));
                return;
            }

            // The arguments are positional. The second is fixed to true and two slots are null
            // whatever the saved definition holds. A missing FileScopePolicy becomes
            // FileScopePolicy.Default.
            var options = new ArchiveScanOptions(
                definition.Hashing,
                true,
                definition.SkipFilesWhoseMetadataIsUnchanged,
                definition.ApproveSuccessfulReads,
                definition.Scope,
                definition.RecoveryMode,
                definition.IncludedFileIds,
                definition.FileScopePolicy ?? FileScopePolicy.Default,
                definition.UseExplicitHashAlgorithms,
                definition.ManifestCandidates,
                null,
                definition.DecisionEvidenceChoice,
                null,
                definition.ReuseAcceptanceChecksums);
            // The operation name is computed once here and captured by the queued lambda.
            var archiveOperationName = GetOperationName(job.Name);
            // When no explicit file list was saved, the list is restored from the job's durable
            // items. The with expression copies the options record with only IncludedFileIds
            // replaced.
            if (options.IncludedFileIds is null
                && options.ContentReadScope is ArchiveContentReadScope.AcceptCurrentVersions
                    or ArchiveContentReadScope.AcceptCurrentVersions
                    or ArchiveContentReadScope.AcceptCurrentVersions)
            {
                options = options with
                {
                    IncludedFileIds = await GetDurableJobItemFileIdsAsync(job.Id)
                };
            }

            // Rebuilt claims use the final options, so they already reflect any file list restored
            // above.
            var claims = _jobClaimDefinitions.TryGetValue(job.Id, out var archiveClaims)
                ? archiveClaims
                : await CreateArchiveScanClaimDefinitionsAsync(
                    archive,
                    options);

            // Every check and every claim lookup is finished before this call, so a missing
            // archive or folder never reaches the row's resume preparation.
            if (!job.TryPrepareForResume())
            {
                return;
            }

            // The captured archive and options are the ones checked above, not values read again
            // when the job starts.
            QueueOperation(
                job.Name,
                metadata.ArchiveIds,
                metadata.Changes,
                metadata.DependsOn,
                metadata.StartMessage,
                (runningJob, token) => ExecuteArchiveScanJobAsync(runningJob, archive, options, archiveOperationName, token),
                existingJob: job,
                showFailureDialog: metadata.ShowFailureDialog,
                operationKind: metadata.Kind,
                definitionVersion: metadata.DefinitionVersion,
                definitionJson: metadata.DefinitionJson,
                resourceKeys: metadata.ResourceKeys,
                claimDefinitions: claims);
            // This status text differs from the other branches, but it is formatted the same way,
            // with the job name as its only argument.
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ResumeJobAsync_QueuedToContinueWithout_StatusMessage,
                job.Name);
        }
    }
}
