/*
 * Covers three flows: queueing a confirmed peer desired-version decision as a job, applying
 * checksum manifest decisions inside a job, and opening the manifest import workbench. For the
 * peer decision, the caller validates the request, loads both archives and both files, and checks
 * the planned resource use against claims held by existing jobs. It then queues an operation whose
 * body calls ExecutePeerDesiredVersionJobAsync. A TaskCompletionSource links the queued job back
 * to the awaiting caller: the job body sets the result, and a snapshot handler faults or cancels
 * the task if the run ends without one. Both job bodies reload the archive presentation and set
 * StatusMessage from the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using System.IO.Compression;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.Infrastructure;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;


namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Does not return once the job is queued; it awaits the completion task, which resolves only
    /// when the queued job sets a result or the snapshot handler cancels or faults it. Every check
    /// before queueing throws instead of queueing a failing job.
    /// </summary>
    public async Task<PeerDesiredVersionResult> QueuePeerDesiredVersionAsync(PeerDesiredVersionRequest request)
    {
        if (_peerComparisonStore is null)
        {
            throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionAsync_PeerComparisonStorageIs_Text);
        }

        // A default ConfirmedAtUtc is rejected before any catalog lookup or queueing takes place.
        if (request.ConfirmedAtUtc == default)
        {
            throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionAsync_TheDesiredVersionChange_Text);
        }

        // Any missing archive or file throws from inside the loader. CancellationToken.None means
        // this step cannot be cancelled.
        var (sourceArchive, targetArchive, sourceFile, targetFile) =
            await LoadPeerDesiredVersionContextAsync(request, CancellationToken.None).ConfigureAwait(true);
        // Availability is judged against the claims that existing jobs currently hold. The
        // fallback text is used only when a denial comes without its own explanation.
        var availability = GetPeerDesiredVersionAvailability(request, sourceFile, targetFile);
        if (!availability.IsAllowed)
        {
            throw new InvalidOperationException(availability.Explanation
                ?? Text.Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionAsync_AnotherRetainedJobMay_Text);
        }

        // Claims are built from the target file alone and handed to the queued operation, so the
        // job holds them while it runs.
        var claims = CreatePeerDesiredVersionClaims(targetFile);
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside TrySetResult, which is called from the job body or the snapshot handler.
        var completion = new TaskCompletionSource<PeerDesiredVersionResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        QueuePeerDesiredVersionOperation(
            request,
            sourceArchive,
            targetArchive,
            sourceFile,
            targetFile,
            claims,
            completion);
        return await completion.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Serves both a fresh queue, with a completion and no existing job, and a re-queue of an
    /// existing job. When retainedMetadata is given, each of its values replaces the matching
    /// default, and existingJob supplies the job name.
    /// </summary>
    private void QueuePeerDesiredVersionOperation(
        PeerDesiredVersionRequest request,
        ArchiveCatalog sourceArchive,
        ArchiveCatalog targetArchive,
        FileIntegrityRecord sourceFile,
        FileIntegrityRecord targetFile,
        IReadOnlyList<ResourceClaimDefinition> claims,
        TaskCompletionSource<PeerDesiredVersionResult>? completion = null,
        JobRowViewModel? existingJob = null,
        DurableOperationMetadata? retainedMetadata = null)
    {
        // The request is always serialized, but this JSON is used only when there is no retained
        // definition.
        var definitionJson = JsonSerializer.Serialize(request);
        // In the argument fallbacks, | binds tighter than ??, so each whole OR chain is the
        // default and applies only when retainedMetadata is null.
        QueueOperation(
            existingJob?.Name ?? string.Format(
                CultureInfo.CurrentCulture,
                Text.Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_ChooseDesiredPeerVersion_Text,
                targetArchive.Name,
                targetFile.RelativePath),
            [targetArchive.Id, sourceArchive.Id],
            retainedMetadata?.Changes ?? OperationFacts.None | OperationFacts.None | OperationFacts.Inventory,
            retainedMetadata?.DependsOn ?? OperationFacts.ArchiveRoot | OperationFacts.None | OperationFacts.None | OperationFacts.Inventory | OperationFacts.Inventory,
            retainedMetadata?.StartMessage ?? Text.Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_ApplyingTheConfirmedDesired_Text,
            async (liveJob, cancellationToken) =>
            {
                // If this call throws, the result is never set here. In that case the snapshot
                // handler is what ends the caller's wait. TrySetResult does not throw if the task
                // has already ended.
                var result = await ExecutePeerDesiredVersionJobAsync(
                    liveJob,
                    request,
                    targetArchive.Id,
                    cancellationToken).ConfigureAwait(true);
                completion?.TrySetResult(result);
            },
            existingJob is null
                ? job =>
                {
                    // Attached only for fresh jobs, because a re-queued existing job has no caller
                    // waiting on a completion.
                    job.SnapshotChanged += (_, _) =>
                    {
                        // A fresh job completes the task from its own body, so this handler only
                        // covers a run that ended without setting a result; the null check also
                        // ends here when no caller is waiting, a job that still runs or waits
                        // keeps the caller waiting, and a completed job's body sets the result
                        // right after it completes.
                        if (completion?.Task.IsCompleted != false || job.RetainsExecutionState || job.IsCompleted)
                        {
                            return;
                        }

                        if (job.State == "CANCELLED")
                        {
                            // A cancelled run is passed on as a cancellation rather than hanging.
                            completion.TrySetCanceled();
                        }
                        else
                        {
                            // Any end state other than cancellation faults the caller's task, with
                            // the job's CurrentFile text as the exception message.
                            completion.TrySetException(new InvalidOperationException(job.CurrentFile));
                        }
                    };
                }
                : null,
            existingJob,
            retainedMetadata?.ShowFailureDialog ?? false,
            PeerDesiredVersionOperationKind,
            retainedMetadata?.DefinitionVersion ?? 1,
            retainedMetadata?.DefinitionJson ?? definitionJson,
            retainedMetadata?.ResourceKeys ?? [],
            claims);
    }

    /// <summary>
    /// Runs as the queued job body. It adopts the decision, records a findings row, refreshes
    /// duplicate states, reloads the view, and completes the job. The returned result is what the
    /// caller's completion receives.
    /// </summary>
    private async Task<PeerDesiredVersionResult> ExecutePeerDesiredVersionJobAsync(
        JobRowViewModel job,
        Core.Services.PeerDesiredVersionRequest request,
        Guid targetArchiveId,
        CancellationToken cancellationToken)
    {
        // If the store is missing at run time, the job throws before adopting anything.
        if (_peerComparisonStore is null)
        {
            throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_ExecutePeerDesiredVersionJobAsync_PeerComparisonStorageIs_Text);
        }

        // The with expression makes a copy carrying this job's Id, so the stored decision is tied
        // to this run. The captured request is left unchanged.
        var result = await _peerComparisonStore.AdoptPeerDesiredVersionAsync(
            request with { JobId = job.Id },
            cancellationToken);
        // The file is read again after adoption, so the result row uses the updated record. If the
        // file is no longer found, or there is no job store, no result row is saved.
        var refreshedFile = await _catalogStore.GetFileAsync(request.TargetFileId, cancellationToken);
        if (_jobStore is not null && refreshedFile is not null)
        {
            // The row key is the file Id formatted with "D", meaning hyphenated hex digits, and
            // its message is the adoption message.
            await _jobStore.SaveJobResultsAsync(
                job.Id,
                [new JobFileResult(
                    JobResultCategory.Findings,
                    refreshedFile.Id.ToString("D"),
                    refreshedFile.ArchiveId,
                    refreshedFile.Id,
                    refreshedFile.RelativePath,
                    result.Message)],
                cancellationToken);
        }
        // Runs before the reload, so the reloaded presentation sees the refreshed duplicate
        // states.
        await _catalogStore.RefreshDuplicateStatesAsync(targetArchiveId, cancellationToken);
        // A reload failure does not fail the job, because the decision is already saved. It is
        // kept as a note that includes the exception message.
        try
        {
            await ReloadArchivePresentationAsync(targetArchiveId);
        }
        catch (Exception refreshFailure)
        {
            job.RecordNote(string.Format(
                CultureInfo.CurrentCulture,
                Text.Comparison_ArchiveSync.PeerDesiredVersion_ExecutePeerDesiredVersionJobAsync_TheDecisionWasSaved_Text,
                refreshFailure.Message));
        }
        job.RecordNote(Text.Comparison_ArchiveSync.PeerDesiredVersion_ExecutePeerDesiredVersionJobAsync_TheDecisionSucceededBecause_Text);
        // Sets this fixed completion state and the adoption message on every successful run.
        job.Complete("COMPLETED — TARGET MISMATCH", result.Message);
        StatusMessage = result.Message;
        return result;
    }

    /// <summary>
    /// Reads the full archive list and picks the source and target by Id. Each missing archive or
    /// file throws its own message. The two file reads run one after the other.
    /// </summary>
    private async Task<(ArchiveCatalog SourceArchive, ArchiveCatalog TargetArchive, FileIntegrityRecord SourceFile, FileIntegrityRecord TargetFile)>
        LoadPeerDesiredVersionContextAsync(
            PeerDesiredVersionRequest request,
            CancellationToken cancellationToken = default)
    {
        var archives = await _catalogStore.GetArchivesAsync(cancellationToken);
        var sourceArchive = archives.FirstOrDefault(archive => archive.Id == request.SourceArchiveId)
            ?? throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_LoadPeerDesiredVersionContextAsync_TheSourceArchiveIs_Text);
        var targetArchive = archives.FirstOrDefault(archive => archive.Id == request.TargetArchiveId)
            ?? throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_LoadPeerDesiredVersionContextAsync_TheTargetArchiveIs_Text);
        return (
            sourceArchive,
            targetArchive,
            await _catalogStore.GetFileAsync(request.SourceFileId, cancellationToken)
                ?? throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_LoadPeerDesiredVersionContextAsync_TheChosenSourceFile_Text),
            await _catalogStore.GetFileAsync(request.TargetFileId, cancellationToken)
                ?? throw new InvalidOperationException(Text.Comparison_ArchiveSync.PeerDesiredVersion_LoadPeerDesiredVersionContextAsync_TheTargetFileIs_Text));
    }

    /// <summary>
    /// Describes the resources this decision would touch and asks ResourceClaimPolicy whether any
    /// claim held by an existing job blocks it.
    /// </summary>
    private ActionAvailability GetPeerDesiredVersionAvailability(
        PeerDesiredVersionRequest request,
        FileIntegrityRecord sourceFile,
        FileIntegrityRecord targetFile)
    {
        // ORing a flag value with itself changes nothing, so the repeated None terms reduce this
        // to ReadContent | None.
        const ResourceEffect effect = ResourceEffect.None
            | ResourceEffect.None
            | ResourceEffect.None
            | ResourceEffect.None
            | ResourceEffect.ReadContent
            | ResourceEffect.None;
        var description = Text.Comparison_ArchiveSync.PeerDesiredVersion_GetPeerDesiredVersionAvailability_TheReviewedPeerPaths_factDescription;
        // Six dependencies in total: each file by its file key; each archive key with
        // PhysicalWrite added, under ResourceKind.File; and each archive key under
        // ResourceKind.ArchiveInventory.
        var additionalDependencies = new List<ActionResourceDependency>
        {
            new(
                ResourceKind.File,
                ResourceClaimKeys.File(sourceFile.Id),
                effect,
                description),
            new(
                ResourceKind.File,
                ResourceClaimKeys.File(targetFile.Id),
                effect,
                description),
            new(
                ResourceKind.File,
                ResourceClaimKeys.Archive(request.SourceArchiveId),
                effect | ResourceEffect.PhysicalWrite,
                description),
            new(
                ResourceKind.File,
                ResourceClaimKeys.Archive(request.TargetArchiveId),
                effect | ResourceEffect.PhysicalWrite,
                description),
            new(ResourceKind.ArchiveInventory, ResourceClaimKeys.Archive(request.SourceArchiveId), effect, description),
            new(ResourceKind.ArchiveInventory, ResourceClaimKeys.Archive(request.TargetArchiveId), effect, description)
        };
        // Flattens every job's claim definitions into held claims, each tagged with its owner's
        // Id, name and persistent state.
        return ResourceClaimPolicy.Evaluate(
            _jobClaimDefinitions.SelectMany(pair =>
            {
                // A definition set whose key has no entry in _claimOwners contributes no claims,
                // so it cannot block this action.
                if (!_claimOwners.TryGetValue(pair.Key, out var owner))
                {
                    return Array.Empty<ResourceClaim>();
                }

                return pair.Value.Select(definition =>
                    new ResourceClaim(
                        owner.Id,
                        owner.Name,
                        owner.GetPersistentState(),
                        definition.ResourceKind,
                        definition.ResourceKey,
                        definition.Effects,
                        definition.DisplayName));
            }),
            additionalDependencies,
            Text.Comparison_ArchiveSync.PeerDesiredVersion_GetPeerDesiredVersionAvailability_ChooseDesiredPeerVersion_Text);
    }

    /// <summary>
    /// Only the target file, including its duplicate groups, and the target archive's inventory are
    /// claimed. The combined list is passed through NormalizeClaimDefinitions before it is
    /// returned.
    /// </summary>
    private static ResourceClaimDefinition[] CreatePeerDesiredVersionClaims(FileIntegrityRecord targetFile)
    {
        const ResourceEffect peerDesiredVersionEffect = ResourceEffect.None
            | ResourceEffect.ReadContent
            | ResourceEffect.None;
        return NormalizeClaimDefinitions([
            .. CreateFileClaimDefinitions(
                [targetFile],
                peerDesiredVersionEffect,
                includeDuplicateGroups: true),
            .. CreateArchiveClaimDefinitions([targetFile.ArchiveId], OperationFacts.Inventory)
        ]);
    }

    /// <summary>
    /// Applies manifest decisions through the catalog store and completes the job with a count
    /// summary. The request is first stamped with this job's Id as PresentationJobId.
    /// </summary>
    private async Task ExecuteChecksumManifestWorkbenchJobAsync(
        JobRowViewModel job,
        Core.Services.ChecksumManifestApplyRequest request,
        CancellationToken cancellationToken)
    {
        request = request with { PresentationJobId = job.Id };
        // Throws when the catalog store lacks manifest support, so the job fails before any
        // decision is applied.
        if (_catalogStore is not IChecksumManifestStore manifestStore)
        {
            throw new InvalidOperationException(
                Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_ChecksumFileDecisionsAre_Text);
        }

        // The progress-reporting overload is used when the store supports it. Progress<T> posts
        // each report to the context captured when it was constructed, and each value is converted
        // before job.Report.
        var result = manifestStore is IChecksumManifestProgressStore progressStore
            ? await progressStore.ApplyChecksumManifestDecisionsAsync(
                request,
                new Progress<BulkCatalogDecisionProgress>(
                    value => job.Report(CreateCatalogDecisionProgress(value))),
                cancellationToken)
            : await manifestStore.ApplyChecksumManifestDecisionsAsync(
                request,
                cancellationToken);
        // Each count is followed by its plural suffix. For example, AcceptedReferences 1 gets an
        // empty suffix and 2 gets the S text. ExpectedMissingFiles uses the Y/Ies pair instead.
        var message = string.Format(
            CultureInfo.CurrentCulture,
            Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_AppliedChecksumFileDecisions_message,
            request.SourceName,
            result.AcceptedReferences,
            result.AcceptedReferences == 1 ? string.Empty : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text,
            result.ExpectedMissingFiles,
            result.ExpectedMissingFiles == 1 ? Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Y_Text : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_Ies_Text,
            result.ExternalCurrentObservations,
            result.ExternalCurrentObservations == 1 ? string.Empty : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text,
            result.LocationsMarkedUnexpected,
            result.LocationsMarkedUnexpected == 1 ? string.Empty : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text,
            result.SkippedItems,
            result.SkippedItems == 1 ? string.Empty : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text);
        // The superseded-sets sentence is added only when the count is above zero.
        if (result.SupersededReferenceSets > 0)
        {
            message += string.Format(
                CultureInfo.CurrentCulture,
                Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_DecisionEstablishedANew_message,
                result.SupersededReferenceSets,
                result.SupersededReferenceSets == 1 ? string.Empty : Text.Comparison_ManifestImport.ChecksumManifests_ExecuteChecksumManifestWorkbenchJobAsync_S_Text);
        }

        // A failed reload propagates from here, so the job is not completed by this method in that
        // case.
        await ReloadArchivePresentationAsync(request.ArchiveId);
        job.Complete("COMPLETED", message);
        StatusMessage = message;
    }

    /// <summary>
    /// Returns silently when the item has no catalog or the peer store lacks manifest comparison
    /// support. Otherwise it builds, configures and shows a workbench limited to this one archive.
    /// </summary>
    public async Task ImportChecksumManifestAsync(ArchiveListItemViewModel item)
    {
        if (item.Catalog is null || _peerComparisonStore is not IManifestComparisonStore)
        {
            return;
        }

        // The workbench receives only this item's catalog and Id, and GetManifestImportPageSize as
        // its page-size source.
        var workbench = new ComparisonWorkbenchViewModel(
            _peerComparisonStore,
            _clock,
            _interaction,
            [item.Catalog],
            item.Id,
            false,
            null,
            GetManifestImportPageSize);
        // A null profile list is passed as empty. The callbacks save profiles against this item,
        // review imports, check write access, and resolve this item's import policies.
        workbench.ConfigureManifestImport(
            item.Catalog,
            _settings.ManifestImportProfiles ?? [],
            profiles => SaveManifestImportProfileAsync(item, profiles),
            ReviewManifestImportAsync,
            IsWriteEnabledFor,
            async cancellationToken => await ResolveManifestImportPoliciesAsync(item, cancellationToken),
            item);
        // Workspace preferences are loaded from settings, and changes are saved through
        // SaveManifestImportWorkspacePreferencesAsync.
        workbench.ConfigureWorkspace(
            _settings.ManifestImportWorkspace,
            SaveManifestImportWorkspacePreferencesAsync);
        // Awaits the interaction's show call and resumes on the captured context because of
        // ConfigureAwait(true).
        await _interaction.ShowComparisonWorkbenchAsync(workbench).ConfigureAwait(true);
    }
}
