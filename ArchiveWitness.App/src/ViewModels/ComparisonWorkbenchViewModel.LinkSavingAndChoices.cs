/*
 * Saves the workbench's peer link configuration and defines the small choice types the workbench
 * lists show. SaveLinkAsync sends manifest imports to the profile save. Otherwise it builds a link
 * from the current selections, checks the mappings and the archive pair, and writes it to the
 * store under a gate. It then updates the status only, replaces the entry in Links, or refreshes
 * the session. A generation snapshot and the disposal flags let it drop results that arrive after
 * the link changed or the workbench closed.
 */
using System.Threading;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// True when the link joins the same two archives, in either order.
    /// </summary>
    private static bool IsExactPair(PeerArchiveLink link, PeerArchiveChoiceViewModel left, PeerArchiveChoiceViewModel right) =>
        link.LeftArchiveId == left.Id && link.RightArchiveId == right.Id ||
        link.LeftArchiveId == right.Id && link.RightArchiveId == left.Id;

    /// <summary>
    /// Failures are shown through ReportConfigurationError instead of being thrown, and a
    /// cancellation requested through the token ends the save silently.
    /// </summary>
    private async Task SaveLinkAsync(CancellationToken token = default)
    {
        if (IsManifestImport)
        {
            await SaveManifestProfileAsync(token);
            return;
        }
        // Returning while _loadingSelection is set keeps saves out of the window below where Links
        // and SelectedLink are swapped.
        if (_loadingSelection || _disposed) return;
        var left = LeftArchive; var right = RightArchive;
        if (left is null || right is null || left.Id == right.Id || string.IsNullOrWhiteSpace(LinkName))
        {
            ReportConfigurationError(Comparison_ArchiveSync.SaveLinkAsync_ChooseTwoDifferentArchives_Text);
            return;
        }
        // If _linkGeneration differs after an await, the result belongs to an earlier link choice,
        // so it is ignored and its error is not shown.
        var generation = _linkGeneration;
        var existingLink = SelectedLink?.Link;
        // An unsaved link takes _draftLinkId, so repeated saves of the same draft keep one id.
        var id = existingLink?.Id ?? _draftLinkId;
        var now = _clock.UtcNow;
        // An update keeps the stored CreatedAtUtc, while a new link gets now for both timestamps.
        // The sync master is always Left.
        var draft = new PeerArchiveLink(id, left.Id, right.Id, LinkName.Trim(), existingLink?.CreatedAtUtc ?? now, now, (ArchiveSyncMode)SyncModeIndex, PeerComparisonSideKind.Left, SyncArchiveStatus, DeletePermanently ? ArchiveDeleteMode.Permanent : ArchiveDeleteMode.RecycleBin);
        var mappings = CapturePeerMappings(id);
        try
        {
            if (mappings.Length == 0) throw new ArgumentException(Comparison_ArchiveSync.SaveLinkAsync_AddAtLeastOne_Text);
            // The normalized result is discarded. The call is made only so that invalid mappings
            // throw into the catch below.
            _ = OrderedPathMappingPolicy.NormalizeAndValidate(mappings.Select(m => new OrderedPathMapping(m.Id, m.Ordinal, m.LeftPrefix, m.RightPrefix)).ToArray(), nameof(mappings));
            // Rejects a second link for the same pair in either order. The link being saved is
            // excluded by its id.
            if (Links.Any(link => link.Link.Id != id && IsExactPair(link.Link, left, right))) throw new InvalidOperationException(Comparison_ArchiveSync.SaveLinkAsync_TheseArchivesAlreadyHave_Text);
            // Serializes store writes so two saves of the same link cannot interleave.
            await _saveGate.WaitAsync(token);
            PeerArchiveLink saved;
            try { saved = await _store.SaveLinkAsync(draft, mappings, token); }
            finally { _saveGate.Release(); }
            if (_disposed || generation != _linkGeneration) return;
            // Nothing in the list needs to change when the stored link equals the current
            // selection and the mappings equal the last saved set.
            if (SelectedLink?.Link == saved && _savedMappings.SequenceEqual(mappings))
            {
                HasPendingConfigurationChanges = false;
                ConfigurationStatus = Comparison_ArchiveSync.SaveLinkAsync_SavedAutomatically_ConfigurationStatus;
                return;
            }
            var index = Links.ToList().FindIndex(link => link.Link.Id == saved.Id);
            var choice = LinkChoice(saved);
            _loadingSelection = true;
            // An index of -1 means the link is new and is appended; otherwise its entry is
            // replaced.
            if (index < 0) Links.Add(choice); else Links[index] = choice;
            SelectedLink = choice;
            _loadingSelection = false;
            if (token.IsCancellationRequested) return;
            HasPendingConfigurationChanges = false;
            ConfigurationStatus = Comparison_ArchiveSync.SaveLinkAsync_SavedAutomatically_ConfigurationStatus;
            // A dialog close can request disposal while the bounded save above is
            // running. Do not start new explicit UI/native work after Shutdown.
            if (_disposing) return;
            // Changing only the sync mode of an existing link with a live session skips the full
            // refresh. A missing session, a new link, a changed archive or different mappings all
            // force it.
            var needsFullRefresh = _session is null || existingLink is null || existingLink.LeftArchiveId != saved.LeftArchiveId || existingLink.RightArchiveId != saved.RightArchiveId || !_savedMappings.SequenceEqual(mappings);
            // This must run after the comparison above, which reads the previous set.
            _savedMappings = mappings;
            if (needsFullRefresh) await RefreshSavedConfigurationAsync();
            else if (_session is not null && (existingLink.SyncMode != saved.SyncMode || existingLink.SyncMaster != saved.SyncMaster || existingLink.SyncArchiveStatus != saved.SyncArchiveStatus))
            {
                // Keeps a local copy so the check after the await can tell whether the session was
                // replaced meanwhile.
                var session = _session;
                await session.SetDefaultsAsync(saved.SyncMode, PeerComparisonSideKind.Left, saved.SyncArchiveStatus, token);
                if (_disposed || generation != _linkGeneration || session != _session) return;
                _previewMode = saved.SyncMode; _previewArchiveData = saved.SyncArchiveStatus;
                await RefreshFolderSummariesAsync();
                await LoadPageAsync(_pageIndex);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only errors for the current generation are reported, with the exception message
            // appended.
            if (generation == _linkGeneration) ReportConfigurationError(Comparison_ArchiveSync.SaveLinkAsync_NotSaved_Text + ex.Message);
        }
    }
}

