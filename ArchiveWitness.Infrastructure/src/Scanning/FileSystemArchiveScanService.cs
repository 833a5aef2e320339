/*
 * Reconciles an archive folder's current listing with the catalogue and then optionally reads file
 * contents. Each of the three ScanAsync overloads goes through ScanCoreAsync; the job id fills
 * PresentationJobId only when the options leave it unset, and only the resumable overload supplies
 * pause and skip control. ScanCoreAsync runs in phases that share the byPath dictionary and the
 * present list. First it matches listed files to records by normalised path, then it marks missing
 * or drops vanished ones, then it reads the selected present files, then it pairs unexpected files
 * with missing ones by digest. Duplicate states are refreshed last, after every record has been
 * saved.
 */
using System.Diagnostics;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Scanning;

/// <summary>
/// Scans an archive folder: the file list is compared with the catalogue (new, changed, missing,
/// reappeared and vanished observed files), then the files the options select are read and their
/// digests recorded, approved as references when the options ask for it.
/// </summary>
public sealed class FileSystemArchiveScanService(
    ICatalogStore catalog,
    IFileHasher hasher,
    IClock clock,
    IArchiveInventoryReader? inventoryReader = null) : IResumableArchiveScanService
{
    /// <summary>
    /// Without an injected reader the scan lists the local file system.
    /// </summary>
    private readonly IArchiveInventoryReader _inventory = inventoryReader ?? new FileSystemArchiveInventoryReader();

    public Task<ArchiveScanSummary> ScanAsync(ArchiveCatalog archive, ArchiveScanOptions options, IProgress<ArchiveScanProgress> progress, CancellationToken cancellationToken)
        => ScanCoreAsync(archive, options, null, progress, cancellationToken);

    public Task<ArchiveScanSummary> ScanAsync(Guid jobId, ArchiveCatalog archive, ArchiveScanOptions options, IProgress<ArchiveScanProgress> progress, CancellationToken cancellationToken)
        => ScanCoreAsync(archive, options with { PresentationJobId = options.PresentationJobId ?? jobId }, null, progress, cancellationToken);

    /// <summary>
    /// A resumed scan repeats the inventory and reads again only what still needs reading, so a
    /// pause between files loses no recorded result.
    /// </summary>
    public Task<ArchiveScanSummary> ScanAsync(Guid jobId, ArchiveCatalog archive, ArchiveScanOptions options, IResumableJobControl control, IProgress<ArchiveScanProgress> progress, CancellationToken cancellationToken)
    {
        // A resumable scan needs a real job id; Guid.Empty is rejected before any work starts.
        if (jobId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ScanAsync_ADurableJobIdentifier_Text), nameof(jobId));
        ArgumentNullException.ThrowIfNull(control);
        return ScanCoreAsync(archive, options with { PresentationJobId = options.PresentationJobId ?? jobId }, control, progress, cancellationToken);
    }

    private async Task<ArchiveScanSummary> ScanCoreAsync(
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        IResumableJobControl? control,
        IProgress<ArchiveScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(options);
        var stopwatch = Stopwatch.StartNew();
        // An offline root fails here, before anything is listed, so an unreachable drive never
        // marks files missing.
        if (!Directory.Exists(archive.RootPath))
            throw new DirectoryNotFoundException(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ScanCoreAsync_ArchiveRootIsOffline_Text));

        // The inventory reader is synchronous, so it runs on the thread pool and the caller is not
        // blocked during a long listing.
        var snapshot = await Task.Run(() => _inventory.Read(archive.RootPath, progress, cancellationToken), cancellationToken).ConfigureAwait(false);
        var existing = await catalog.GetFilesForArchiveAsync(archive.Id, cancellationToken).ConfigureAwait(false);
        // The options' policy takes priority; otherwise a catalogue that stores scope policies
        // supplies the archive's own; otherwise the default applies.
        var policy = options.FileScopePolicy
            ?? (catalog is IFileScopeStore scopes ? await scopes.GetArchiveFileScopePolicyAsync(archive.Id, cancellationToken).ConfigureAwait(false) : FileScopePolicy.Default);
        // Keys are compared case-insensitively after normalising, so "Docs\\A.txt" and
        // "docs/a.txt" map to one record. When stored paths collide, the last record wins.
        var byPath = new Dictionary<string, FileIntegrityRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in existing) byPath[Key(file.RelativePath)] = file;
        // Every listing saves a file it has not seen before as an observed location; the
        // registration's own listing notes it as new, and the registration then adopts what it
        // found as the expected content (AdoptCurrentInventoryAsync). Later listings report such
        // files as unexpected, also in an archive that was registered empty.
        var now = clock.UtcNow;
        long newFiles = 0, changed = 0, reappeared = 0, missing = 0, removed = 0, inventoryOnly = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var present = new List<(FileIntegrityRecord Record, ArchiveInventoryFile File)>();

        foreach (var found in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = Key(found.RelativePath);
            // A file is marked as seen before its metadata is checked, so a file whose metadata
            // could not be read is never reported missing; it is also neither updated nor counted.
            seen.Add(key);
            if (!found.MetadataReadable) continue;
            var treatment = policy.Evaluate(found.RelativePath);
            if (!byPath.TryGetValue(key, out var record))
            {
                // A file the catalogue does not know becomes an observed record. The message
                // depends on whether this listing is the registration's own.
                record = FileIntegrityRecord.CreateObserved(archive.Id, found.RelativePath);
                record.RecordMetadataObservation(found.Size, found.LastWriteTimeUtc, LegacyOperationText.Template(options.RegistrationListing
                    ? OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_NewFileNameFound_Text
                    : OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_UnexpectedFileDiscoveredDuring_Text));
                record.SetScopeTreatment(treatment);
                await catalog.UpsertFileAsync(record, cancellationToken).ConfigureAwait(false);
                byPath[key] = record;
                newFiles++;
            }
            else
            {
                // Any presence other than Present counts as a reappearance, which takes priority
                // over a metadata change in the message and the counts.
                var wasAbsent = record.PresenceState != PresenceState.Present;
                var metadataChanged = record.Size != found.Size || record.LastWriteTimeUtc != found.LastWriteTimeUtc;
                if (wasAbsent || metadataChanged)
                {
                    record.RecordMetadataObservation(found.Size, found.LastWriteTimeUtc, LegacyOperationText.Template(wasAbsent
                        ? OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_ExpectedFileReappearedAfter_Text
                        : OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_ExpectedFileMetadataChanged_Text));
                    if (wasAbsent) reappeared++;
                    else changed++;
                }

                if (record.ScopeTreatment != treatment) record.SetScopeTreatment(treatment);
                if (wasAbsent || metadataChanged || record.ScopeTreatment != treatment)
                    await catalog.UpsertFileAsync(record, cancellationToken).ConfigureAwait(false);
            }

            // Inventory-only files are counted here but remain in the present list; ShouldRead
            // later excludes them when they are not content-protected.
            if (record.ScopeTreatment == FileScopeTreatment.InventoryOnly) inventoryOnly++;
            present.Add((record, found));
        }

        // Files the catalogue knows and the folder no longer holds, unless the inventory could
        // not look where they were.
        foreach (var record in existing)
        {
            // Uncertain paths lie where the inventory could not look, so their records are left
            // untouched instead of being treated as gone.
            if (seen.Contains(Key(record.RelativePath)) || snapshot.IsUncertain(record.RelativePath)) continue;
            // An expected file that was present becomes Missing. An observed-only record is
            // deleted instead, because nothing expected it to be there.
            if (record.IsExpectedLocation && record.PresenceState == PresenceState.Present)
            {
                record.MarkMissing(now, LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_ExpectedFileWasNot_Text));
                await catalog.UpsertFileAsync(record, cancellationToken).ConfigureAwait(false);
                missing++;
            }
            else if (record.IsObservedOnly)
            {
                await catalog.DeleteObservedFileAsync(record, now, cancellationToken).ConfigureAwait(false);
                removed++;
            }
        }

        long hashed = 0, approved = 0, skipped = 0, failed = 0;
        // A read counts the files it reads; a listing, every listed file.
        long total = snapshot.Files.Count, done = total, totalBytes = snapshot.TotalBytes, doneBytes = totalBytes;
        if (options.HashFiles)
        {
            // A null set of included ids means no restriction by id.
            var included = options.IncludedFileIds?.ToHashSet();
            var targets = present
                .Where(pair => ShouldRead(pair.Record, options.ContentReadScope, included))
                .ToArray();
            (total, done, totalBytes, doneBytes) = (targets.Length, 0, targets.Sum(static pair => Math.Max(0, pair.File.Size)), 0);
            foreach (var (record, found) in targets)
            {
                // The pause is checked before each file, so every result before it has already
                // been saved.
                if (control?.IsPauseRequested == true)
                    throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ReadContentResumableAsync_PausedWhileReadingThe_Text));
                // Without control, the job token is used directly and nothing can cancel a single
                // read.
                var itemToken = control?.BeginCurrentItem(cancellationToken) ?? cancellationToken;
                try
                {
                    // A skip request, or an unchanged file that is still verified, skips the read.
                    // The finally block still advances done and doneBytes for it.
                    if (control?.ConsumeSkipCurrentItemRequest() == true
                        || (options.SkipFilesWhoseMetadataIsUnchanged && IsCurrentlyVerified(record)))
                    {
                        skipped++;
                        continue;
                    }

                    // The byte count is captured before the read starts, so progress from this
                    // file adds to the bytes done before it.
                    var baseBytes = doneBytes;
                    var fileProgress = new ReadProgress(read => progress?.Report(new ArchiveScanProgress(
                        ArchiveScanPhase.Hashing, targets.Length, done, failed, totalBytes, baseBytes + read.BytesRead, found.RelativePath,
                        new OperationNotice(OperationReason.Inventory_FileSystemArchiveScanService_ReadContentAsync_ReadingOf_Text, found.RelativePath))));
                    var read = await hasher.ComputeSha256Async(found.FullPath, options.Hashing, fileProgress, itemToken).ConfigureAwait(false);
                    var readAt = clock.UtcNow;
                    if (read.IsSuccess && read.PrimaryDigest is { } digest)
                    {
                        // The digest from before this read is kept for the comparison below. With
                        // X before and X now the read can be accepted; with X before and Y now it
                        // is only recorded.
                        var reviewed = record.CurrentDigest;
                        record.RecordObservation(FileObservation.Successful(read.Size, read.LastWriteTimeUtc, digest, read.Sha256, readAt));
                        hashed++;
                        // The accept scopes take a fresh read as the user's decision only while it still
                        // equals the checksum that was reviewed (or none was calculated before).
                        var acceptRead = options.ContentReadScope is ArchiveContentReadScope.AcceptCurrentVersions or ArchiveContentReadScope.AcceptObservedFilesWithChecksums
                            && (reviewed is null || reviewed == record.CurrentDigest);
                        if (acceptRead && record.IsObservedOnly)
                            record.AdoptLocationAsExpected(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ApplySuccessfulDigestEvidence_AcceptedLocationAndSaved_Text));
                        // ApproveSuccessfulReads approves only a file with no reference checksum
                        // yet, while an accepted read also replaces an existing one. Either way
                        // the file must be at its expected location and content-protected.
                        if ((options.ApproveSuccessfulReads || acceptRead) && record.IsExpectedLocation && record.IsContentProtected
                            && (record.ApprovedDigest is null || acceptRead))
                        {
                            var change = record.ApproveCurrentContent(readAt, LegacyOperationText.Template(acceptRead
                                ? OperationReason.Inventory_FileSystemArchiveScanService_ApplySuccessfulDigestEvidence_UserAcceptedThisChecked_Text
                                : OperationReason.Inventory_FileSystemArchiveScanService_ApplySuccessfulDigestEvidence_SavedTheInitialConfigured_Text));
                            await catalog.ApproveFileAsync(record, change, cancellationToken).ConfigureAwait(false);
                            approved++;
                        }
                        else
                        {
                            await catalog.UpsertFileAsync(record, cancellationToken).ConfigureAwait(false);
                        }

                        // Every calculated digest is saved as evidence, but only when the
                        // catalogue can store digests and the read produced some.
                        if (catalog is IFileDigestStore digests && read.Digests is { Count: > 0 } all)
                            await digests.SaveCalculatedDigestEvidenceAsync(record, all, false, LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_DescribeReadResult_FreshChecksumObservationsRecorded_Text), readAt, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // When the read gives no last write time, the listing's value is used so
                        // the failed observation still has a timestamp.
                        record.RecordObservation(FileObservation.Failed(read.Size, read.LastWriteTimeUtc == default ? found.LastWriteTimeUtc : read.LastWriteTimeUtc,
                            ToChecksumState(read.State), readAt,
                            read.Error ?? LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ReadContentAsync_TheFileCouldNot_Text)));
                        await catalog.UpsertFileAsync(record, cancellationToken).ConfigureAwait(false);
                        failed++;
                    }
                }
                // A pause or skip asked for while a file is being read cancels only that read.
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && control?.IsPauseRequested == true)
                {
                    throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.Inventory_FileSystemArchiveScanService_ReadContentResumableAsync_PausedWhileReadingThe_Text));
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && control?.ConsumeSkipCurrentItemRequest() == true)
                {
                    // The filter has already consumed the skip request; the cancelled read is
                    // counted as skipped, not failed.
                    skipped++;
                }
                finally
                {
                    // Every chosen file counts as done here, whether it was read, failed or
                    // skipped, so done ends equal to total.
                    done++;
                    doneBytes += Math.Max(0, found.Size);
                    control?.EndCurrentItem();
                }
            }
        }

        // An unexpected file holding exactly the approved content of one missing expected file
        // is offered as that file's move or rename; accepting or rejecting it is the user's
        // decision (AcceptRelocationCandidateAsync / RejectRelocationCandidateAsync).
        var probableMoves = 0L;
        // Only digests held by exactly one missing expected file are kept; when two missing files
        // share content, nothing shows which of them moved.
        var missingByDigest = byPath.Values
            .Where(static record => record.IsExpectedLocation && record.PresenceState == PresenceState.Missing && record.ApprovedDigest is not null)
            .GroupBy(static record => record.ApprovedDigest!)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single());
        if (missingByDigest.Count > 0)
        {
            // Only present observed files with a known digest and no earlier relocation review can
            // be offered as a move.
            foreach (var candidate in byPath.Values.Where(static record => record.IsObservedOnly && record.PresenceState == PresenceState.Present
                && record.CurrentDigest is not null && record.RelocationReviewState == RelocationReviewState.None))
            {
                if (!missingByDigest.TryGetValue(candidate.CurrentDigest!, out var expected)) continue;
                candidate.RecordRelocationCandidate(expected.Id, expected.RelativePath);
                await catalog.UpsertFileAsync(candidate, cancellationToken).ConfigureAwait(false);
                // Removing the digest means each missing file receives at most one candidate, the
                // first in enumeration order.
                missingByDigest.Remove(candidate.CurrentDigest!);
                probableMoves++;
            }
        }

        // Duplicate states are refreshed once every record of this scan has been saved.
        await catalog.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);
        progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Finalizing, total, done, failed, totalBytes, doneBytes, null,
            new OperationNotice(OperationReason.Inventory_FileSystemArchiveScanService_RefreshMetadataAsync_FileListRefreshComplete_Text)));
        // The file count and bytes come from the listing, whether or not any contents were read.
        return new ArchiveScanSummary(
            snapshot.Files.Count,
            hashed,
            approved,
            skipped,
            failed,
            missing,
            probableMoves,
            snapshot.TotalBytes,
            stopwatch.Elapsed,
            snapshot.Errors,
            NewFiles: newFiles,
            MetadataChangedFiles: changed,
            ReappearedFiles: reappeared,
            RemovedObservations: removed,
            InventoryWarnings: snapshot.Errors.Count,
            UncertainPaths: snapshot.Gaps.Count,
            InventoryOnlyFiles: inventoryOnly);
    }

    /// <summary>Whether the options' content scope asks for this present file to be read.</summary>
    private static bool ShouldRead(FileIntegrityRecord record, ArchiveContentReadScope? scope, IReadOnlySet<Guid>? included)
    {
        // Absent or unprotected files are never read. The id filter applies before the scope, and
        // a null or unlisted scope reads every remaining file.
        if (record.PresenceState != PresenceState.Present || !record.IsContentProtected) return false;
        if (included is not null && !included.Contains(record.Id)) return false;
        return scope switch
        {
            ArchiveContentReadScope.ExpectedFilesWithoutReferenceChecksum => record.IsExpectedLocation && record.ApprovedDigest is null,
            ArchiveContentReadScope.ObservedFilesWithoutReferenceChecksum => record.IsObservedOnly && record.CurrentDigest is null,
            ArchiveContentReadScope.FlaggedFilesWithReferenceChecksum => record.ApprovedDigest is not null && record.VerificationRequirement != VerificationRequirement.Current,
            ArchiveContentReadScope.AllFilesWithReferenceChecksum => record.ApprovedDigest is not null,
            ArchiveContentReadScope.ConfiguredFilesMissingDigestReferences => record.IsExpectedLocation,
            ArchiveContentReadScope.AcceptObservedFilesWithChecksums => record.IsObservedOnly,
            ArchiveContentReadScope.AcceptCurrentVersions => record.IsExpectedLocation && record.ApprovedDigest is not null
                && record.CurrentDigest is not null && record.CurrentDigest != record.ApprovedDigest,
            _ => true,
        };
    }

    /// <summary>A file read since its metadata last changed needs no new read to stay current.</summary>
    private static bool IsCurrentlyVerified(FileIntegrityRecord record)
        => record.VerificationRequirement == VerificationRequirement.Current
           && record.CurrentDigest is not null
           && record.ChecksumState is ChecksumState.Match or ChecksumState.BaselineCreated;

    /// <summary>
    /// Changed-during-read is kept distinct; unreadable and permission-denied both become
    /// Unreadable, and any other state becomes Failed.
    /// </summary>
    private static ChecksumState ToChecksumState(HashResultState state) => state switch
    {
        HashResultState.ChangedDuringRead => ChecksumState.ChangedDuringRead,
        HashResultState.Unreadable or HashResultState.PermissionDenied => ChecksumState.Unreadable,
        _ => ChecksumState.Failed,
    };

    /// <summary>
    /// Backslashes become slashes and slashes at either end are trimmed, so "\\Photos\\a.jpg"
    /// becomes "Photos/a.jpg".
    /// </summary>
    private static string Key(string relativePath) => relativePath.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Forwards a file's read progress on the reading thread, so each report carries the counts
    /// of its moment and none arrives after the file is counted done (Progress&lt;T&gt; posts it later).
    /// </summary>
    private sealed class ReadProgress(Action<HashProgress> report) : IProgress<HashProgress>
    {
        /// <summary>
        /// The report runs synchronously on the caller's thread, with no captured context.
        /// </summary>
        public void Report(HashProgress value) => report(value);
    }
}
