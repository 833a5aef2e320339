using System.Security.Cryptography;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

/// <summary>
/// The program's view models run inline when no App runs; this shares the collection of the test
/// that starts one, and drops the Application that test leaves behind once it has shut down.
/// </summary>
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
    public async Task ImportInTheProgram_IsReviewedAndAppliedAtTheChosenCheckTime()
    {
        App.Text.OperationNoticeText.ConfigureLegacyContracts();
        ForgetStoppedApplication();
        var paths = new PortablePaths(Path.Combine(_root, "data"));
        new PortablePathResolver().EnsureDirectories(paths);
        var archiveRoot = Path.Combine(_root, "archive");
        Directory.CreateDirectory(Path.Combine(archiveRoot, "sub"));
        File.WriteAllText(Path.Combine(archiveRoot, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(archiveRoot, "sub", "b.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(archiveRoot, "c.txt"), "third file\n");
        // sha256sum's own file name and untagged lines: the algorithm is chosen in the workbench.
        var manifestPath = Path.Combine(_root, "SHA256SUMS");
        File.WriteAllText(manifestPath,
            $"{Sha256(Path.Combine(archiveRoot, "a.txt"))}  a.txt\n{Sha256(Path.Combine(archiveRoot, "sub", "b.bin"))} *sub/b.bin\n{new string('0', 64)}  c.txt\n");
        var clock = new SystemClock();
        var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        var archive = new ArchiveCatalog(Guid.CreateVersion7(), "Archive", archiveRoot, null, true, DateTimeOffset.UtcNow, null);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);
        var hasher = new Sha256FileHasher();
        await new FileSystemArchiveScanService(catalog, hasher, clock)
            .ScanAsync(archive, ArchiveScanOptions.InitializeArchive, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        // Joined as Program.cs joins them, behind a gate that holds an active licence.
        var interaction = new ImportInteraction(manifestPath);
        var writeAccess = new ArchiveSessionAccessState();
        var audit = new SqliteArchiveWriteAuditStore(paths.DatabasePath);
        var settingsStore = new JsonApplicationSettingsStore(paths.SettingsPath);
        var licence = new LicenseState(LicenseStateKind.ActiveTrial, null, LicenseState.Unlicensed.SummaryNotice, LicenseState.Unlicensed.DetailNotice);
        var program = new MainWindowViewModel(
            catalog, new FileSystemArchiveScanService(catalog, hasher, clock), hasher, null, interaction, clock, writeAccess,
            new ControlledArchiveWriteService(catalog, writeAccess, new SystemArchiveFileOperations(), audit, clock, hasher, null),
            new SqliteDuplicateDecisionService(paths.DatabasePath), new ArchiveManagementService(catalog, audit),
            new SqlitePersistentJobStore(paths.DatabasePath), settingsStore, null, new SqlitePeerComparisonStore(paths.DatabasePath),
            null, new LicenseCapabilityGate(licence, clock), paths.LogDirectory);
        await program.InitializeAsync();

        await program.ImportChecksumManifestAsync(program.Archives.Single(item => item.Catalog?.Id == archive.Id));
        var workbench = interaction.Workbench!;
        await workbench.InitializeAsync();
        await workbench.BrowseManifestCommand.ExecuteAsync(null);
        await Until(() => workbench.RequiresManifestAlgorithm);
        workbench.ManifestAlgorithmIndex = 1;
        await Until(() => workbench.Results.Count == 3 && workbench.CanModifyManifestTime);
        await workbench.ModifyManifestTimeCommand.ExecuteAsync(null);
        await Until(() => workbench.ManifestCheckTime.StartsWith("2024-03-05") && workbench.Results.Count == 3 && workbench.CanModifyManifestTime);
        workbench.SelectAllMatchingCommand.Execute(null);
        await Until(() => workbench.CanCopyAdditions);
        await workbench.CopyAdditionsCommand.ExecuteAsync(null);
        await Until(() => program.Jobs.Count == 1 && program.Jobs[0].IsCompletedOrCancelled);

        // The review listed the three rows under the action they get, and applying them recorded
        // the external checks at the time chosen in the workbench.
        var group = Assert.Single(interaction.ReviewGroups);
        Assert.Equal((ComparisonAction.RecordExternalObservation, true, 3L), (group.Action, group.CanApply, group.Count));
        Assert.True(program.Jobs[0].IsCompleted, program.Jobs[0].State);
        var checkTime = new DateTimeOffset(2024, 3, 5, 8, 0, 0, TimeSpan.Zero);
        foreach (var file in await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None))
            Assert.Contains(await catalog.GetFileDigestObservationsAsync(file.Id, CancellationToken.None),
                observation => observation.Provenance == DigestEvidenceProvenance.Imported && observation.ObservedAtUtc == checkTime &&
                    observation.Digest == (file.RelativePath == "c.txt" ? new string('0', 64) : Sha256(Path.Combine(archiveRoot, file.RelativePath))));
        // The workbench shows the command line for the profile it saved.
        var profile = Assert.Single((await settingsStore.LoadAsync()).ManifestImportProfiles);
        Assert.True(workbench.ShowManifestAutomation);
        Assert.EndsWith($" {ManifestCommandLine.Command} {profile.Id}", workbench.ManifestCommandExample);
        Assert.Equal(checkTime, profile.CheckTimeUtc);
    }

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

    /// <summary>
    /// A finished App start leaves its Application registered over a stopped UI thread, where the
    /// view models would post their work; without one they run inline, as the program's own
    /// comments say. The registration is reached by reflection: Avalonia's locator is not public API.
    /// </summary>
    private static void ForgetStoppedApplication()
    {
        if (Avalonia.Application.Current is null) return;
        var locator = typeof(Avalonia.AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(Avalonia.Application)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(Avalonia.Application)).Invoke(binding, [null]);
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.True(condition());
    }

    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>The user's side: picks the file, types a check time and reviews as the dialog reads the plan.</summary>
    private sealed class ImportInteraction(string manifestPath) : IUserInteractionService
    {
        public ComparisonWorkbenchViewModel? Workbench { get; private set; }
        public List<ManifestReviewGroup> ReviewGroups { get; } = [];
        public Task<string?> PickArchiveFolderAsync() => Task.FromResult<string?>(null);
        public Task<string?> PromptTextAsync(string title, string message, string initialValue) => Task.FromResult<string?>(initialValue);
        public Task CopyTextAsync(string text) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(true);
        public Task<bool> ConfirmTypedAsync(string title, string message, string requiredText, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(false);
        public Task ShowMessageAsync(string title, string message, string buttonText = "") => throw new InvalidOperationException(title + ": " + message);
        public Task ShowTextDocumentAsync(string title, string text) => Task.CompletedTask;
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
            ReviewGroups.AddRange(await plan.ReadReviewGroupsAsync(CancellationToken.None));
            return ReviewGroups.Count > 0;
        }
    }
}
