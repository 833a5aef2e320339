/*
 * Registers an archive holding two files with identical content through the main window's view
 * model and waits until both are marked as unauthorized duplicates. It then accepts their group
 * from one selected copy and checks that both copies become authorized while the inspector still
 * offers the duplicate review actions.
 */
using ArchiveWitness.Core.Domain;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

/// <summary>Duplicate copies in one archive, reviewed from the main window's inspector.</summary>
[Collection(ProgramDataFolder.Name)]
public sealed class DuplicateCopiesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-duplicates-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and an open file would stop
        // the recursive delete, at least on Windows.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task AcceptedGroup_KeepsItsDuplicateActions() => ProgramViewModels.RunAsync(async () =>
    {
        var archiveRoot = Directory.CreateDirectory(Path.Combine(_root, "D")).FullName;
        // Equal bytes in both files are what make them one duplicate group.
        foreach (var name in new[] { "x1.txt", "x2.txt" }) File.WriteAllText(Path.Combine(archiveRoot, name), "same content\n");
        var user = new ScriptedUser();
        // ScriptedUser answers PickArchiveFolderAsync by dequeuing, so this queued folder is the
        // one RegisterArchiveAsync registers.
        user.Folders.Enqueue(archiveRoot);
        var viewModel = await ProgramViewModels.StartAsync(user, Path.Combine(_root, "data"));
        await viewModel.RegisterArchiveAsync();
        await ProgramViewModels.UntilAsync(() => viewModel.Files.Count == 2 && viewModel.Files.All(file => file.Record.DuplicateState == DuplicateState.Unauthorized));
        // Only one copy is selected, yet the wait below expects both files to turn Authorized,
        // because accepting acts on the whole group.
        viewModel.SetSelectedFiles([viewModel.Files[0]]);
        await viewModel.AcceptSelectedDuplicateGroupsCommand.ExecuteAsync(null);
        await ProgramViewModels.UntilAsync(() => viewModel.Files.Count == 2 && viewModel.Files.All(file => file.Record.DuplicateState == DuplicateState.Authorized));

        // A copy of the accepted group still offers the duplicate panel: review and remove.
        viewModel.SetSelectedFiles([viewModel.Files[0]]);
        Assert.True(viewModel.ShowDuplicateReviewActions);
        Assert.True(viewModel.CanReviewDuplicateGroup);
    });
}
