using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

/// <summary>
/// Copy additions and make a side's version desired, run from the comparison workbench as its
/// buttons run them, and a clone started from the archive settings dialog, in the program's view
/// models.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class ArchiveSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-sync-").FullName;
    private readonly ScriptedUser _user = new();

    public void Dispose()
    {
        // Pooled connections can hold the database under the data folder open; clearing them lets
        // the folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task CopyAdditions_ListsAFailedCopyAmongItsResults_ThenCopiesTheSelectedFileAndCataloguesIt() => RunAsync(async (viewModel, workbench, right) =>
    {
        // Built from the program's own format string with the archive names, so it matches the
        // copy job's name.
        var name = string.Format(App.Text.Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_Sync_Text, "L", "R");
        // A folder in the file's place on R makes the first copy fail.
        Directory.CreateDirectory(Path.Combine(_root, "R", "sub", "b.txt"));
        workbench.SetSelectedRows([workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "sub/b.txt")]);
        // The user clicks once the button is enabled.
        await ProgramViewModels.UntilAsync(() => workbench.CanCopyAdditions);
        await workbench.CopyAdditionsCommand.ExecuteAsync(null);
        var failed = await FinishedJobAsync(viewModel, name);
        Assert.Equal("1 / 1 files, 1 error", failed.Progress);
        var review = await viewModel.GetJobReviewAsync(failed, CancellationToken.None);
        // The failed copy is the only row in the errors category.
        var result = Assert.Single((await review!.LoadPage(new JobResultQuery(JobResultPresentation.GetCategory(JobResultCategory.Errors)), CancellationToken.None)).Rows);
        Assert.Equal("sub/b.txt", result.RelativePath);
        Assert.Equal(App.Text.OperationNoticeText.Render(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_TheDestinationAlreadyExists_Text), result.Message);

        // With the blocking folder gone, the same copy can now succeed.
        Directory.Delete(Path.Combine(_root, "R", "sub", "b.txt"));
        // Waits for an idle workbench before reselecting, and the row is looked up again in the
        // current results rather than reused.
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy);
        workbench.SetSelectedRows([workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "sub/b.txt")]);
        await ProgramViewModels.UntilAsync(() => workbench.CanCopyAdditions);
        await workbench.CopyAdditionsCommand.ExecuteAsync(null);
        // Both copy jobs carry the same name, so finishing means two matching jobs no longer
        // retain execution state.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.Count(job => job.Name.Contains(name) && !job.RetainsExecutionState) == 2);
        var job = viewModel.Jobs.Single(job => job.Name.Contains(name) && job != failed);

        Assert.Empty(_user.Messages);
        Assert.Equal("COMPLETED", job.State);
        Assert.Equal("1 / 1 files", job.Progress);
        Assert.Equal("only left\n", File.ReadAllText(Path.Combine(_root, "R", "sub", "b.txt")));
        var copied = Assert.Single(
            await new LocationAwareCatalogStore(Path.Combine(_root, "data", "ArchiveWitness.db")).GetFilesForArchiveAsync(right, CancellationToken.None),
            file => file.RelativePath == "sub/b.txt");
        Assert.Equal(PresenceState.Present, copied.PresenceState);
        Assert.Equal(LocationRole.Expected, copied.LocationRole);
    });

    [Fact]
    public Task MakeLeftDesiredOnRight_ReportsSuccessAndRefreshesTheComparison() => RunAsync(async (viewModel, workbench, _) =>
    {
        var differing = workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "c.txt");
        workbench.SetSelectedRows([differing]);
        await ProgramViewModels.UntilAsync(() => workbench.MakeLeftDesiredOnRightCommand.CanExecute(null));

        await workbench.MakeLeftDesiredOnRightCommand.ExecuteAsync(null);
        var job = await FinishedJobAsync(viewModel, "c.txt");

        // No "could not change" message; the workbench shows the job's result and has reloaded the
        // row, whose right side now holds the left version's checksum as its reference.
        Assert.Empty(_user.Messages);
        Assert.Equal(job.CurrentFile, workbench.StatusMessage);
        var refreshed = workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "c.txt");
        Assert.Equal(refreshed.Row.Left.File!.ActiveReferences, refreshed.Row.Right.File!.ActiveReferences);
    });

    [Fact]
    public Task DeleteWholeFolder_EnablesForTheSelectedFolderAndRemovesItAfterReview() => RunAsync(async (viewModel, workbench, _) =>
    {
        // The fixture enables file changes on R only, and deleting a folder on L needs them there
        // too.
        await viewModel.SetArchiveWriteModeAsync(viewModel.Archives.Single(archive => archive.Name == "L"), true);
        // The folder pane's "…" button follows the command's CanExecuteChanged, as a button does.
        var enabled = false;
        workbench.DeleteWholeFolderCommand.CanExecuteChanged += (_, _) => enabled = workbench.DeleteWholeFolderCommand.CanExecute(null);
        workbench.SelectedFolder = workbench.Folders.SelectMany(root => root.Children).Single(folder => folder.Path == "sub");
        await ProgramViewModels.UntilAsync(() => enabled);

        await workbench.DeleteWholeFolderCommand.ExecuteAsync(null);
        var job = await FinishedJobAsync(viewModel, "— L — sub");
        // Removing sub takes sub/b.txt's row away, which leaves two of the fixture's three rows.
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 2);

        Assert.Empty(_user.Messages);
        Assert.Equal("COMPLETED", job.State);
        Assert.False(Directory.Exists(Path.Combine(_root, "L", "sub")));
    });

    [Fact]
    public Task RefusedBulkAction_IsExplainedByItsReason() => RunAsync(async (_, workbench, _) =>
    {
        // a.txt holds the same evidence on both sides, so an evidence update does not apply to it.
        workbench.SetSelectedRows([workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "a.txt")]);
        workbench.BulkAction = workbench.BulkActions.Single(choice => choice.Action == ComparisonAction.UpdateEvidenceRight);
        await ProgramViewModels.UntilAsync(() => workbench.CanApplyBulk);

        await workbench.ApplyBulkCommand.ExecuteAsync(null);

        Assert.Contains(App.Text.OperationNoticeText.Render(OperationReason.Comparison_SqliteComparisonSession_ApplyActionAsync_EvidenceUpdatesNeedDifferent_Text),
            Assert.Single(_user.Messages));
    });

    [Fact]
    public Task FolderClick_NarrowsTheTableAndSelectAllMatchingToThatFolder() => RunAsync(async (_, workbench, _) =>
    {
        var root = workbench.Folders.Single();
        workbench.SelectFolder(root.Children.Single(folder => folder.Path == "sub"), false, false);
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 1);
        Assert.Equal("sub/b.txt", workbench.Results.Single().Row.Left.File?.RelativePath);

        // "Files in root" holds a.txt and c.txt: selecting all matching and applying a bulk action
        // reaches those two rows only.
        workbench.SelectFolder(root.Children.Single(folder => folder.RootFilesOnly), false, false);
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 2);
        workbench.SelectAllMatchingCommand.Execute(null);
        workbench.BulkAction = workbench.BulkActions.Single(choice => choice.Action == ComparisonAction.Review);
        await workbench.ApplyBulkCommand.ExecuteAsync(null);
        // Two rows updated and none left unchanged, so the selection did not reach sub/b.txt.
        Assert.Equal(string.Format(App.Text.Comparison_Workbench.Paging_ApplyBulkAsync_UpdatedFilesLeftUnchanged_StatusMessage, 2, 0), workbench.StatusMessage);

        // Back at the root, all three rows return.
        workbench.SelectFolder(root, false, false);
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 3);
    });

    [Fact]
    public Task Clone_InspectorLinksTheCopiedFilesChecksumEvidenceToTheCloneJob() => ProgramViewModels.RunAsync(async () =>
    {
        Directory.CreateDirectory(Path.Combine(_root, "Photos"));
        Directory.CreateDirectory(Path.Combine(_root, "Copy"));
        File.WriteAllText(Path.Combine(_root, "Photos", "a.txt"), "first file\n");
        var viewModel = await ProgramViewModels.StartAsync(_user, Path.Combine(_root, "data"));
        _user.Folders.Enqueue(Path.Combine(_root, "Photos"));
        await viewModel.RegisterArchiveAsync();
        // The registration must finish before the clone is started from the settings dialog.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.Any(job => job.Name.Contains("— Photos") && !job.RetainsExecutionState));

        _user.SettingsAction = ArchiveSettingsAction.CloneArchive;
        _user.Clone = new ArchiveCloneInput("Copy", Path.Combine(_root, "Copy"), FileScopePolicy.Default, false);
        await viewModel.ShowArchiveSettingsAsync(viewModel.Archives.Single(archive => archive.Name == "Photos"));
        // The user waits until the program is idle again: it reselects the source once the job ends.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.Any(job => job.Name == "Clone Photos to Copy" && !job.RetainsExecutionState) && !viewModel.IsBusy);
        var clone = viewModel.Jobs.Single(job => job.Name == "Clone Photos to Copy");

        viewModel.SelectedArchive = viewModel.Archives.Single(archive => archive.Name == "Copy");
        await ProgramViewModels.UntilAsync(() => viewModel.Files.SingleOrDefault()?.FullPath == Path.Combine(_root, "Copy", "a.txt"));
        viewModel.SelectedFile = viewModel.Files.Single();
        await viewModel.ShowSelectedDigestEvidenceCommand.ExecuteAsync(null);

        // The saved reference the copy inherited and the copy's own read-back both name the clone job,
        // each line one phrase followed by its source.
        Assert.Empty(_user.Messages);
        var evidence = Assert.Single(_user.Documents);
        // Clone ids are written in the "D" format (hyphenated, no braces), and exactly two
        // evidence lines name this job.
        Assert.Equal(2, evidence.Split('\n').Count(line => line.Contains("in job " + clone.Id.ToString("D") + ": ")));
        // A phrase's closing full stop must not run straight into the comma before its source.
        Assert.DoesNotContain(".,", evidence);
    });

    /// <summary>
    /// Registers archives L and R (R lacks sub/b.txt and holds another c.txt), enables file changes
    /// on R, links the two and opens the workbench on the link's comparison.
    /// </summary>
    private Task RunAsync(Func<MainWindowViewModel, ComparisonWorkbenchViewModel, Guid, Task> test) => ProgramViewModels.RunAsync(async () =>
    {
        // a.txt is the same on both sides, sub/b.txt exists only on L, and c.txt differs, which
        // gives the three comparison rows.
        foreach (var (path, text) in new[] { ("L/a.txt", "same\n"), ("R/a.txt", "same\n"), ("L/sub/b.txt", "only left\n"), ("L/c.txt", "left\n"), ("R/c.txt", "right!\n") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path))!);
            File.WriteAllText(Path.Combine(_root, path), text);
        }
        var viewModel = await ProgramViewModels.StartAsync(_user, Path.Combine(_root, "data"));
        foreach (var name in new[] { "L", "R" })
        {
            _user.Folders.Enqueue(Path.Combine(_root, name));
            await viewModel.RegisterArchiveAsync();
            // Each registration finishes before the next folder is queued, so each queued folder
            // goes to its own registration.
            await FinishedJobAsync(viewModel, "— " + name);
        }
        var left = viewModel.Archives.Single(archive => archive.Name == "L");
        var right = viewModel.Archives.Single(archive => archive.Name == "R");
        // Copies and changes land on R, so only R is made writable here.
        await viewModel.SetArchiveWriteModeAsync(right, true);
        var linkId = Guid.CreateVersion7();
        await new SqlitePeerComparisonStore(Path.Combine(_root, "data", "ArchiveWitness.db")).SaveLinkAsync(
            new PeerArchiveLink(linkId, left.Id!.Value, right.Id!.Value, "L, R", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
            [new PeerSubtreeMapping(Guid.CreateVersion7(), linkId, 0, "**", "**")],
            CancellationToken.None);
        var workbench = viewModel.CreatePeerComparisonWorkbench(left);
        await workbench.InitializeAsync();
        // Three rows: a.txt, sub/b.txt and c.txt.
        await ProgramViewModels.UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 3);
        Assert.Empty(_user.Messages);
        // The test gets R's id for catalogue lookups of the copied file.
        await test(viewModel, workbench, right.Id!.Value);
        await workbench.DisposeAsync();
    });

    /// <summary>Waits for the job whose name holds the text to be queued and to finish.</summary>
    private static async Task<JobRowViewModel> FinishedJobAsync(MainWindowViewModel viewModel, string name)
    {
        // A job counts as finished once it no longer retains execution state. Names are matched by
        // containment because they carry more text.
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.Any(job => job.Name.Contains(name) && !job.RetainsExecutionState));
        // Single throws if several jobs match, so callers pass text that only one job holds at
        // that point.
        return viewModel.Jobs.Single(job => job.Name.Contains(name));
    }
}
