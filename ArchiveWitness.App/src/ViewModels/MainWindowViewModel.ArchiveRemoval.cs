/*
 * Runs archive removal as a logged job: it notes and reports progress on the job row, deletes the
 * catalog records on the thread pool, then persists the pruned settings. The archive list is
 * reloaded before the job is marked complete and the status message is shown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    // Removes an archive's catalog records as a job, drops its manifest import profiles
    // from the settings, saves them and reloads the archive list.
    private async Task RemoveArchiveWithLogAsync(JobRowViewModel job, ArchiveListItemViewModel item, ArchiveCatalog archive, CancellationToken token)
    {
        job.RecordNote(string.Format(CultureInfo.CurrentCulture, Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_ArchiveRoot_Text, item.RootPath));
        job.Report(new ArchiveScanProgress(ArchiveScanPhase.Cataloging, 1, 0, 0, 1, 0, item.RootPath,
            string.Format(CultureInfo.CurrentCulture, Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemovingArchiveWitnessRecords_Text_Variant2, item.Name),
            0, "files", true, null));
        // If the delete throws or is cancelled, the settings are left unchanged and the job is
        // never completed.
        await Task.Run(() => _catalogStore.DeleteArchiveAsync(archive.Id, _clock.UtcNow, token), token);
        // The record copy treats a null profile list as empty, so filtering it yields an empty
        // array.
        _settings = _settings with
        {
            ManifestImportProfiles = (_settings.ManifestImportProfiles ?? [])
                .Where(profile => profile.ArchiveId != archive.Id).ToArray(),
        };
        // Without a settings store, the pruned profiles exist only in memory.
        if (_settingsStore is not null)
            await _settingsStore.SaveAsync(_settings, token);
        var status = string.Format(CultureInfo.CurrentCulture, Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemovedArchiveFromArchive_message, item.Name);
        // The reload finishes before the job completes, so the list no longer shows the archive
        // when the job reports success.
        await ReloadArchivesAsync(null, true, null, false, true);
        job.Complete("COMPLETED", status);
        StatusMessage = status;
    }
}