public sealed partial class ManifestProfileChoice(ManifestImportProfile initial) : ObservableObject
{
    [ObservableProperty] private ManifestImportProfile profile = initial;
    /// <summary>
    /// Id and the displayed name follow Profile, so replacing the profile also changes both.
    /// </summary>
    public Guid Id => Profile.Id;
    public override string ToString() => Profile.Name;
}

/// <summary>Input for one manifest execution.</summary>
public sealed record ManifestExecutionRequest(
    ArchiveCatalog Archive,
    ManifestImportProfile Profile,
    IAsyncEnumerable<ComparisonPageRow> Selection,
    string Scope,
    Func<Task>? AfterCompletion);

/// <summary>
/// ArchiveSubset fills only the manifest side and ManifestSubset fills only the archive side.
/// ToString returns Label for display.
/// </summary>
public sealed record ManifestCoverageChoice(ManifestCoverage Coverage, string Label)
{
    /// <summary>
    /// ExactMatch fills both sides; IgnoreUnmatched fills neither, only the shared entries.
    /// </summary>
    public bool FillManifest => Coverage is ManifestCoverage.ArchiveSubset or ManifestCoverage.ExactMatch;
    public bool FillArchive => Coverage is ManifestCoverage.ManifestSubset or ManifestCoverage.ExactMatch;
    public bool FillOverlap => Coverage == ManifestCoverage.IgnoreUnmatched;
    public override string ToString() => Label;
}

/// <summary>
/// IsAvailable is true unless set, and ToString returns Label so list controls show it.
/// </summary>
public sealed record ComparisonActionChoice(ComparisonAction Action, string Label, bool IsAvailable = true)
{ public override string ToString() => Label; }
