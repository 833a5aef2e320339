/*
 * Accepts the current observed locations of selected catalog files as their expected locations.
 * The command narrows the action selection to files that can be accepted and asks for
 * confirmation, using singular or plural wording. After confirmation it queues a background
 * operation over the archives those files belong to. The operation applies the decisions through a
 * bulk store when the catalog store supports one, and otherwise file by file. It then reloads the
 * archives with the filter captured before queuing and reports how many locations were accepted.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    [RelayCommand]
    private async Task AcceptObservedLocationsAsync()
    {
        // When everything matching is selected, acceptance goes through the filter-based path for
        // locations instead of enumerating candidates here.
        if (HasAllMatchingSelection)
        {
            await AcceptMatchingFilesAsync(FileAcceptanceFilter.Locations);
            return;
        }

        var candidates = GetActionSelection()
            .Where(static file => file.CanAcceptAsExpected)
            .ToArray();
        // If no selected file qualifies or the command is not allowed right now, it returns
        // without showing a dialog.
        if (candidates.Length == 0 || !CanAcceptObservedLocationsNow)
        {
            return;
        }

        // For one file the dialog names its primary path in backticks. For several files, the
        // count goes into a localized template, so three candidates give the plural text with 3.
        var location = candidates.Length == 1
            ? $"`{candidates[0].PrimaryPath}`"
            : string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_UnexpectedFiles_Text, candidates.Length);
        var confirmed = await _interaction.ConfirmAsync(
            candidates.Length == 1 ? Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptLocation_Text : Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptLocations_Text,
            new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptThisLocationWithout_Text, location),
                Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_ThisAcceptsTheLocation_Text),
            candidates.Length == 1 ? Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptLocation_Text_Variant2 : string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptLocations_Text_Variant2, candidates.Length),
            Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_Cancel_Text);
        if (!confirmed)
        {
            return;
        }

        // The archive filter is read now so that the reload at the end of the job uses the
        // selection in effect when the command ran.
        var archiveFilterId = SelectedArchive?.Id;
        var preserveAllArchives = SelectedArchive?.IsAllArchives == true;
        var candidateIds = candidates.Select(static candidate => candidate.Id).ToArray();
        // The distinct archive ids tell the queued operation which archives it touches, so two
        // files from the same archive yield one id.
        var archiveIds = candidates.Select(static candidate => candidate.Record.ArchiveId).Distinct().ToArray();
        QueueOperation(
            candidates.Length == 1 ? string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptObservedLocation_Text, candidates[0].FileName) : string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptObservedLocations_Text, candidates.Length),
            archiveIds,
            OperationFacts.LocationFindings | OperationFacts.Inventory,
            OperationFacts.Inventory,
            Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_RecheckingTheSelectedObserved_Text,
            async (job, token) =>
            {
                var reason = Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_FileLocationExplicitlyAccepted_reason;
                var accepted = 0L;
                // On the bulk path the store applies every acceptance itself and returns the
                // number it applied. Its progress reports are forwarded to the job.
                if (_catalogStore is IBulkCatalogDecisionStore bulkDecisionStore)
                {
                    var decisionProgress = new Progress<BulkCatalogDecisionProgress>(value => job.Report(CreateCatalogDecisionProgress(value)));
                    var result = await bulkDecisionStore.ApplyObservedLocationAcceptanceAsync(candidateIds, _clock.UtcNow, reason, decisionProgress, token, job.Id);
                    accepted = result.AppliedItems;
                }
                else
                {
                    foreach (var id in candidateIds)
                    {
                        // Each record is re-read inside the job. Missing files are skipped and not
                        // counted, as are files that are no longer observed-only and present, and
                        // files with a pending relocation review.
                        var current = await _catalogStore.GetFileAsync(id, token);
                        if (current is null || !current.IsObservedOnly || current.PresenceState != PresenceState.Present ||
                            current.RelocationReviewState == RelocationReviewState.Pending ||
                            current.RelocationReviewState == RelocationReviewState.Pending)
                        {
                            continue;
                        }

                        current.AdoptLocationAsExpected(reason);
                        await _catalogStore.UpsertFileAsync(current, token);
                        accepted++;
                    }
                }

                // The plural suffix is empty only when exactly one location was accepted, so 1
                // gives the singular message while 0 or 2 give the plural.
                var message = string.Format(CultureInfo.CurrentCulture, Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_AcceptedObservedLocationAs_message, accepted, accepted == 1 ? string.Empty : Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAsync_S_Text);
                // Archives are reloaded before the job is marked complete and the status message
                // is set.
                await ReloadArchivesAsync(archiveFilterId, preserveAllArchives);
                job.Complete("COMPLETED", message);
                StatusMessage = message;
            },
            claimDefinitions: CreateFileClaimDefinitions(
                candidates.Select(static candidate => candidate.Record),
                ResourceEffect.None | ResourceEffect.UpdateMetadata | ResourceEffect.PhysicalWrite | ResourceEffect.None));
    }

    /// <summary>
    /// Converts bulk decision progress into the Finalizing phase of ArchiveScanProgress. It copies
    /// the total and completed item counts, casts the decision phase to OperationNotice, and sets
    /// the other counters to zero.
    /// </summary>
    private static ArchiveScanProgress CreateCatalogDecisionProgress(BulkCatalogDecisionProgress value) => new(
        ArchiveScanPhase.Finalizing,
        value.TotalItems,
        value.CompletedItems,
        0,
        0,
        0,
        null,
        (OperationNotice)value.Phase,
        0,
        Text.Main_FileInspector.SelectionContext_CreateCatalogDecisionProgress_Decisions_Text);
}
