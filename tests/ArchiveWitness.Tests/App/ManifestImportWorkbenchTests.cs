/*
 * Exercises manifest import in two ways. The first test drives it from the program: the main
 * window hands the comparison workbench to a scripted user, and the test loads a sha256sum file
 * and chooses its algorithm. It then sets a custom check time, selects the matching rows and
 * applies them as a job. Afterwards it checks the review groups, the job log, the imported
 * evidence and the saved profile. The second test calls the catalog store directly to show that a
 * manifest trusted as a baseline becomes the reference digest of a file found by a refresh scan.
 */
using System.Security.Cryptography;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

[Collection(ProgramDataFolder.Name)]
public sealed class ManifestImportWorkbenchTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-import-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task ImportInTheProgram_IsReviewedAndAppliedAtTheChosenCheckTime() => ProgramViewModels.RunAsync(async () =>
    {
        var archiveRoot = Path.Combine(_root, "archive");
        Directory.CreateDirectory(Path.Combine(archiveRoot, "sub"));
        File.WriteAllText(Path.Combine(archiveRoot, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(archiveRoot, "sub", "b.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(archiveRoot, "c.txt"), "third file\n");
        // sha256sum's own file name and untagged lines: the algorithm is chosen in the workbench.
        var manifestPath = Path.Combine(_root, "SHA256SUMS");
        File.WriteAllText(manifestPath,
            $"{Sha256(Path.Combine(archiveRoot, "a.txt"))}  a.txt\n{Sha256(Path.Combine(archiveRoot, "sub", "b.bin"))} *sub/b.bin\n{new string('0', 64)}  c.txt\n");
        // The program's data folder is the temporary folder itself.
        var paths = new PortablePaths(_root);
        var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        var archive = new ArchiveCatalog(Guid.CreateVersion7(), "Archive", archiveRoot, null, true, DateTimeOffset.UtcNow, null);
        await InfrastructureTests.RegisterAsync(catalog, new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock()), archive);
        var interaction = new ImportInteraction(manifestPath);
        // StartAsync uses the same folder, so the program opens the database where the archive was
        // just registered.
        var program = await ProgramViewModels.StartAsync(interaction, _root);

        // ImportChecksumManifestAsync only passes the workbench to ShowComparisonWorkbenchAsync.
        // From here the test drives the workbench through the captured instance.
        await program.ImportChecksumManifestAsync(program.Archives.Single(item => item.Catalog?.Id == archive.Id));
        var workbench = interaction.Workbench!;
        await workbench.InitializeAsync();
        await workbench.BrowseManifestCommand.ExecuteAsync(null);
        // The untagged lines leave the algorithm open, so the workbench waits for one to be chosen
        // before it lists any results.
        await ProgramViewModels.UntilAsync(() => workbench.RequiresManifestAlgorithm);
        workbench.ManifestAlgorithmIndex = 1;
        await ProgramViewModels.UntilAsync(() => workbench.Results.Count == 3 && workbench.CanModifyManifestTime);
        await workbench.ModifyManifestTimeCommand.ExecuteAsync(null);
        // ModifyManifestTimeAsync answers 10:00 at +02:00, and the shown check time must then
        // begin with that date.
        await ProgramViewModels.UntilAsync(() => workbench.ManifestCheckTime.StartsWith("2024-03-05") && workbench.Results.Count == 3 && workbench.CanModifyManifestTime);
        workbench.SelectAllMatchingCommand.Execute(null);
        await ProgramViewModels.UntilAsync(() => workbench.CanCopyAdditions);
        // Copying the additions calls ReviewManifestImportAsync, which approves the plan only if
        // it read at least one group, and the approved plan then runs as a job.
        await workbench.CopyAdditionsCommand.ExecuteAsync(null);
        await ProgramViewModels.UntilAsync(() => program.Jobs.Count == 1 && program.Jobs[0].IsCompletedOrCancelled);

        // The review listed the three rows under the action they get, and applying them recorded
        // the external checks at the time chosen in the workbench, linked to the import job.
        var group = Assert.Single(interaction.ReviewGroups);
        // All three rows land in one group of 3 that records external observations, including the
        // row whose digest disagrees.
        Assert.Equal((ComparisonAction.RecordExternalObservation, true, 3L), (group.Action, group.CanApply, group.Count));
        Assert.True(program.Jobs[0].IsCompleted, program.Jobs[0].State);
        // The job's log ends with the import's counts: three applied, none skipped or failed.
        Assert.Contains(string.Format(App.Text.OperationNoticeText.Render(OperationReason.Comparison_ManifestImportService_RunAsync_AppliedActionsSkippedErrors_Text), 3, 0, 0),
            File.ReadAllText(program.Jobs[0].LogFilePath!));
        // The chosen 10:00 at +02:00 is stored as 08:00 UTC.
        var checkTime = new DateTimeOffset(2024, 3, 5, 8, 0, 0, TimeSpan.Zero);
        foreach (var file in await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None))
            Assert.Contains(await catalog.GetFileDigestObservationsAsync(file.Id, CancellationToken.None),
                observation => observation.Provenance == DigestEvidenceProvenance.Imported && observation.ObservedAtUtc == checkTime &&
                    DigestEvidenceSource.Split(observation.Source).JobId == program.Jobs[0].Id &&
                    observation.Digest == (file.RelativePath == "c.txt" ? new string('0', 64) : Sha256(Path.Combine(archiveRoot, file.RelativePath))));
        // The workbench shows the command line for the profile it saved.
        var profile = Assert.Single((await new JsonApplicationSettingsStore(paths.SettingsPath).LoadAsync()).ManifestImportProfiles);
        Assert.True(workbench.ShowManifestAutomation);
        // The example ends with the command and the saved profile's id, the same two arguments
        // ManifestCommandLineTests passes.
        Assert.EndsWith($" {ManifestCommandLine.Command} {profile.Id}", workbench.ManifestCommandExample);
        Assert.Equal(checkTime, profile.CheckTimeUtc);
        // An empty list means no message dialog was shown during the whole run.
        Assert.Empty(interaction.Messages);
    });

    [Fact]
    public async Task SavedChecksums_BecomeTheReferencesOfProtectedFiles()
    {
        // A refreshed archive lists its protected files without references; the import saves them.
        var archiveRoot = Directory.CreateDirectory(Path.Combine(_root, "saved")).FullName;
        File.WriteAllText(Path.Combine(archiveRoot, "a.txt"), "first file\n");
        var catalog = new LocationAwareCatalogStore(Path.Combine(_root, "saved.db"));
        await catalog.InitializeAsync(CancellationToken.None);
        var archive = new ArchiveCatalog(Guid.CreateVersion7(), "Saved", archiveRoot, null, true, DateTimeOffset.UtcNow, null);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);
        // A Refresh scan lists a.txt without storing any reference digest for it.
        await new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock())
            .ScanAsync(archive, ArchiveScanOptions.Refresh, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        var digest = Sha256(Path.Combine(archiveRoot, "a.txt"));

        var result = await catalog.ApplyChecksumManifestDecisionsAsync(new ChecksumManifestApplyRequest(
            archive.Id, "SHA256SUMS", [new ChecksumManifestEntry(FileDigestAlgorithm.Sha256, digest, "a.txt", 1)], [], [], [],
            DateTimeOffset.UtcNow, TrustManifestAsBaseline: true), null, CancellationToken.None);

        Assert.Equal(1, result.AcceptedReferences);
        var file = Assert.Single(await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None));
        Assert.Equal(digest, Assert.Single(await catalog.GetFileDigestReferencesAsync(file.Id, CancellationToken.None)).Digest);
    }

    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>The user's side: picks the file, types a check time and reviews as the dialog reads the plan.</summary>
    private sealed class ImportInteraction(string manifestPath) : ScriptedUser, IUserInteractionService
    {
        /// <summary>
        /// Set by ShowComparisonWorkbenchAsync, and stays null until the program opens the
        /// workbench.
        /// </summary>
        public ComparisonWorkbenchViewModel? Workbench { get; private set; }
        public List<ManifestReviewGroup> ReviewGroups { get; } = [];
        /// <summary>
        /// Returns the manifest path whatever title or patterns are asked for.
        /// </summary>
        public Task<string?> PickFileAsync(string title, IReadOnlyList<string> patterns) => Task.FromResult<string?>(manifestPath);
        public Task ShowComparisonWorkbenchAsync(ComparisonWorkbenchViewModel model)
        {
            Workbench = model;
            return Task.CompletedTask;
        }

        public Task<ManifestTimeSelection?> ModifyManifestTimeAsync(ManifestTimeChoices choices, ManifestTimeSelection current)
            => Task.FromResult<ManifestTimeSelection?>(new(ManifestTimeSource.Custom, DateTimeOffset.Parse("2024-03-05T10:00:00+02:00")));

        public async Task<bool> ReviewManifestImportAsync(IManifestImportPlan plan, ArchiveCatalog archive, ManifestImportProfile profile,
            string scope, string algorithmWarning, string referenceWarning)
        {
            // Reading the groups is the review itself: they are kept for the assertions, and the
            // import goes ahead only if there is at least one.
            ReviewGroups.AddRange(await plan.ReadReviewGroupsAsync(CancellationToken.None));
            return ReviewGroups.Count > 0;
        }
    }
}
