/*
 * Drives the program's view models end to end against real files and a SQLite database under a
 * temp folder that belongs to one test. The tests cover pausing and resuming a checksum job,
 * skipping one file during verification, retrying a clone's failed copy, and paging a zipped log
 * in the job summary dialog. Each test runs inside ProgramViewModels.RunAsync and polls with
 * UntilAsync, because jobs run in the background and report through JobRowViewModel properties.
 * StartAsync hooks the Jobs collection and the new row's PropertyChanged handler, so the pause or
 * skip lands while the first file is still being read.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

/// <summary>
/// xUnit runs classes that share this collection one after another, never in parallel with each
/// other.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class JobPauseSkipTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-jobs-").FullName;

    public void Dispose()
    {
        // Pooled connections would keep the database file open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task ContentScan_PausedMidReadResumesToTheEnd_AndASkippedFileIsLeftUnread() => ProgramViewModels.RunAsync(async () =>
    {
        var archiveRoot = Directory.CreateDirectory(Path.Combine(_root, "Photos")).FullName;
        // Six files of 16 << 20 = 16,777,216 bytes each, every one filled with its own byte value,
        // so each read lasts long enough for the pause or skip to arrive during it.
        for (var index = 0; index < 6; index++)
            File.WriteAllBytes(Path.Combine(archiveRoot, $"f{index}.bin"), Enumerable.Repeat((byte)index, 16 << 20).ToArray());
        var user = new ScriptedUser { Confirm = false };
        user.Folders.Enqueue(archiveRoot);
        // The view model keeps its data under root/data, and the catalogue opened next reads the
        // same ArchiveWitness.db file so the test can inspect what the jobs saved.
        var viewModel = await ProgramViewModels.StartAsync(user, Path.Combine(_root, "data"));
        var catalog = new LocationAwareCatalogStore(Path.Combine(_root, "data", "ArchiveWitness.db"));
        // Registered with its file list only; the checksums are saved by the job below.
        await viewModel.RegisterArchiveAsync();
        // Registration is the only job at this point, so SingleOrDefault waits on it alone, and
        // its card's CurrentFile carries its closing message.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.SingleOrDefault()?.IsCompletedOrCancelled == true);
        Assert.Contains("Added 6 file locations to the archive.", viewModel.Jobs.Single().CurrentFile);
        user.Confirm = true;
        // Only the entry with a Catalog is the registered archive.
        var archive = viewModel.Archives.Single(item => item.Catalog is not null);
        var archiveId = archive.Catalog!.Id;

        // The pause is requested the moment the card first reads RUNNING, so the first file's read
        // is interrupted.
        var create = await StartAsync(viewModel, () => viewModel.CreateReferencesArchiveItemAsync(archive), viewModel.RequestJobPause);
        await ProgramViewModels.UntilAsync(() => create.State == "PAUSED");
        var files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        // At least one of the six files still has no approved digest, which shows the job stopped
        // before reading them all.
        Assert.Contains(files, file => file.ApprovedDigest is null);
        Assert.True(create.ShowResume);

        // Resuming has to finish the files left unread: afterwards the job is COMPLETED and every
        // file has an approved digest.
        await viewModel.ResumeJobAsync(create);
        await ProgramViewModels.UntilAsync(() => create.IsCompletedOrCancelled);
        Assert.Equal("COMPLETED", create.State);
        files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        Assert.All(files, file => Assert.NotNull(file.ApprovedDigest));

        // Files this verification reads get a LastVerifiedAtUtc at or after this instant.
        var verifyStart = DateTimeOffset.UtcNow;
        // SkipCurrentJobItem is applied when the card starts running, so the file being read first
        // is the one skipped.
        var verify = await StartAsync(viewModel, () => viewModel.VerifyAllArchiveItemAsync(viewModel.Archives.Single(item => item.Catalog is not null)), viewModel.SkipCurrentJobItem);
        await ProgramViewModels.UntilAsync(() => verify.IsCompletedOrCancelled);
        Assert.Equal("COMPLETED", verify.State);
        files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        // The negated comparison is also true when LastVerifiedAtUtc is null, so the skipped file
        // is counted whether its time is older or absent, and exactly one file may be in that
        // state.
        Assert.Single(files, file => !(file.LastVerifiedAtUtc >= verifyStart));
        // The other 6 - 1 = 5 files were read by this run and their checksums matched.
        Assert.Equal(5, files.Count(file => file.LastVerifiedAtUtc >= verifyStart && file.ChecksumState == Core.Domain.ChecksumState.Match));
    });

    /// <summary>
    /// Starts a job as its button does and acts on its card as it starts running, so the request
    /// stops the first file's read (acting on a file's progress report raced the whole job).
    /// </summary>
    private static async Task<JobRowViewModel> StartAsync(MainWindowViewModel viewModel, Func<Task> start, Action<JobRowViewModel> whileReading)
    {
        // Both locals are captured by the handlers below; job is set before acted can become true,
        // so job is never null when the method returns.
        JobRowViewModel? job = null;
        var acted = false;
        // The handler is attached before start runs, so the row added while the job is being
        // queued is seen.
        viewModel.Jobs.CollectionChanged += (_, change) =>
        {
            // Only the first queued row is taken, and every later addition is ignored once job is
            // set.
            if (job is not null || change.NewItems?.OfType<JobRowViewModel>().FirstOrDefault(item => item.IsQueued) is not { } added) return;
            job = added;
            // PropertyChanged fires for every progress update, so acted limits the action to the
            // first notification in which the state reads RUNNING.
            job.PropertyChanged += (_, _) =>
            {
                if (acted || job.State != "RUNNING") return;
                acted = true;
                whileReading(job);
            };
        };
        await start();
        // The wait ends only after the action has run on the card.
        await ProgramViewModels.UntilAsync(() => acted);
        return job!;
    }

    /// <summary>A clone chosen in the archive settings, its failed copy retried from its card.</summary>
    [Fact]
    public Task Clone_WithOneFailedCopy_OffersItsRetry_WhichCopiesTheFileAfterIdleMaintenance() => ProgramViewModels.RunAsync(async () =>
    {
        // Four small files, one in a subfolder, each holding its own name and a newline.
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt", "sub/d.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, "Docs", name))!);
            File.WriteAllText(Path.Combine(_root, "Docs", name), name + "\n");
        }
        // The destination starts empty.
        var destination = Directory.CreateDirectory(Path.Combine(_root, "Copy")).FullName;
        var user = new ScriptedUser
        {
            SettingsAction = ArchiveSettingsAction.CloneArchive,
            Clone = new ArchiveCloneInput("Copy", destination, FileScopePolicy.Default, false),
        };
        // The scripted user answers the registration's folder prompt with Docs.
        user.Folders.Enqueue(Path.Combine(_root, "Docs"));
        var viewModel = await ProgramViewModels.StartAsync(user, Path.Combine(_root, "data"));
        await viewModel.RegisterArchiveAsync();
        // The registration and the checksum read it queues both end before the clone.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.Count == 2 && viewModel.Jobs.All(job => job.IsCompletedOrCancelled));
        // Once the clone is queued, past its empty-destination check, a folder takes c.txt's place.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler? block = null;
        // The handler is declared before it is assigned so the lambda can unsubscribe itself.
        block = (_, change) =>
        {
            if (change.NewItems?.OfType<JobRowViewModel>().Any(job => job.OperationKind == "archive.clone") != true) return;
            // A directory named c.txt stands where the copy of c.txt would be written, so that
            // single copy fails.
            Directory.CreateDirectory(Path.Combine(destination, "c.txt"));
            // Unsubscribing after the first clone row keeps the retry's clone row from recreating
            // the blocker.
            viewModel.Jobs.CollectionChanged -= block;
        };
        viewModel.Jobs.CollectionChanged += block;

        // With SettingsAction and Clone set, the scripted user picks cloning into Copy from the
        // archive settings.
        await viewModel.ShowArchiveSettingsAsync(viewModel.Archives.Single(item => item.Catalog is not null));
        // The wait ends when one clone exists and no job retains execution state.
        await ProgramViewModels.UntilAsync(() => Clones(viewModel) == 1 && viewModel.Jobs.All(job => !job.RetainsExecutionState));
        var clone = viewModel.Jobs.Single(job => job.OperationKind == "archive.clone");
        Assert.Equal("COMPLETED WITH ERRORS", clone.State);
        // All four files are counted as processed, and one of them, c.txt, failed.
        Assert.Equal("4 / 4 files, 1 error", clone.Progress);
        Assert.True(clone.ShowRetryFailedCopies);
        var jobs = new SqlitePersistentJobStore(Path.Combine(_root, "data", "ArchiveWitness.db"));
        // The card can change before the stored job does, so the database is polled until it
        // records CompletedWithErrors.
        await ProgramViewModels.UntilAsync(() => jobs.GetJobAsync(clone.Id, CancellationToken.None).Result!.State == PersistentJobState.CompletedWithErrors);
        var review = await viewModel.GetJobReviewAsync(clone, CancellationToken.None);
        // The review counts exactly one entry in the Errors category and offers a retry.
        Assert.Equal(1, review!.Counts[JobResultPresentation.GetCategory(JobResultCategory.Errors)]);
        Assert.NotNull(review.Retry);

        // Idle maintenance removes the finished job's other items and keeps the failed copy.
        await ProgramViewModels.UntilAsync(() => jobs.GetJobItemsAsync(clone.Id, CancellationToken.None).Result.Count == 1);
        // Removing the blocking directory lets the retried copy succeed.
        Directory.Delete(Path.Combine(destination, "c.txt"));
        await viewModel.RetryCloneFailuresAsync(clone);
        // The retry shows up as a second clone row.
        await ProgramViewModels.UntilAsync(() => Clones(viewModel) == 2 && viewModel.Jobs.All(job => !job.RetainsExecutionState));

        // No message was shown to the user during the whole flow.
        Assert.Empty(user.Messages);
        // The new clone row, not the original one, is the one that completed.
        Assert.Equal("COMPLETED", viewModel.Jobs.Single(job => job.OperationKind == "archive.clone" && job != clone).State);
        Assert.Equal("c.txt\n", File.ReadAllText(Path.Combine(destination, "c.txt")));
        // After a successful retry, the original card no longer offers a retry.
        Assert.False(clone.ShowRetryFailedCopies);
    });

    /// <summary>An earlier session's job whose log was zipped at start, its saved log opened in the summary.</summary>
    [Fact]
    public Task JobSummary_ZippedLogLongerThanAPage_OffersTheRestOfIt() => ProgramViewModels.RunAsync(async () =>
    {
        var logs = Directory.CreateDirectory(Path.Combine(_root, "Logs")).FullName;
        var logPath = Path.Combine(logs, "verify.log");
        // 1500 lines, which is longer than one page of the summary's log view.
        File.WriteAllLines(logPath, Enumerable.Range(1, 1500).Select(line => $"line {line}"));
        // Dating the log two days back puts it before the session start given to the compressor,
        // so the log is zipped and the original file removed.
        File.SetLastWriteTimeUtc(logPath, DateTime.UtcNow.AddDays(-2));
        await PreviousSessionLogCompressor.CompressAsync(logs, DateTimeOffset.UtcNow, TimeSpan.Zero, CancellationToken.None);
        var now = DateTimeOffset.UtcNow;
        // The restored record still names verify.log as its log, so the dialog has to find the
        // log's content in the zip.
        var job = JobRowViewModel.Restore(new PersistentJobRecord(
            Guid.CreateVersion7(), "archive.verify", 1, "Verify Photos", PersistentJobState.Completed, "{}", [], [], 0, 0, "", "Done", "", "", "", 100, false,
            0, 0, 0, 0, 0, "", "", false, now, now, now, now, "1.0.0", logPath));
        var dialog = new JobSummaryDialog(job);
        dialog.Show();

        dialog.LoadRetainedLogButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ProgramViewModels.UntilAsync(() => dialog.LogText.Text?.Contains("line 1000") == true);
        Assert.True(dialog.LoadMoreButton.IsVisible);
        dialog.LoadMoreButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("line 1500", dialog.LogText.Text);
        dialog.Close();
    });

    /// <summary>
    /// Counts clone rows, retries included.
    /// </summary>
    private static int Clones(MainWindowViewModel viewModel) => viewModel.Jobs.Count(job => job.OperationKind == "archive.clone");
}
