/*
 * Exports an archive's stored checksums as one manifest file per digest algorithm. There are two
 * paths. If the destination is outside every registered archive, the files are written straight to
 * that folder. If the destination is inside this archive's own root, the export is queued as a
 * managed job. The public method collects options, a folder and the entries, builds every
 * manifest's text in memory and asks the user to confirm before anything is written. The managed
 * job writes each prepared output through controlled writes and registers it. It then queues a
 * content read of the registered files before reporting any failure.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveText = ArchiveWitness.App.Text.Tools_Checksums;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    public async Task ExportChecksumManifestsAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Returns without any message when the item has no catalog or when the store cannot supply
        // manifest entries.
        if (item.Catalog is null || _catalogStore is not IChecksumManifestStore manifestStore) return;
        ArchiveCatalog archive = item.Catalog;
        // The archive's resolved digest policy supplies the algorithms offered in the options
        // dialog. The sanitized item name below is offered as the default set name.
        ArchiveWitness.Core.Services.DigestAlgorithmPolicy policy = (await _archiveSettingsResolver.ResolveAsync(archive, cancellationToken: CancellationToken.None)).DigestPolicy;
        string safeName = SanitizeFileName(item.Name);
        ArchiveWitness.Core.Services.ChecksumManifestExportOptions exportOptions = await _interaction.ChooseChecksumExportOptionsAsync(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportChecksumFiles_Text, item.Name), policy.AllAlgorithms, safeName);
        if (exportOptions is null) return;
        // The normalized options replace the dialog result, so the set name and algorithms used
        // from here on come from the normalized copy.
        exportOptions = exportOptions.Normalize();
        string destination = await _interaction.PickFolderAsync(ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ChooseAFolderFor_Text);
        if (string.IsNullOrWhiteSpace(destination)) return;
        // Resolving to a full path makes the containment test below compare absolute paths rather
        // than whatever form the picker returned.
        string fullDestination = Path.GetFullPath(destination);
        // Collects every registered archive, this one included, whose root contains the
        // destination. Nested roots can produce more than one match.
        ArchiveCatalog[] overlappingRoots = [.. (await _catalogStore.GetArchivesAsync()).Where(archive => IsPathWithin(fullDestination, archive.RootPath))];
        // A managed export needs exactly one containing archive, and it must be this archive. For
        // example, a folder inside archive A that is also inside a nested archive B gives two
        // matches, so it is not managed and is refused below.
        bool managedExport = overlappingRoots is [var containingArchive] && containingArchive.Id == archive.Id;
        if (overlappingRoots.Length > 0 && !managedExport)
        {
            await _interaction.ShowMessageAsync(ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_DestinationBelongsToAnother_Text, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportOutsideRegisteredArchives_Text);
            return;
        }
        // Managed writes need both the controlled-write service and a store that can register file
        // scopes. Without them the export stops here, before any dialog asks for confirmation.
        if (managedExport && (_controlledWrites is null || _catalogStore is not IFileScopeStore))
        {
            await _interaction.ShowMessageAsync(ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ManagedExportIsUnavailable_Text, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ThisSessionCannotSafely_Text);
            return;
        }
        // Writing is allowed only when the answer is exactly true. A missing write-access service
        // gives null, which is refused the same way as false.
        if (managedExport && _writeAccess?.IsWriteEnabled(archive.Id, archive.RootPath) != true)
        {
            await _interaction.ShowMessageAsync(ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportUnavailableArchiveIs_Text, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportingInsideAnArchive_Text);
            return;
        }
        // A managed export is queued as a job, which the licence must allow.
        if (managedExport && !await EnsureLicenseCapabilityAsync(ArchiveWitness.Core.Licensing.LicenseCapability.JobCreation)) return;
        string effectiveName = exportOptions.EffectiveSetName;
        string[] intendedPaths = [.. exportOptions.Algorithms.Select(algorithm => Path.Combine(fullDestination, effectiveName + ChecksumManifest.GetFileExtension(algorithm)))];
        // The `_ => managedExport` filter leaves this set empty for plain exports. For a managed
        // export it holds the archive-relative paths of the files about to be written. Separators
        // are unified and the comparison ignores case.
        HashSet<string> intendedRelativePaths = new(intendedPaths.Where(_ => managedExport).Select(path => NormalizeManifestRelativePath(Path.GetRelativePath(archive.RootPath, path))), StringComparer.OrdinalIgnoreCase);
        List<ManagedManifestOutput> outputs = [];
        foreach (FileDigestAlgorithm algorithm in exportOptions.Algorithms)
        {
            IReadOnlyList<ChecksumManifestEntry> entries = await manifestStore.GetChecksumManifestEntriesAsync(archive.Id, algorithm);
            // Drops any stored entry for one of the output files themselves, so a managed manifest
            // never lists its own checksum or a sibling output's. For example, an existing tracked
            // "sums\set.sha256" is left out.
            if (managedExport) entries = [.. entries.Where(entry => !intendedRelativePaths.Contains(NormalizeManifestRelativePath(entry.RelativePath)))];
            // An algorithm with no entries produces no file. If every algorithm is empty, nothing
            // is written and the user is told so below.
            if (entries.Count == 0) continue;
            string fullPath = Path.Combine(fullDestination, effectiveName + ChecksumManifest.GetFileExtension(algorithm));
            string relativePath = managedExport ? NormalizeManifestRelativePath(Path.GetRelativePath(archive.RootPath, fullPath)) : null;
            // The size and write time of a file that already exists are captured now, before
            // confirmation. A plain export only uses this to flag a replacement. A managed export
            // passes it to the controlled write as the reviewed state.
            FileMetadataSnapshot existingMetadata = File.Exists(fullPath) ? GetFileMetadata(fullPath) : null;
            outputs.Add(new ManagedManifestOutput(algorithm, fullPath, relativePath, ChecksumManifest.Write(entries), entries.Count, existingMetadata));
        }
        if (outputs.Count == 0)
        {
            await _interaction.ShowMessageAsync(ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_NoChecksumsToExport_Text, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ThisArchiveHasNo_Text);
            return;
        }
        // Lists the targets that exist now and will be overwritten. This list chooses the title,
        // the wording and the confirm button for a plain export.
        string[] replacements = [.. outputs.Where(output => output.ReviewedExistingMetadata is not null).Select(output => output.FullPath)];
        string details = string.Join(Environment.NewLine, outputs.Select(output => string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Entries_Text, output.FullPath, output.EntryCount)));
        string title = managedExport ? ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_CreateManagedChecksumFiles_Text : replacements.Length > 0 ? ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ReplaceExistingChecksumFiles_Text : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportChecksumFiles_Text_Variant2;
        UserDialogContent content = managedExport
            ? new UserDialogContent(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_WriteChecksumFileInside_Text, outputs.Count, outputs.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_S_Text, details), ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_EachOutputBecomesA_Text)
            : new UserDialogContent(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportStandardChecksumFile_Text, outputs.Count, outputs.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_S_Text, replacements.Length > 0 ? string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExistingFileWillBe_Text, replacements.Length, replacements.Length == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_S_Text) : string.Empty, details), ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_EachAlgorithmIsWritten_Text);
        if (!await _interaction.ConfirmAsync(title, content, managedExport ? ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_WriteAndManage_Text : replacements.Length > 0 ? ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportAndReplace_Text : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Export_Text, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Cancel_Text)) return;
        if (managedExport)
        {
            // Builds one relative-path claim per output. Each claim is keyed by the archive id and
            // the output path and declares a physical write.
            ResourceClaimDefinition[] manifestClaims = [.. outputs.Select(output => new ResourceClaimDefinition(ResourceKind.RelativePath, ResourceClaimKeys.RelativePath(archive.Id, output.RelativePath), ArchiveWitness.Core.Services.ResourceEffect.PhysicalWrite | ArchiveWitness.Core.Services.ResourceEffect.None | ArchiveWitness.Core.Services.ResourceEffect.None, output.RelativePath))];
            // The job closure captures the outputs as they are now, so the job writes the text
            // built before confirmation rather than rebuilding it. The definition JSON records the
            // archive id, the set name, and each output's algorithm, path and entry count.
            QueueOperation(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportManagedChecksumFiles_Text, item.Name), [archive.Id], OperationFacts.PhysicalPaths | OperationFacts.Inventory, OperationFacts.PhysicalPaths | OperationFacts.None | OperationFacts.Inventory, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_PreparingToWriteChecksum_Text,
                executeAsync: async (job, cancellationToken) => await ExecuteManagedManifestExportAsync(job, archive, outputs, cancellationToken),
                configureJob: job =>
                {
                    job.RecordNote(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ManifestSet_Text, effectiveName));
                    foreach (ManagedManifestOutput output in outputs) job.RecordNote(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ManagedOutputEntries_Text, output.RelativePath, FormatAlgorithm(output.Algorithm), output.EntryCount));
                }, showFailureDialog: true, operationKind: "checksum.managed-export", definitionVersion: 1,
                definitionJson: JsonSerializer.Serialize(new { ArchiveId = archive.Id, SetName = effectiveName, Outputs = outputs.Select(output => new { output.Algorithm, output.RelativePath, output.EntryCount }) }),
                claimDefinitions: manifestClaims);
            // The status only reports that the job was queued. The job sets its own completion
            // text when it finishes.
            StatusMessage = string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_QueuedManagedChecksumFile_StatusMessage, outputs.Count, outputs.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_S_Text, item.Name);
        }
        else
        {
            // Creates the destination if needed. Nothing happens if it already exists.
            Directory.CreateDirectory(fullDestination);
            foreach (ManagedManifestOutput output in outputs)
            {
                // A fresh Guid in each temporary name keeps separate outputs and separate runs
                // from colliding.
                string temporaryPath = output.FullPath + string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Tmp_Text, Guid.NewGuid());
                // The finally block removes a temporary file left behind by a failed write or
                // move. After a successful move the file is gone, so nothing is deleted. If one
                // output fails, the exception ends the loop, and outputs already moved stay in
                // place.
                try
                {
                    // Writes UTF-8 without a byte-order mark.
                    await File.WriteAllTextAsync(temporaryPath, output.Content, new UTF8Encoding(false));
                    // Moving a completed temporary file over the target means the target is
                    // replaced in one rename, so it is never left half-written.
                    File.Move(temporaryPath, output.FullPath, overwrite: true);
                }
                finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            }
            // The total across all files chooses between the singular and plural wording of the
            // status text.
            int totalEntries = outputs.Sum(output => output.EntryCount);
            StatusMessage = string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_ExportedChecksumFileContaining_StatusMessage, outputs.Count, outputs.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_S_Text, totalEntries, totalEntries == 1 ? ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Y_Text : ArchiveText.ChecksumManifests_ExportChecksumManifestsAsync_Ies_Text);
        }
    }
    private async Task ExecuteManagedManifestExportAsync(JobRowViewModel job, ArchiveCatalog archive, IReadOnlyList<ManagedManifestOutput> outputs, CancellationToken cancellationToken)
    {
        // The job re-checks its services when it runs. It throws rather than writing anything if
        // either service is missing.
        if (_controlledWrites is null || _catalogStore is not IFileScopeStore fileScopeStore) throw new InvalidOperationException(ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_ManagedChecksumFileExport_Text);
        // Holds the first exception so the follow-up content read still runs for files registered
        // before the failure.
        List<Guid> managedFileIds = []; Exception failure = null;
        try
        {
            foreach (ManagedManifestOutput output in outputs)
            {
                // Passes the snapshot taken before confirmation, or null when no file existed
                // then, along with the bytes as UTF-8 without a byte-order mark.
                ArchiveWitness.Core.Services.ArchiveWriteResult writeResult = await _controlledWrites.WriteManagedFileAsync(archive, output.RelativePath, new UTF8Encoding(false).GetBytes(output.Content), output.ReviewedExistingMetadata, _clock.UtcNow, cancellationToken);
                string outcome = OperationNoticeText.Render(writeResult.Notice);
                // A failed write that changed nothing on disk stops the loop immediately, with no
                // registration. A failure that did change the file system carries on, so the file
                // is registered and recorded as an error, and the loop then stops below.
                if (!writeResult.Succeeded && !writeResult.FileSystemChanged) throw new IOException(outcome);
                // Re-reads the file from disk, so the registration records the size and time
                // actually written. This throws FileNotFoundException if the file is not there.
                FileMetadataSnapshot metadata = GetFileMetadata(output.FullPath);
                FileIntegrityRecord file = await fileScopeStore.RegisterManagedManifestAsync(archive.Id, output.RelativePath, metadata.Size, metadata.LastWriteTimeUtc, _clock.UtcNow, cancellationToken);
                managedFileIds.Add(file.Id);
                // Records each file as Changed or Errors. This is skipped when there is no job
                // store.
                if (_jobStore is not null) await _jobStore.SaveJobResultsAsync(job.Id, [new JobFileResult(writeResult.Succeeded ? JobResultCategory.Changed : JobResultCategory.Errors, file.Id.ToString("D"), archive.Id, file.Id, file.RelativePath, outcome, archive.RootPath)], cancellationToken);
                job.RecordNote(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_WroteAndRegisteredAn_Text, output.RelativePath));
                // This is checked only after the registration and result record above, so a partly
                // failed write is still tracked before the loop stops.
                if (!writeResult.Succeeded) throw new IOException(outcome);
            }
        }
        catch (Exception caught) { failure = caught; }
        // Runs only when at least one file was registered. It reloads the archive view, then
        // queues a read of just those file ids. The read hashes every one of them even if their
        // metadata looks unchanged, and it approves reads that succeed.
        if (managedFileIds.Count > 0)
        {
            await ReloadArchivePresentationAsync(archive.Id);
            ArchiveScanOptions readOptions = new(HashingOptions.Default, HashFiles: true, SkipFilesWhoseMetadataIsUnchanged: false, ApproveSuccessfulReads: true, ContentReadScope: ArchiveContentReadScope.SelectedFiles, IncludedFileIds: managedFileIds);
            await RunArchiveOperationAsync(archive, readOptions, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_ReadManagedChecksumFiles_Text);
            job.RecordNote(string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_QueuedAContentRead_Text, managedFileIds.Count, managedFileIds.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_S_Text));
        }
        if (failure is not null)
        {
            // Cancellation is rethrown as cancellation. The message says how many files were
            // registered, and the original exception and the token are kept.
            if (failure is OperationCanceledException) throw new OperationCanceledException(managedFileIds.Count == 0 ? ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_ManagedChecksumFileExport_Text_Variant2 : string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_ManagedChecksumFileExport_Text_Variant3, managedFileIds.Count, (managedFileIds.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_S_Text)), failure, cancellationToken);
            // Any other failure becomes an IOException that wraps the original. The message gives
            // the count of files written and registered before it stopped.
            throw new IOException(managedFileIds.Count == 0 ? string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_NoManagedChecksumFile_Text, failure.Message) : string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_TheManagedExportStopped_Text, managedFileIds.Count, (managedFileIds.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_S_Text), failure.Message), failure);
        }
        // Reached only when every output was written and registered without an exception.
        job.Complete("COMPLETED", string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_WroteAndRegisteredProtected_Text, outputs.Count, outputs.Count == 1 ? string.Empty : ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_S_Text));
        StatusMessage = string.Format(CultureInfo.CurrentCulture, ArchiveText.ChecksumManifests_ExecuteManagedManifestExportAsync_ManagedChecksumFilesWere_StatusMessage, archive.Name);
    }

    private static bool IsPathWithin(string candidate, string root)
    {
        // Both paths are made absolute before they are compared. For example, root C:\A with
        // candidate C:\A\b gives "b", which is inside. Candidate C:\AB gives "..\AB", which is
        // outside. A path on another drive comes back rooted, which also counts as outside. The
        // root itself gives ".".
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(candidate));
        return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal));
    }
    /// <summary>
    /// Invalid file-name characters become underscores. Surrounding whitespace and trailing dots
    /// and spaces are then trimmed, so "My:Archive." becomes "My_Archive". A whitespace-only value,
    /// or a name the validator rejects with ArgumentException, falls back to "archive-witness".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        safe = string.IsNullOrWhiteSpace(safe) ? "archive-witness" : safe.Trim().TrimEnd('.', ' ');
        try { return ChecksumManifest.ValidateManifestSetName(safe); }
        catch (ArgumentException) { return "archive-witness"; }
    }
    /// <summary>
    /// Converts both separator kinds to the platform's own, so stored entry paths match paths
    /// produced by Path.GetRelativePath whichever separator they were saved with.
    /// </summary>
    private static string NormalizeManifestRelativePath(string value) => value.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
    private static FileMetadataSnapshot GetFileMetadata(string path)
    {
        FileInfo info = new(path);
        // Refresh makes the existence check and the length reflect the disk at this moment rather
        // than any earlier cached state.
        info.Refresh();
        if (!info.Exists) throw new FileNotFoundException(ArchiveText.ChecksumManifests_GetFileMetadata_TheReviewedChecksumFile_Text, path);
        // The write time is marked as UTC, so the resulting DateTimeOffset always has a zero
        // offset.
        return new FileMetadataSnapshot(info.Length, new DateTimeOffset(DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc)));
    }
}
