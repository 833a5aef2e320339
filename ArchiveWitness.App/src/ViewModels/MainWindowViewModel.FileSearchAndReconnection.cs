/*
 * Loads one page of file search results together with the digest values, effective digest policies
 * and optional selection summary that describe it, and reconnects an archive to a reviewed
 * replacement root. The search loader only reads view-model fields and returns everything as a
 * tuple for the caller to apply. The reconnect method resolves the archive from the catalog, then
 * reconnects it through the archive-management service when one is present or else by editing and
 * upserting the record itself. After that it reloads the archive list and completes the job.
 */
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    private async Task<(
        FileSearchPage Page,
        FileIntegrityRecord[] Records,
        IReadOnlyList<FileDigestDisplayValue> DigestValues,
        IReadOnlyDictionary<Guid, DigestAlgorithmPolicy> EffectivePolicies,
        FileSelectionSummary? PreservedSelection)>
        LoadFileSearchDataAsync(
            FileSearchQuery query,
            FileSearchQuery? preservedAllMatchingQuery,
            bool reuseKnownTotalCount,
            CancellationTokenSource cancellation)
    {
        // Paged stores receive the cached _fileResultTotalCount only when reuseKnownTotalCount is
        // true, and null otherwise; any other store goes through LoadFallbackPageAsync.
        FileSearchPage page;
        if (_catalogStore is IPagedFileSearchStore pagedStore)
        {
            page = await pagedStore.SearchFilePageAsync(
                    query,
                    reuseKnownTotalCount ? _fileResultTotalCount : null,
                    cancellation.Token)
                .ConfigureAwait(false);
        }
        else
        {
            page = await LoadFallbackPageAsync(query, cancellation.Token).ConfigureAwait(false);
        }

        // The records are materialized once, so both loaders and the returned tuple work on the
        // same array.
        var records = page.Records.ToArray();
        var digestValues = await LoadDigestDisplayValuesAsync(records, cancellation.Token)
            .ConfigureAwait(false);

        var effectivePolicies = await LoadEffectiveDigestPoliciesAsync(records, cancellation.Token)
            .ConfigureAwait(false);

        FileSelectionSummary? preservedSelection = null;
        // A summary is produced only when a preserved all-matching query exists and the store is
        // paged; otherwise it stays null even if a query was given.
        if (preservedAllMatchingQuery is not null && _catalogStore is IPagedFileSearchStore summaryStore)
        {
            preservedSelection = await summaryStore
                .SummarizeFileSelectionAsync(preservedAllMatchingQuery, cancellation.Token)
                .ConfigureAwait(false);
        }

        return (page, records, digestValues, effectivePolicies, preservedSelection);
    }

    /// <summary>
    /// Records the reviewed replacement root for an archive, reloads the
    /// archive list and completes the reconnect job.
    /// </summary>
    private async Task AnnotateInterruptedMissingArchiveReconnectionJobAsync(
        JobRowViewModel job,
        Guid archiveId,
        string fullPath,
        string? candidateIdentity,
        CancellationToken cancellationToken)
    {
        // This throws when the archive id is no longer in the catalog, before any state changes.
        var current = (await _catalogStore.GetArchivesAsync(cancellationToken))
            .FirstOrDefault(archive => archive.Id == archiveId)
            ?? throw new InvalidOperationException(Main_Archives.ArchiveManagement_ReconnectArchiveAsync_TheArchiveIsNo_Text);
        var lastSeenAtUtc = _clock.UtcNow;
        // Without archive management, an updated copy is built here, marked online and available,
        // with its suggested root cleared.
        var connected = _archiveManagement is null
            ? current with
            {
                RootPath = fullPath,
                VolumeIdentity = candidateIdentity,
                IsOnline = true,
                LastSeenAtUtc = lastSeenAtUtc,
                RootState = ArchiveRootState.Available,
                SuggestedRootPath = null
            }
            : await _archiveManagement.ReconnectAsync(
                current,
                fullPath,
                candidateIdentity,
                lastSeenAtUtc,
                cancellationToken);
        _writeAccess?.Disable(connected.Id);
        // Only the locally built record is upserted here.
        if (_archiveManagement is null)
            await _catalogStore.UpsertArchiveAsync(connected, cancellationToken);
        var completionMessage = string.Format(
            CultureInfo.CurrentCulture,
            Main_Archives.ArchiveManagement_ReconnectArchiveAsync_ReconnectedAtFileChanges_result,
            connected.Name,
            connected.RootPath);
        // The reload runs before the job is completed, so if it throws, the job is not marked
        // COMPLETED.
        await ReloadArchivesAsync(
            connected.Id,
            false,
            null,
            false,
            true);
        // The job and the status bar show the same formatted message.
        job.Complete("COMPLETED", completionMessage);
        StatusMessage = completionMessage;
    }
}
