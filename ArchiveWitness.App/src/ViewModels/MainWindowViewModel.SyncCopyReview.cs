/*
 * Checks and starts a durable copy of selected files between two linked archives. It checks the
 * license and the required services, resolves both archives' settings, and prepares a plan from
 * the store. It then probes the destinations, checks dependencies, asks the user to review the
 * plan and checks free space. Next it confirms that writes are enabled, prepares resource claims
 * and queues the copy. The plan is disposed on every path except a successful queue. Any exception
 * is held until that disposal finishes and is then rethrown.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    private async Task ReviewSyncCopiesAsync(
        SyncSelectionRequest request,
        IUserInteractionService interaction,
        CancellationToken token)
    {
        // Without the sync capability the method returns before any plan exists, so nothing needs
        // disposing.
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.ArchiveSync))
        {
            return;
        }

        // Only a job store that also implements IArchiveSyncCopyPlanStore can prepare sync plans.
        // Missing write services give the same not-supported message.
        var store = _jobStore as IArchiveSyncCopyPlanStore
            ?? throw new NotSupportedException(ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_DurableSyncCopyingIs_Text);
        if (_controlledWrites is null || _writeAccess is null)
        {
            throw new NotSupportedException(ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_DurableSyncCopyingIs_Text);
        }

        // Both sides are resolved before the plan is prepared, so a failure here leaves nothing to
        // dispose.
        var leftPolicy = await _archiveSettingsResolver.ResolveAsync(request.Left, false, token);
        var rightPolicy = await _archiveSettingsResolver.ResolveAsync(request.Right, false, token);
        // Takes the union of both sides' digest algorithms; for example, left {A,B} and right
        // {B,C} give {A,B,C}. Both hashing policies later receive this same set.
        var digestAlgorithms = leftPolicy.DigestPolicy.AllAlgorithms
            .Concat(rightPolicy.DigestPolicy.AllAlgorithms)
            .Distinct()
            .ToArray();
        // Everything after this call runs inside the try, so the finally block covers the plan on
        // every path.
        var plan = await store.PrepareSyncCopyAsync(
            request.Link,
            request.Left,
            request.Right,
            request.Selection,
            token);
        var succeeded = false;
        PreparedResourceClaimSet? claims = null;
        Exception? failure = null;
        try
        {
            // A probe is needed only when some planned files need content writes. With 5 files
            // that are all evidence updates, no probe runs. Both archives are probed whichever way
            // data flows.
            if (plan.Files > plan.EvidenceUpdates)
            {
                // Evidence-only completion does not write file content and needs no destination probe.
                foreach (var destination in new[] { request.Left, request.Right })
                {
                    var destinationStatus = await ArchiveRootIdentityProbe.ProbeAsync(destination, token);
                    if (!destinationStatus.IsAvailable)
                    {
                        throw new IOException(destinationStatus.Message);
                    }
                }
            }

            // An empty plan shows a message and returns; the finally block still disposes the
            // plan.
            if (plan.Files == 0)
            {
                await interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_NothingToSynchronize_Text,
                    ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_TheSelectedFilesAre_Text);
                return;
            }

            // Dependencies are read once and reused for both availability checks, target discovery
            // and claim preparation.
            var dependencies = await plan.ReadDependenciesAsync(token);
            foreach (var requiredArchive in new[] { request.Left.Id, request.Right.Id })
            {
                // This first check runs before the review dialog.
                EnsurePreparedDependenciesAvailable(
                    requiredArchive,
                    dependencies,
                    operation: ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_SyncCopying_Text);
            }
            var accepted = await interaction.ReviewSyncCopyAsync(
                plan,
                request.Left,
                request.Right,
                request.Scope);
            // Declining the review returns, and the plan is disposed.
            if (!accepted)
            {
                return;
            }

            var recoverableDestinations = new List<Guid>();
            var spaceRequirements = await plan.ReadSpaceRequirementsAsync(token);
            foreach (var requirement in spaceRequirements)
            {
                // Any requirement whose id is not the left archive is treated as the right one.
                var destination = requirement.ArchiveId == request.Left.Id
                    ? request.Left
                    : request.Right;
                // Free space is the largest AvailableFreeSpace among drives whose root path is a
                // prefix of the destination root. The match ignores case on Windows. When no drive
                // matches, the value is -1, which falls below any non-negative requirement.
                var available = await Task.Run(
                    () => DriveInfo.GetDrives()
                        .Where(drive => destination.RootPath.StartsWith(drive.RootDirectory.FullName, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        .Select(drive => drive.AvailableFreeSpace)
                        .DefaultIfEmpty(-1L)
                        .Max(),
                    token);
                if (available >= requirement.StagedBytes)
                {
                    continue;
                }
                // Example: staged 10 GB, direct 6 GB. With 8 GB free and 3 replacements, the user
                // is prompted. With 5 GB free, or with no replacements, this throws.
                if (available < requirement.DirectBytes || requirement.Replacements == 0)
                {
                    throw new IOException(string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_NeedsAtLeastFree_Text,
                        destination.Name,
                        requirement.DirectBytes,
                        available));
                }
                var overwriteWithoutUndo = await interaction.ConfirmAsync(
                    ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_NotEnoughSpaceFor_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_NeedsFreeBytesFor_Text,
                        destination.Name,
                        requirement.StagedBytes,
                        available,
                        requirement.Replacements),
                    ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_OverwriteWithoutRecovery_Text);
                if (!overwriteWithoutUndo)
                {
                    return;
                }
                // Collects the ids of destinations where the user accepted overwriting without
                // recovery; the list goes into the definition.
                recoverableDestinations.Add(destination.Id);
            }

            // Checked once before claims are prepared; after this point only the claim work and
            // queuing observe the token.
            token.ThrowIfCancellationRequested();
            // The targets are the archives of the paths the plan writes: a relative-path claim key
            // starts with its archive's hyphenated Guid, the first 36 characters.
            var plannedTargets = dependencies.Claims
                .Where(claim => claim.ResourceKind == ResourceKind.RelativePath &&
                                claim.Effects.HasFlag(ResourceEffect.PhysicalWrite))
                .Select(claim => Guid.Parse(claim.ResourceKey[..36]))
                .Distinct()
                .ToArray();
            // Every written archive must have writes enabled. If a target id is not in Archives,
            // First throws its own InvalidOperationException.
            foreach (var target in plannedTargets)
            {
                if (!IsWriteEnabledFor(target))
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_EnableFileChangesFor_Text,
                        Archives.First(archive => archive.Id == target).Name));
                }
            }

            // Repeats the dependency check after all dialogs, just before claims are prepared.
            foreach (var requiredArchive in new[] { request.Left.Id, request.Right.Id })
            {
                EnsurePreparedDependenciesAvailable(
                    requiredArchive,
                    dependencies,
                    operation: ArchiveWitness.App.Text.Comparison_ArchiveSync.SyncCopy_ReviewSyncCopiesAsync_SyncCopying_Text);
            }
            // Claim preparation runs on a thread-pool thread; the result is handed to the queued
            // work.
            claims = await Task.Run(() => PrepareResourceClaimSet(dependencies.Claims, true), token);

            // The status-sync flag is passed twice; the earlier argument is true only when status
            // sync is on and the plan has authority changes.
            var definition = new ArchiveSyncCopyDefinition(
                request.Link,
                request.Left,
                request.Right,
                leftPolicy.Hashing with { Algorithms = digestAlgorithms },
                rightPolicy.Hashing with { Algorithms = digestAlgorithms },
                leftPolicy.FileScopePolicy,
                rightPolicy.FileScopePolicy,
                _clock.UtcNow,
                plan.Files,
                plan.Bytes,
                plannedTargets,
                plan.RemovalMode,
                plan.SyncArchiveStatus && plan.AuthorityChanges > 0,
                recoverableDestinations,
                plan.SyncArchiveStatus);
            // The flag is set only after queuing returns, so an exception while queuing still
            // disposes the plan.
            QueueSyncCopies(definition, plan, null, claims, request.AfterCompletion);
            succeeded = true;
        }
        catch (Exception exception)
        {
            // Holding the exception lets the asynchronous disposal in finally complete first.
            failure = exception;
        }
        finally
        {
            if (!succeeded)
            {
                // A successful start must retain the plan; every other outcome discards it.
                await plan.DisposeAsync();
            }
        }
        if (failure is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace rather than
            // starting a new one here.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
