/*
 * Integration tests that run the infrastructure services on a real SQLite database file and real
 * folders inside a temporary directory of their own. Most tests start from
 * CreateReferencedArchiveAsync, which writes a three-file archive and registers it through
 * RegisterAsync in the program's order: save, list, adopt, then create references. Every store in
 * a test opens the same DatabasePath, so the catalogue, audit, job and peer stores all see each
 * other's rows. Sha256sum runs the external sha256sum tool, so the tests that use it need that
 * tool on the path. Dispose clears the SQLite connection pools before it deletes the folder.
 */
using System.Diagnostics;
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

/// <summary>
/// xUnit calls Dispose after each test, which removes that test's database and archive folders.
/// </summary>
public sealed class InfrastructureTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets a fresh, empty
    /// folder and database.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-tests-").FullName;

    /// <summary>
    /// No database exists at this path until a store's InitializeAsync creates it.
    /// </summary>
    private string DatabasePath => Path.Combine(_root, "ArchiveWitness.db");

    public void Dispose()
    {
        // Pooled connections keep the database file open after the stores are done with it, and an
        // open handle could make the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task RegisteredArchive_ReadsBackRenamedReconnectedAndRemoved()
    {
        // The new root is created first, so the reconnect below points at a folder that exists.
        var archive = NewArchive("Photos");
        var newRoot = Directory.CreateDirectory(Path.Combine(_root, "Photos on another drive")).FullName;
        var catalog = new LocationAwareCatalogStore(DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);
        var management = new ArchiveManagementService(catalog, new SqliteArchiveWriteAuditStore(DatabasePath));

        // The name is passed with spaces around it; the assertion below expects it stored as
        // "Holiday photos", trimmed.
        var renamed = await management.RenameAsync(archive, " Holiday photos ", DateTimeOffset.UtcNow, CancellationToken.None);
        await management.ReconnectAsync(renamed, newRoot, null!, DateTimeOffset.UtcNow, CancellationToken.None);

        // A second store instance on the same file shows that the rename and reconnect were
        // written to the database and were not just held by the first instance.
        var reopened = new LocationAwareCatalogStore(DatabasePath);
        await reopened.InitializeAsync(CancellationToken.None);
        var stored = Assert.Single(await reopened.GetArchivesAsync(CancellationToken.None));
        // The id stays the same while the name and root path change, checked together as one
        // tuple.
        Assert.Equal((archive.Id, "Holiday photos", newRoot), (stored.Id, stored.Name, stored.RootPath));
        await reopened.DeleteArchiveAsync(archive.Id, DateTimeOffset.UtcNow, CancellationToken.None);
        Assert.Empty(await reopened.GetArchivesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CreatingReferences_RecordsTheSha256ThatSha256sumComputes()
    {
        // The scan service is discarded because this test only reads the records the registration
        // made.
        var (archive, catalog, _) = await CreateReferencedArchiveAsync();

        var files = await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None);
        // The three files are a.txt, sub/b.bin and the empty empty.txt, so the zero-length case is
        // checked as well.
        Assert.Equal(3, files.Count);
        foreach (var file in files)
        {
            // The expected value comes from the external tool, independent of the program's own
            // hasher.
            var expected = Sha256sum(Path.Combine(archive.RootPath, file.RelativePath));
            Assert.Equal(expected, file.CurrentSha256?.Value);
            // Right after registration the adopted (approved) checksum equals the current one.
            Assert.Equal(expected, file.ApprovedSha256?.Value);
        }
    }

    [Fact]
    public async Task VerifyAll_FindsTheChangedAndTheMissingFile()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        // "FIRST FILE\n" has the same 11 bytes of length as "first file\n", so only rehashing the
        // content, not the size, can reveal the change.
        File.WriteAllText(Path.Combine(archive.RootPath, "a.txt"), "FIRST FILE\n");
        // The empty file is deleted to produce the missing case.
        File.Delete(Path.Combine(archive.RootPath, "empty.txt"));

        var summary = await scan.ScanAsync(archive, ArchiveScanOptions.VerifyAll, new Progress<ArchiveScanProgress>(), CancellationToken.None);

        var files = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).ToDictionary(file => file.RelativePath);
        Assert.Equal(ChecksumState.Mismatch, files["a.txt"].ChecksumState);
        Assert.Equal(PresenceState.Missing, files["empty.txt"].PresenceState);
        // The untouched binary file keeps its match, which shows the verify does not mark every
        // file.
        Assert.Equal(ChecksumState.Match, files["sub/b.bin"].ChecksumState);
        // The summary counts the one deleted file; the changed file is present and so is not
        // counted as missing.
        Assert.Equal(1, summary.MissingFiles);

        // The decision that the missing file is gone for good hides it from the default view.
        await catalog.ApplyAcceptedRemovalsAsync([files["empty.txt"].Id], DateTimeOffset.UtcNow, "Deleted on purpose", null, CancellationToken.None);
        var accepted = await catalog.GetFileAsync(files["empty.txt"].Id, CancellationToken.None);
        // Acceptance changes the state from Missing to AcceptedMissing and keeps the record
        // instead of deleting it.
        Assert.Equal(PresenceState.AcceptedMissing, accepted!.PresenceState);
        Assert.False(accepted.IsVisibleByDefault);
    }

    [Fact]
    public async Task ContentRead_CountsTheFilesItReads_AndNotTheOneBeingRead()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        // These three files are not part of the references, so they become the unexpected files.
        foreach (var name in new[] { "x1.txt", "x2.txt", "x3.txt" })
            File.WriteAllText(Path.Combine(archive.RootPath, name), "unexpected file\n");
        // The refresh lists the three new files, so 6 files are now listed: 3 referenced and 3
        // unexpected.
        await scan.ScanAsync(archive, ArchiveScanOptions.Refresh, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        // Each file holds 16 bytes ("unexpected file\n"), so with a 4-byte buffer each one takes 4
        // reads.
        var options = ArchiveScanOptions.HashUnexpectedFiles with { Hashing = HashingOptions.Default with { BufferSizeBytes = 4 } };
        var reports = new List<ArchiveScanProgress>();
        using var cancel = new CancellationTokenSource();
        // The read of the 3 unexpected files is cancelled in the middle of its second file.
        var progress = new ArchiveScanProgressReporter(report =>
        {
            reports.Add(report);
            // The distinct paths seen in the Hashing phase are counted; when a second path
            // appears, the first file has been finished and the second has just begun, and the
            // cancel is raised.
            if (reports.Where(r => r.Phase == ArchiveScanPhase.Hashing).Select(r => r.CurrentPath).Distinct().Count() == 2) cancel.Cancel();
        });

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan.ScanAsync(archive, options, progress, cancel.Token));
        // Only observed-only files that already carry a digest are counted, meaning the unexpected
        // files whose read finished and was saved.
        var saved = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).Count(file => file.IsObservedOnly && file.CurrentDigest is not null);
        // The last report reads total 3, completed 1: the second file was being read when the
        // cancel came and is not counted, and only the first was saved.
        Assert.Equal((3L, 1L, 1), (reports[^1].TotalItems, reports[^1].CompletedItems, saved));

        // Reading the other two of the 6 listed files ends "2 / 2 files".
        await scan.ScanAsync(archive, options, progress, CancellationToken.None);
        // The file saved before the cancel is not read again, so the total drops from 3 to 2 and
        // both remaining files complete.
        Assert.Equal((2L, 2L), (reports[^1].TotalItems, reports[^1].CompletedItems));
    }

    [Fact]
    public async Task Refresh_OfAnArchiveRegisteredEmpty_NotesItsNewFileAsUnexpected()
    {
        // The archive folder is created empty, so the registration discovers 0 files.
        var archive = NewArchive("Empty");
        var catalog = new LocationAwareCatalogStore(DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        var scan = new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock());
        Assert.Equal(0, (await RegisterAsync(catalog, scan, archive)).DiscoveredFiles);
        File.WriteAllText(Path.Combine(archive.RootPath, "later.txt"), "added after the registration\n");

        // A plain refresh after registration is what should notice the file added later.
        await scan.ScanAsync(archive, ArchiveScanOptions.Refresh, new Progress<ArchiveScanProgress>(), CancellationToken.None);

        var file = Assert.Single(await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None));
        // The new file is recorded as observed only, not adopted as expected content.
        Assert.True(file.IsObservedOnly);
        // The record's LastError holds the template text for an unexpected file found during
        // refresh.
        Assert.Equal(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_UnexpectedFileDiscoveredDuring_Text), file.LastError);
    }

    [Fact]
    public async Task ControlledWrite_MovesAFileOnlyWhileWriteModeIsOn()
    {
        var (archive, catalog, _) = await CreateReferencedArchiveAsync();
        var file = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).Single(record => record.RelativePath == "a.txt");
        var writeMode = new ArchiveSessionAccessState();
        // The write mode starts off for every archive, so the writer must refuse.
        var writer = CreateWriter(catalog, writeMode);

        // A refused move throws instead of returning a failed result.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => writer.MoveWithinArchiveAsync(archive, file, "moved/a.txt", DateTimeOffset.UtcNow, CancellationToken.None));
        // The refusal happens before anything on disk is touched.
        Assert.True(File.Exists(Path.Combine(archive.RootPath, "a.txt")));
        // Write mode is enabled for this archive only.
        writeMode.Enable(archive);
        var moved = await writer.MoveWithinArchiveAsync(archive, file, "moved/a.txt", DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.True(moved.Succeeded);
        Assert.False(File.Exists(Path.Combine(archive.RootPath, "a.txt")));
        Assert.True(File.Exists(Path.Combine(archive.RootPath, "moved", "a.txt")));
        // The catalogue stores the new relative path with forward slashes, while the file on disk
        // was located with Path.Combine.
        Assert.Equal("moved/a.txt", (await catalog.GetFileAsync(file.Id, CancellationToken.None))!.RelativePath);
    }

    [Fact]
    public async Task ManagedChecksumFile_IsRegisteredWhenWrittenAndWhenWrittenAgainAfterGoingMissing()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        var writeMode = new ArchiveSessionAccessState();
        // The managed writes below need write mode on for this archive.
        writeMode.Enable(archive);
        var writer = CreateWriter(catalog, writeMode);
        var path = Path.Combine(archive.RootPath, "checksums.sha256");

        // Written and registered as the program's managed export does, then deleted, refreshed
        // (the record goes missing) and exported again.
        Assert.True((await writer.WriteManagedFileAsync(archive, "checksums.sha256", "x  a.txt\n"u8.ToArray(), null, DateTimeOffset.UtcNow, CancellationToken.None)).Succeeded);
        // The writer writes the bytes and the catalogue registration is a separate call given the
        // file's size and write time, as the program's managed export does.
        var first = await catalog.RegisterManagedManifestAsync(archive.Id, "checksums.sha256", new FileInfo(path).Length, File.GetLastWriteTimeUtc(path), DateTimeOffset.UtcNow, CancellationToken.None);
        File.Delete(path);
        await scan.ScanAsync(archive, ArchiveScanOptions.Refresh, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        // A refresh after the delete marks the first registration's record Missing instead of
        // removing it.
        Assert.Equal(PresenceState.Missing, (await catalog.GetFileAsync(first!.Id, CancellationToken.None))!.PresenceState);
        // Different content is written the second time, so the second file is not a byte copy of
        // the first.
        Assert.True((await writer.WriteManagedFileAsync(archive, "checksums.sha256", "y  a.txt\n"u8.ToArray(), null, DateTimeOffset.UtcNow, CancellationToken.None)).Succeeded);
        var second = await catalog.RegisterManagedManifestAsync(archive.Id, "checksums.sha256", new FileInfo(path).Length, File.GetLastWriteTimeUtc(path), DateTimeOffset.UtcNow, CancellationToken.None);

        // Single with a predicate shows that registering again leaves one record for the path, not
        // a missing one and a present one.
        var stored = Assert.Single(await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None), record => record.RelativePath == "checksums.sha256");
        // The stored record is the second registration's, present and flagged as a managed
        // manifest.
        Assert.Equal((second!.Id, PresenceState.Present, true), (stored.Id, stored.PresenceState, stored.IsManagedManifest));
    }

    [Fact]
    public async Task Restore_CopiesTheSavedVersionBackFromAnotherArchive()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        var backup = NewArchive("Backup");
        // The backup holds a.txt with the content the damaged archive was registered with.
        File.WriteAllText(Path.Combine(backup.RootPath, "a.txt"), "first file\n");
        await RegisterAsync(catalog, scan, backup);
        // The damage replaces the content of a.txt after both archives are registered.
        File.WriteAllText(Path.Combine(archive.RootPath, "a.txt"), "damaged\n");
        // The verify records the mismatch that makes a.txt a file to restore.
        await scan.ScanAsync(archive, ArchiveScanOptions.VerifyAll, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        var damaged = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).Single(file => file.RelativePath == "a.txt");

        var candidates = await catalog.FindRestoreCandidatesAsync(damaged.Id, true, 0, 10, CancellationToken.None);
        // The backup's a.txt is the one candidate expected, and it must be restorable.
        var candidate = Assert.Single(candidates.Candidates);
        Assert.True(candidate.CanRestore);
        var writeMode = new ArchiveSessionAccessState();
        // Only the archive being restored into needs write mode; the backup is only read.
        writeMode.Enable(archive);
        var writer = CreateWriter(catalog, writeMode);
        var restored = await writer.RestoreFromPeerAsync(
            archive, damaged, backup, candidate.File, ArchiveRestorePolicy.Default, false, DateTimeOffset.UtcNow, null, CancellationToken.None);

        Assert.True(restored.Succeeded);
        // The restored bytes equal the backup's, the content a.txt had at registration.
        Assert.Equal("first file\n", File.ReadAllText(Path.Combine(archive.RootPath, "a.txt")));
    }

    [Fact]
    public async Task Clone_CopiesAndVerifiesEveryFileIntoAnEmptyArchive()
    {
        var (source, catalog, _) = await CreateReferencedArchiveAsync();
        var target = NewArchive("Clone");
        // The target is saved to the catalogue without any listing or scan, so it starts with no
        // files.
        await catalog.UpsertArchiveAsync(target, CancellationToken.None);
        var writeMode = new ArchiveSessionAccessState();
        // Write mode is enabled on the target only, since the clone writes there alone.
        writeMode.Enable(target);
        var jobs = new SqlitePersistentJobStore(DatabasePath);
        var writer = CreateWriter(catalog, writeMode);
        // The job row's id is the id the persisted job record and the clone run share.
        var job = new JobRowViewModel("Clone Documents", new CancellationTokenSource(), jobLogDirectory: Path.Combine(_root, "Logs"));
        // The definition is also serialized into the saved job record below.
        var definition = new ArchiveCloneDefinition(source, target, HashingOptions.Default, FileScopePolicy.Default, false, DateTimeOffset.UtcNow);
        // The program saves the job before it runs, so its items have a job to belong to.
        var now = DateTimeOffset.UtcNow;
        await jobs.SaveJobAsync(
            new PersistentJobRecord(
                job.Id, "archive.clone", 1, job.Name, PersistentJobState.Running, System.Text.Json.JsonSerializer.Serialize(definition),
                [source.Id, target.Id], [], 0, 0, "", "", "", "", "", 0, true, 0, 0, 0, 0, 0, "", "", true, now, now, now, null, "1.0.0", ""),
            CancellationToken.None);

        // The clone receives the job store, so it can add its items under the saved job.
        var summary = await new ArchiveCloneService(catalog, jobs, writer, new SystemClock())
            .CloneAsync(job.Id, definition, job, new Progress<ArchiveScanProgress>(), CancellationToken.None);

        // Each of the 3 source files was copied and verified, and none failed.
        Assert.Equal((3, 0), (summary.VerifiedFiles, summary.FailedFiles));
        // The binary file's bytes, including the 255 byte, arrive unchanged.
        Assert.Equal([0, 1, 2, 255], File.ReadAllBytes(Path.Combine(target.RootPath, "sub", "b.bin")));
        var cloned = await catalog.GetFilesForArchiveAsync(target.Id, CancellationToken.None);
        // The cloned files carry approved digests, so the clone also leaves them with expected
        // content.
        Assert.Equal(3, cloned.Count(file => file.ApprovedDigest is not null));
    }

    [Fact]
    public async Task PeerComparison_CountsMatchingDifferingAndOneSidedFiles()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        var backup = NewArchive("Backup");
        // The backup is built to cover each case once against Documents (a.txt, sub/b.bin,
        // empty.txt).
        Directory.CreateDirectory(Path.Combine(backup.RootPath, "sub"));
        // The same content as Documents' a.txt gives the one matching file.
        File.WriteAllText(Path.Combine(backup.RootPath, "a.txt"), "first file\n");
        // Different bytes at the same path, sub/b.bin, give the one differing file.
        File.WriteAllBytes(Path.Combine(backup.RootPath, "sub", "b.bin"), [9, 9]);
        // A file only in the backup gives the one missing on the left, Documents being the left
        // archive of the link.
        File.WriteAllText(Path.Combine(backup.RootPath, "extra.txt"), "only here\n");
        await RegisterAsync(catalog, scan, backup);
        var peers = new SqlitePeerComparisonStore(DatabasePath);
        var now = DateTimeOffset.UtcNow;
        // Version 7 GUIDs are time-ordered, the kind the program's records use here.
        var linkId = Guid.CreateVersion7();
        // The one mapping with "**" on both sides pairs the whole tree of the left archive with
        // the whole tree of the right.
        await peers.SaveLinkAsync(
            new PeerArchiveLink(linkId, archive.Id, backup.Id, "Documents and backup", now, now),
            [new PeerSubtreeMapping(Guid.CreateVersion7(), linkId, 0, "**", "**")],
            CancellationToken.None);

        var result = await peers.CompareAsync(linkId, PeerComparisonViewDefinition.Default, CancellationToken.None);

        // empty.txt, only in Documents, is the one missing on the right; each of the four counts
        // is 1.
        Assert.Equal(
            (Matching: 1, Differing: 1, MissingOnRight: 1, MissingOnLeft: 1),
            (result.MatchingCount, result.DifferingCount, result.MissingOnRightCount, result.MissingOnLeftCount));
    }

    [Fact]
    public async Task FileTable_SearchesSortsAndPages()
    {
        var (archive, catalog, _) = await CreateReferencedArchiveAsync();
        // "txt" matches a.txt and empty.txt but not sub/b.bin; Limit 1 and Offset 1 ask for the
        // second row of one-row pages.
        var query = new FileSearchQuery("txt", archive.Id, null, null, null, Limit: 1, Offset: 1, SortDescending: true);

        var page = await catalog.SearchFilePageAsync(query, CancellationToken.None);

        // Of "empty.txt" and "a.txt" in descending order, the second page of one row holds "a.txt".
        Assert.Equal(2, page.TotalCount);
        // TotalCount counts every match, 2, while the page holds just one record.
        Assert.Equal("a.txt", Assert.Single(page.Records).RelativePath);
        // By file name, the files at the root sort among the others by their own names.
        var byName = await catalog.SearchFilePageAsync(new FileSearchQuery("", archive.Id, null, null, null, SortColumn: FileSortColumn.FileName), CancellationToken.None);
        // Sorted by file name alone, b.bin falls between a.txt and empty.txt although it lies in a
        // subfolder.
        Assert.Equal(["a.txt", "sub/b.bin", "empty.txt"], byName.Records.Select(file => file.RelativePath));
    }

    [Fact]
    public async Task Duplicates_AreFlaggedAuthorizedAndMatchedAcrossArchives()
    {
        var (archive, catalog, scan) = await CreateReferencedArchiveAsync();
        var backup = NewArchive("Backup");
        // The two backup files share a.txt's content, so they duplicate each other within the
        // backup.
        File.WriteAllText(Path.Combine(backup.RootPath, "a copy.txt"), "first file\n");
        File.WriteAllText(Path.Combine(backup.RootPath, "a again.txt"), "first file\n");
        await RegisterAsync(catalog, scan, backup);

        var copies = await catalog.GetFilesForArchiveAsync(backup.Id, CancellationToken.None);
        // Within the backup both copies start as unauthorized duplicates.
        Assert.All(copies, copy => Assert.Equal(DuplicateState.Unauthorized, copy.DuplicateState));
        // The group is named by the shared digest, so authorizing it covers every copy in that
        // archive.
        await catalog.AuthorizeDuplicateGroupAsync(backup.Id, copies[0].CurrentDigest!, DateTimeOffset.UtcNow, "Kept on purpose", CancellationToken.None);
        Assert.All(
            await catalog.GetFilesForArchiveAsync(backup.Id, CancellationToken.None),
            copy => Assert.Equal(DuplicateState.Authorized, copy.DuplicateState));

        var matches = await catalog.GetCrossArchiveContentMatchesAsync(CancellationToken.None);
        // Documents' a.txt matches the backup's copies across archives.
        Assert.Contains(matches, match => match.ArchiveId == archive.Id && match.RelativePath == "a.txt");
        Assert.Contains(matches, match => match.ArchiveId == backup.Id);
        // sub/b.bin has no copy in another archive, so it is not listed.
        Assert.DoesNotContain(matches, match => match.RelativePath == "sub/b.bin");
    }

    [Fact]
    public async Task DuplicateApproval_LeavesACopyOutsideTheProtectedScopeUnmarked()
    {
        var (_, catalog, scan) = await CreateReferencedArchiveAsync();
        var backup = NewArchive("Backup");
        // The three files have the same content, so all three would form one duplicate group.
        foreach (var name in new[] { "a copy.txt", "a again.txt", "a.log" }) File.WriteAllText(Path.Combine(backup.RootPath, name), "first file\n");
        await RegisterAsync(catalog, scan, backup);
        // The policy is set after registration: everything protected except *.log files, which are
        // inventory only.
        await catalog.SetArchiveFileScopePolicyAsync(backup.Id, new FileScopePolicy(FileScopeTreatment.Protected, [new FileScopeRule("*.log", FileScopeTreatment.InventoryOnly)]), DateTimeOffset.UtcNow, CancellationToken.None);

        var copies = await catalog.GetFilesForArchiveAsync(backup.Id, CancellationToken.None);
        await catalog.AuthorizeDuplicateGroupAsync(backup.Id, copies[0].CurrentDigest!, DateTimeOffset.UtcNow, "Kept on purpose", CancellationToken.None);

        var states = (await catalog.GetFilesForArchiveAsync(backup.Id, CancellationToken.None)).ToDictionary(file => file.RelativePath, file => file.DuplicateState);
        // The authorization marks the two protected copies, and a.log, outside the protected
        // scope, stays Unique.
        Assert.Equal((DuplicateState.Authorized, DuplicateState.Authorized, DuplicateState.Unique), (states["a copy.txt"], states["a again.txt"], states["a.log"]));
    }

    [Fact]
    public async Task Verify_ShowsAMissingCopyOfAPresentProtectedFileAsARemovedCopy()
    {
        var (_, catalog, scan) = await CreateReferencedArchiveAsync();
        var backup = NewArchive("Backup");
        // Two identical copies in the backup form one duplicate group.
        foreach (var name in new[] { "a copy.txt", "a again.txt" }) File.WriteAllText(Path.Combine(backup.RootPath, name), "first file\n");
        await RegisterAsync(catalog, scan, backup);
        // One copy is deleted while the other stays present.
        File.Delete(Path.Combine(backup.RootPath, "a copy.txt"));

        await scan.ScanAsync(backup, ArchiveScanOptions.VerifyAll, new Progress<ArchiveScanProgress>(), CancellationToken.None);

        var removed = (await catalog.GetFilesForArchiveAsync(backup.Id, CancellationToken.None)).Single(file => file.RelativePath == "a copy.txt");
        // With its twin still present, the missing copy is shown as a removed copy as well as
        // missing.
        Assert.Equal((PresenceState.Missing, DuplicateState.RemovedCopy), (removed.PresenceState, removed.DuplicateState));
    }

    [Fact]
    public async Task MediaEvidence_OfAFileChangedSinceItsChecksum_IsNotBoundToThatChecksum()
    {
        var (archive, catalog, _) = await CreateReferencedArchiveAsync();
        var record = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).Single(file => file.RelativePath == "a.txt");
        // The current digest observation was made at registration, before the change below.
        var observation = (await catalog.GetFileDigestObservationsAsync(record.Id, CancellationToken.None)).Single(digest => digest.IsCurrent);
        var path = Path.Combine(archive.RootPath, "a.txt");
        // The new text is longer than the original 11 bytes, so the file's size no longer matches
        // the observation.
        File.WriteAllText(path, "first file, changed later\n");
        // The media test reads the changed file, and the program notes its new size and time first.
        var seen = new MediaSourceFileObservation(new FileInfo(path).Length, File.GetLastWriteTimeUtc(path));
        // The record is updated in memory with the new size and time, as the program notes them
        // before the media test.
        record.RecordMetadataObservation(seen.FileSize, seen.LastWriteTimeUtc, "Changed", false);
        // The result names the old digest observation as its source but the changed file as what
        // was read, so the two disagree.
        var result = new MediaValidationResult(MediaState.Invalid, MediaValidationLevel.Normal, "ffmpeg", DateTimeOffset.UtcNow, TimeSpan.Zero, "", "",
            SourceDigest: new(observation.Id, observation.Algorithm, observation.Digest, observation.FileSize, observation.LastWriteTimeUtc), SourceFile: seen);

        // Saving refuses the result with a binding exception instead of attaching it to the old
        // checksum.
        await Assert.ThrowsAsync<MediaEvidenceBindingException>(() => catalog.SaveMediaValidationAsync(record, result, CancellationToken.None));
        // The media job commits its result together with its job item, through the same check.
        var now = DateTimeOffset.UtcNow;
        // The job item is already marked Completed, so only the binding check can refuse the
        // commit.
        var item = new PersistentJobItemRecord(Guid.CreateVersion7(), record.Id.ToString("N"), archive.Id, record.Id, "a.txt", PersistentJobItemState.Completed, 1, 0, null, 0, null, null, null, now, now, now, now);
        // The checkpoint path throws the same exception as the direct save.
        await Assert.ThrowsAsync<MediaEvidenceBindingException>(() => catalog.CommitMediaValidationCheckpointAsync(new(item, record, result), CancellationToken.None));
    }

    [Fact]
    public async Task FileFinder_FindsAFileByChecksumAndBySimilarName()
    {
        var (archive, catalog, _) = await CreateReferencedArchiveAsync();
        var finder = new FileFinderService(catalog);
        // The digest is taken with the external tool, independent of the catalogue's stored value.
        var digest = new FileDigestValue(FileDigestAlgorithm.Sha256, Sha256sum(Path.Combine(archive.RootPath, "sub", "b.bin")));

        // The request names a path that does not exist, old/renamed.bin, so only the checksum can
        // find the file.
        var byChecksum = await finder.FindByChecksumAsync(new FileFinderRequest(archive.Id, "old/renamed.bin", [digest]), CancellationToken.None);
        // No digests are given, so this search can go only by the name in old/a.txt.
        var byName = await finder.FindSimilarNamesAsync(new FileFinderRequest(archive.Id, "old/a.txt", []), CancellationToken.None);

        var found = Assert.Single(byChecksum);
        // The checksum search finds the file at its actual path and reports the checksum method.
        Assert.Equal(("sub/b.bin", FileFinderDiscoveryMethod.Checksum), (found.File.RelativePath, found.Method));
        // Only the first result is checked: a.txt is expected to rank first for the name a.txt.
        Assert.Equal("a.txt", byName[0].File.RelativePath);
    }

    [Fact]
    public async Task JobStore_RefusesARemovalReviewAndAnOlderCatalogue_WithTheReasonOfWhatHappened()
    {
        // The messages compared below come from App.Text, which is configured here first.
        App.Text.OperationNoticeText.ConfigureLegacyContracts();
        var (archive, _, _) = await CreateReferencedArchiveAsync();
        var jobs = new SqlitePersistentJobStore(DatabasePath);
        // The folder "gone" does not exist in the archive, so the preparation fails with
        // DirectoryNotFoundException.
        var missing = await Assert.ThrowsAsync<DirectoryNotFoundException>(() => jobs.PrepareRemovalAsync(archive, "gone", true, null, CancellationToken.None));
        Assert.Equal(App.Text.Outcomes_Jobs.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_TheSelectedFolderIs_Text, missing.Message);
        // The listed file a.txt lies at the archive root, outside the selected folder "sub".
        var outside = await Assert.ThrowsAsync<InvalidOperationException>(() => jobs.PrepareRemovalAsync(archive, "sub", false, new[] { "a.txt" }.ToAsyncEnumerable(), CancellationToken.None));
        Assert.Equal(App.Text.Outcomes_Jobs.Jobs_SqlitePersistentJobStore_Removal_PrepareRemovalAsync_AMatchingFileIs_Text_Variant2, outside.Message);
        // A reviewed plan is saved only for the job it was reviewed for.
        var plan = await jobs.PrepareRemovalAsync(archive, "sub", true, null, CancellationToken.None);
        var now = DateTimeOffset.UtcNow;
        // The record offered here is a new job with a fresh id, not the job the plan was reviewed
        // for, so saving is refused.
        var otherJob = await Assert.ThrowsAsync<InvalidOperationException>(() => plan.SaveJobAsync(new PersistentJobRecord(
            Guid.CreateVersion7(), "archive.verify", 1, "Verify", PersistentJobState.Queued, "{}", [archive.Id], [], 0, 0, "", "", "", "", "", 0, false,
            0, 0, 0, 0, 0, "", "", true, now, now, now, null, "1.0.0", ""), [], CancellationToken.None));
        Assert.Equal(App.Text.Outcomes_Jobs.Jobs_SqlitePersistentJobStore_Removal_SaveJobAsync_TheRemovalPlanChanged_Text, otherJob.Message);
        await plan.DisposeAsync();

        await using (var connection = new SqliteConnection($"Data Source={DatabasePath}"))
        {
            await connection.OpenAsync();
            await using var downgrade = connection.CreateCommand();
            // The migrations table is rewritten so that the highest version it records is 21.
            downgrade.CommandText = "DELETE FROM schema_migrations WHERE version < 22; UPDATE schema_migrations SET version = 21;";
            await downgrade.ExecuteNonQueryAsync();
        }
        // The store's initialization refuses the catalogue, and its message names both 21 and 22.
        var older = await Assert.ThrowsAsync<InvalidOperationException>(() => jobs.InitializeAsync(CancellationToken.None));
        Assert.Contains("21", older.Message);
        Assert.Contains("22", older.Message);
    }

    [Fact]
    public async Task PersistentJob_ReloadsAndIsInterruptedAfterARestart()
    {
        // The job store works on the catalogue's schema, so the catalogue is created first, as at
        // the program's start.
        await new LocationAwareCatalogStore(DatabasePath).InitializeAsync(CancellationToken.None);
        var jobs = new SqlitePersistentJobStore(DatabasePath);
        await jobs.InitializeAsync(CancellationToken.None);
        var now = DateTimeOffset.UtcNow;
        // The record fills the progress fields with values other than defaults, so the read-back
        // below can tell stored values from missing ones.
        var job = new PersistentJobRecord(
            Guid.CreateVersion7(), "archive.verify", 1, "Verify Photos", PersistentJobState.Running, "{}",
            [Guid.NewGuid()], ["archive:photos"], 4, 2, "Starting", "Hashing", "1 of 3", "", "", 33, false,
            3, 1, 0, 300, 100, "item-2", "sub/b.bin", true, now, now, now, null, "1.0.0", Path.Combine(_root, "job.log"));
        await jobs.SaveJobAsync(job, CancellationToken.None);

        // A new store instance reads back from the file without its own InitializeAsync.
        var reopened = new SqlitePersistentJobStore(DatabasePath);
        var stored = await reopened.GetJobAsync(job.Id, CancellationToken.None);
        Assert.NotNull(stored);
        Assert.Equal(
            (job.Kind, job.Name, job.State, job.TotalItems, job.CompletedItems, job.CurrentPath, job.LogFilePath),
            (stored.Kind, stored.Name, stored.State, stored.TotalItems, stored.CompletedItems, stored.CurrentPath, stored.LogFilePath));
        // ArchiveIds is compared on its own, where Assert.Equal compares the sequences element by
        // element.
        Assert.Equal(job.ArchiveIds, stored.ArchiveIds);

        // At the next start a job that was running is offered for resumption as Interrupted.
        Assert.Equal(1, await reopened.NormalizeInterruptedJobsAsync(now.AddMinutes(1), CancellationToken.None));
        Assert.Equal(PersistentJobState.Interrupted, (await reopened.GetJobAsync(job.Id, CancellationToken.None))!.State);
    }

    [Fact]
    public async Task PreviousSessionLogs_AreZippedWhileTheCurrentOneStays()
    {
        var logs = Directory.CreateDirectory(Path.Combine(_root, "Logs")).FullName;
        var sessionStartedAtUtc = DateTimeOffset.UtcNow;
        var earlier = Path.Combine(logs, "earlier.log");
        File.WriteAllText(earlier, "earlier session\n");
        // Two days before the session start marks this log as belonging to an earlier session.
        File.SetLastWriteTimeUtc(earlier, sessionStartedAtUtc.UtcDateTime.AddDays(-2));
        var current = Path.Combine(logs, "current.log");
        File.WriteAllText(current, "this session\n");
        // One second after the session start marks this log as the current session's.
        File.SetLastWriteTimeUtc(current, sessionStartedAtUtc.UtcDateTime.AddSeconds(1));

        var summary = await PreviousSessionLogCompressor.CompressAsync(logs, sessionStartedAtUtc, TimeSpan.Zero, CancellationToken.None);

        // One log is compressed and the current one is skipped, with no errors.
        Assert.Equal((1, 1), (summary.Compressed, summary.Skipped));
        Assert.Empty(summary.Errors);
        // The earlier log is removed once it is in the zip.
        Assert.False(File.Exists(earlier));
        Assert.True(File.Exists(current));
        using var zip = System.IO.Compression.ZipFile.OpenRead(Assert.Single(Directory.GetFiles(logs, "*.zip")));
        // The zip's single entry holds the earlier log's original text.
        Assert.Equal("earlier session\n", new StreamReader(Assert.Single(zip.Entries).Open()).ReadToEnd());
    }

    [Fact]
    public void CatalogLease_RefusesASecondHolderUntilReleased()
    {
        // The first holder gets the lease for this database path.
        Assert.True(CatalogInstanceLease.TryAcquire(DatabasePath, out var first, out _));

        // A second attempt while the first is held fails and explains why in its error text.
        Assert.False(CatalogInstanceLease.TryAcquire(DatabasePath, out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
        // Releasing the first lease lets the next attempt succeed.
        first.Dispose();
        // This overload returns the lease itself, null on failure, and the using releases it at
        // the end of the test.
        using var second = CatalogInstanceLease.TryAcquire(DatabasePath);
        Assert.NotNull(second);
    }

    /// <summary>Registers an archive of three files and creates its references, as the program does.</summary>
    private async Task<(ArchiveCatalog Archive, LocationAwareCatalogStore Catalog, FileSystemArchiveScanService Scan)> CreateReferencedArchiveAsync()
    {
        // The archive holds a text file, a binary file with a 255 byte in a subfolder, and an
        // empty file.
        var archive = NewArchive("Documents");
        Directory.CreateDirectory(Path.Combine(archive.RootPath, "sub"));
        File.WriteAllText(Path.Combine(archive.RootPath, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(archive.RootPath, "sub", "b.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(archive.RootPath, "empty.txt"), "");
        var catalog = new LocationAwareCatalogStore(DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        var scan = new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock());
        // All three files are discovered, so each test that uses this starts from a registered
        // archive of 3 files.
        Assert.Equal(3, (await RegisterAsync(catalog, scan, archive)).DiscoveredFiles);
        return (archive, catalog, scan);
    }

    /// <summary>
    /// Saves the archive, lists its files, adopts them as its expected content and creates their
    /// references, the steps of the program's registration.
    /// </summary>
    internal static async Task<ArchiveScanSummary> RegisterAsync(LocationAwareCatalogStore catalog, FileSystemArchiveScanService scan, ArchiveCatalog archive)
    {
        // The archive must be saved to the catalogue before its scans can record files against it.
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);
        // The listing with RegistrationListing records the files present at registration.
        await scan.ScanAsync(archive, ArchiveScanOptions.Refresh with { RegistrationListing = true }, new Progress<ArchiveScanProgress>(), CancellationToken.None);
        // Adoption makes the listed files the archive's expected content.
        await catalog.AdoptCurrentInventoryAsync(archive.Id, DateTimeOffset.UtcNow, CancellationToken.None);
        // This scan's summary is returned, so its DiscoveredFiles counts the files whose
        // references were made.
        return await scan.ScanAsync(archive, ArchiveScanOptions.InitializeArchive, new Progress<ArchiveScanProgress>(), CancellationToken.None);
    }

    /// <summary>The controlled writer as the program's start joins it.</summary>
    private ControlledArchiveWriteService CreateWriter(LocationAwareCatalogStore catalog, ArchiveSessionAccessState writeMode) =>
        new(catalog, writeMode, new SystemArchiveFileOperations(), new SqliteArchiveWriteAuditStore(DatabasePath), new SystemClock(), new Sha256FileHasher());

    private ArchiveCatalog NewArchive(string name)
    {
        // Each archive folder is named after the archive, under the test's own root, so names must
        // differ within a test.
        var root = Path.Combine(_root, name);
        Directory.CreateDirectory(root);
        // The id is a fresh version 7 GUID, so two archives with one name would still be separate
        // records.
        return new ArchiveCatalog(Guid.CreateVersion7(), name, root, null, true, DateTimeOffset.UtcNow, null);
    }

    private static string Sha256sum(string path)
    {
        // The path is passed as an argument list, so spaces in it need no quoting.
        using var process = Process.Start(new ProcessStartInfo("sha256sum", [path]) { RedirectStandardOutput = true })!;
        // Standard output is read to its end before waiting, so the child cannot block on a full
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // sha256sum prints the digest, then spaces and the path, so the first space-separated
        // field is the hex digest.
        return output.Split(' ')[0];
    }
}
