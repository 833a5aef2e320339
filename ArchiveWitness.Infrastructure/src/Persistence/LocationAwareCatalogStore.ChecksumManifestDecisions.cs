/*
 * Applies one archive's reviewed checksum-manifest decisions inside a single SQLite transaction
 * while the database writer is held. External observations and retained references are handled
 * first. Then come accepted references, expected-missing references, unexpected-location marks,
 * recorded omissions, removals of unexpected observed records and accepted removals. Each pass
 * updates its counters, appends a JobFileResult and reports progress through one shared counter.
 * File ids collected along the way are reprojected, a summary audit event and the job checkpoint
 * rows are written, and only then is the transaction committed, after which the writer is released
 * and duplicate states may be refreshed.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore : ArchiveWitness.Core.Services.ICatalogStore,
    ArchiveWitness.Core.Services.ITargetedFileCatalogStore, ArchiveWitness.Core.Services.IPagedFileSearchStore,
    ArchiveWitness.Core.Services.IFileFilterFacetStore,
    ArchiveWitness.Core.Services.IArchiveStatisticsSnapshotStore,
    ArchiveWitness.Core.Services.IArchiveDuplicateCatalogStore,
    ArchiveWitness.Core.Services.IAtomicDuplicateAcceptanceStore,
    ArchiveWitness.Core.Services.IArchiveContentCheckpointStore, ArchiveWitness.Core.Services.IFileDigestStore,
    ArchiveWitness.Core.Services.IChecksumManifestStore, ArchiveWitness.Core.Services.IChecksumManifestProgressStore,
    ArchiveWitness.Core.Services.IFileScopeStore, ArchiveWitness.Core.Services.IMediaEvidenceStore,
    ArchiveWitness.Core.Services.IMediaValidationCheckpointStore,
    ArchiveWitness.Core.Services.IMetadataRefreshCatalogStore,
    ArchiveWitness.Core.Services.IFileFinderStore,
    ArchiveWitness.Core.Services.IBulkCatalogDecisionStore, ArchiveWitness.Core.Services.IArchiveCloneCheckpointStore,
    ArchiveWitness.Core.Services.IArchiveRemovalCheckpointStore,
    ArchiveWitness.Core.Services.IArchiveRestoreCandidateStore,
    ArchiveWitness.Core.Services.IArchiveSyncEvidenceCheckpointStore
{
    public async Task<ChecksumManifestApplyResult> ApplyChecksumManifestDecisionsAsync(ChecksumManifestApplyRequest request,
        IProgress<BulkCatalogDecisionProgress>? progress, CancellationToken cancellationToken)
    {
        // Both checks run before the writer is acquired. The source name is required because it is
        // written into every imported digest source and every audit event below.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourceName);
        // The writer stays held through the commit. It is released explicitly just after the
        // commit and before the duplicate refresh; the await using still disposes it if an
        // exception leaves the method early.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        // The list loaded here is never changed afterwards. Later passes that look files up by id
        // search this list, so records created earlier in this call are not found by those passes,
        // while lookups by path go through filesByPath, which is kept up to date.
        var files = await GetManifestDecisionFilesAsync(request, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two loaded files have paths that differ only in letter case,
        // because the comparer treats them as the same key.
        var filesByPath = files.ToDictionary(static file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
        // Retained references must only be recorded when the manifest is trusted as a baseline;
        // otherwise the call fails before the connection or transaction is opened.
        var retainedReferences = request.RecordAndSaveReferences ?? [];
        if (retainedReferences.Count > 0 && !request.TrustManifestAsBaseline)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordingAndSavingReferences_Text));
        }

        // retainedPaths lets both the observation pass and the reference pass tell, ignoring case,
        // whether a path came from the retained list.
        var retainedPaths = retainedReferences.Select(static entry => entry.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Holds the digests computed for retained paths in the observation pass, so the reference
        // pass reuses that same read instead of computing it again.
        var checkedDigests = new Dictionary<string, IReadOnlyList<FileDigestValue>>(StringComparer.OrdinalIgnoreCase);
        // Retained references are counted twice because each one goes through both the observation
        // pass and the reference pass. For example, 3 observations, 2 accepted references and 1
        // retained reference give 3 + 2 + 1 × 2 = 7 before the id lists are added. The 2L literal
        // makes the whole sum long.
        var totalDecisions = request.ExternalCurrentObservations.Count + request.AcceptedReferences.Count +
                             request.ExpectedMissingReferences.Count + request.MarkUnexpectedFileIds.Count +
                             (request.RecordMissingFileIds?.Count ?? 0) + retainedReferences.Count * 2L +
                             (request.AcceptRemovalFileIds?.Count ?? 0) + (request.RemoveUnexpectedFileIds?.Count ?? 0);
        var processedDecisions = 0L;
        progress?.Report(new BulkCatalogDecisionProgress(0, totalDecisions, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_PreparingChecksumFileDecisions_Text)));
        // A separate connection carries all the writes of this call. Every command below sets its
        // Transaction explicitly so that it joins the same unit of work.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // Advances the shared counter and reports it, clamped with Math.Min so the reported value
        // never exceeds the total computed above. Passes that deduplicate by algorithm or by id
        // can advance by less than they contributed to the total.
        void DecisionProgress(long fileCount = 1)
        {
            processedDecisions += fileCount;
            progress?.Report(new BulkCatalogDecisionProgress(Math.Min(processedDecisions, totalDecisions),
                totalDecisions, LegacyOperationText.Template(OperationReason.Catalog_ApplyingResults)));
        }

        // The primary algorithm is read inside the transaction. If the archive has no row with
        // is_primary = 1, the enum's default value is used, and a PreferredAlgorithm on the
        // request overrides either result. It chooses which digest becomes the file's observation
        // and is passed on to the final projection.
        FileDigestAlgorithm primaryAlgorithm;
        await using (var primaryCommand = connection.CreateCommand())
        {
            primaryCommand.Transaction = transaction;
            primaryCommand.CommandText = "SELECT algorithm FROM archive_hash_algorithms WHERE archive_id = $archiveId AND is_primary = 1;";
            primaryCommand.Parameters.AddWithValue("$archiveId", request.ArchiveId.ToString("D"));
            var value = await primaryCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            primaryAlgorithm = value is not null and not DBNull
                ? (FileDigestAlgorithm)Convert.ToInt32(value, CultureInfo.InvariantCulture)
                : default;
        }
        primaryAlgorithm = request.PreferredAlgorithm ?? primaryAlgorithm;

        var accepted = 0;
        var missingMoved = 0;
        var observed = 0;
        var unexpected = 0;
        var removalAccepted = 0;
        var removed = 0;
        var needsReview = 0;
        // `retained` counts files whose active references had to be superseded, not the number of
        // retained reference entries.
        var retained = 0;
        // `refresh` collects every file id whose evidence must be reprojected at the end.
        // `manifestApplied` holds only the ids whose imported observation became the current one.
        var refresh = new HashSet<Guid>();
        var manifestApplied = new HashSet<Guid>();
        var checkpoints = request.JobItems ?? [];
        // This keys checkpoint items by path, ignoring case, and throws if two items share a path.
        // The expected-missing pass uses it to confirm that an existing record is the one the job
        // captured.
        var checkpointPaths = checkpoints.ToDictionary(static item => item.RelativePath, StringComparer.OrdinalIgnoreCase);
        var skippedKeys = new HashSet<string>();
        var fileResults = new List<JobFileResult>();
        // Records a result synchronously and returns a completed task. The key prefix names the
        // pass, and fallbackPath supplies the path when no file record exists.
        Task RecordFileResultAsync(string key, FileIntegrityRecord? file, string? fallbackPath,
            JobResultCategory category, string message)
        {
            fileResults.Add(new JobFileResult(category, key, file?.ArchiveId, file?.Id,
                file?.RelativePath ?? fallbackPath, message));
            return Task.CompletedTask;
        }

        // Observations and retained references are grouped by path, ignoring case, so each file is
        // handled once with all of its digests together.
        foreach (var observation in request.ExternalCurrentObservations.Concat(retainedReferences)
                     .GroupBy(static item => item.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            // An unknown path gets a new observed record only while job checkpoints exist. Without
            // checkpoints, file stays null and the path falls through to review below.
            if (!filesByPath.TryGetValue(observation.Key, out var file) && checkpoints.Count > 0)
            {
                file = FileIntegrityRecord.CreateObserved(request.ArchiveId, observation.Key);
                await UpdateFileAsync(connection, transaction, file, cancellationToken, true).ConfigureAwait(false);
                filesByPath[observation.Key] = file;
            }
            // A null file also lands here, because the null-conditional yields null, which is not
            // Protected.
            if (file?.ScopeTreatment != FileScopeTreatment.Protected)
            {
                needsReview += observation.Count();
                await RecordFileResultAsync("external:" + observation.Key, file, observation.Key,
                    JobResultCategory.Findings,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_TheLocationOrProtection_Text)).ConfigureAwait(false);
                DecisionProgress(observation.Count());
                continue;
            }
            // The target is checked before any evidence is written for it. The observation pass
            // passes false for the flag and always allows rejected adoption, whereas the reference
            // pass ties both values to whether the baseline is trusted.
            await VerifyManifestTargetAsync(connection, transaction, request.ArchiveId, file.Id,
                false, cancellationToken, allowRejectedAdoption: true).ConfigureAwait(false);
            var retainedPath = retainedPaths.Contains(observation.Key);
            // Only present files that are currently verified get their same-read digests computed
            // here. Other retained paths reach the reference pass with no computed digests.
            if (retainedPath && file.PresenceState == PresenceState.Present &&
                file.VerificationRequirement == VerificationRequirement.Current)
            {
                checkedDigests[observation.Key] = await ManifestSameReadDigestsAsync(connection, transaction, file.Id,
                    observation.ToArray(), request.ConfiguredAlgorithms ?? [], cancellationToken).ConfigureAwait(false);
            }
            // When the request carries no observation time, the apply time stands in as the moment
            // the manifest was observed.
            var observedAt = request.ObservedAtUtc ?? request.AppliedAtUtc;
            bool latest;
            await using (var latestCommand = connection.CreateCommand())
            {
                latestCommand.Transaction = transaction;
                latestCommand.CommandText = "SELECT MAX(observed_at_utc) FROM file_digest_observations WHERE file_id=$fileId;";
                latestCommand.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                var value = await latestCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // The imported evidence counts as latest when the file has no stored observations,
                // or when its newest stored observed_at_utc is not after observedAt. For example,
                // a stored 10:00 against a manifest observed at 09:00 gives false, so the rows are
                // still inserted but with is_current 0.
                latest = value is null || value is DBNull || Parse((string)value) <= observedAt;
            }
            // The nullable comparison is false when AcceptedMissingAtUtc is null. Acceptance of
            // the file as missing after the manifest was observed overrides the timestamp check
            // and keeps this evidence from becoming current.
            var acceptedMissingLater = file.AcceptedMissingAtUtc > observedAt;
            if (acceptedMissingLater) latest = false;
            if (latest)
            {
                // A file accepted as missing is archived and replaced by a new observed record at
                // the path that ArchiveAcceptedMissingForReappearance returns. The new record has
                // a new id, so the inserts below attach to it rather than to the archived one.
                if (file.PresenceState == PresenceState.AcceptedMissing)
                {
                    var expectedPath = file.ArchiveAcceptedMissingForReappearance();
                    await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
                    file = FileIntegrityRecord.CreateObserved(request.ArchiveId, expectedPath);
                    await UpdateFileAsync(connection, transaction, file, cancellationToken, true).ConfigureAwait(false);
                    filesByPath[observation.Key] = file;
                }
                // The digest for the primary algorithm is used when the group has one; otherwise
                // the first entry in the group is used.
                var sameDigest = observation.FirstOrDefault(entry => entry.Algorithm == primaryAlgorithm) ?? observation.First();
                // Size and write time are taken from the stored record because manifest entries
                // carry only digests.
                file.RecordObservation(FileObservation.Successful(file.Size, file.LastWriteTimeUtc,
                    new FileDigestValue(sameDigest.Algorithm, sameDigest.Digest), null, observedAt));
                await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            }
            await using (var current = connection.CreateCommand())
            {
                current.Transaction = transaction;
                // The `$latest=1` term turns this statement into a no-op when the import is not
                // latest. Current flags are cleared only when newer evidence is about to replace
                // them.
                current.CommandText = "UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $fileId AND is_current = 1 AND $latest=1;";
                current.Parameters.AddWithValue("$latest", latest ? 1 : 0);
                current.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                await current.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // DistinctBy keeps the first entry for each algorithm, so duplicate entries in one
            // group insert a single row. `observed` counts the rows inserted, not the manifest
            // entries.
            foreach (var entry in observation.DistinctBy(static item => item.Algorithm))
            {
                // The digest is normalized before storage, and the reference check below
                // normalizes the same way before comparing.
                var digest = new FileDigestValue(entry.Algorithm, entry.Digest).Normalize();
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO file_digest_observations(
    id, file_id, algorithm, digest, provenance, source, observed_at_utc,
    file_size, last_write_time_utc, is_current)
VALUES ($id, $fileId, $algorithm, $digest, $provenance, $source,
        $observedAtUtc, $fileSize, $lastWriteTimeUtc, $latest);
""";
                // Each observation row gets a new version 7 GUID as its id.
                insert.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
                insert.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                insert.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
                insert.Parameters.AddWithValue("$digest", digest.Value);
                insert.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Imported);
                insert.Parameters.AddWithValue("$source", FormatManifestEvidenceSource(
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedTheExternalCheck_Text), request.SourceName, entry,
                    request.PresentationJobId));
                insert.Parameters.AddWithValue("$observedAtUtc", Format(observedAt));
                insert.Parameters.AddWithValue("$latest", latest ? 1 : 0);
                insert.Parameters.AddWithValue("$fileSize", file.Size);
                insert.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                ++observed;
            }
            // A file reaches refresh from this pass only when its evidence became current. An
            // older import stays stored but is not reprojected.
            if (latest)
            {
                refresh.Add(file.Id);
                manifestApplied.Add(file.Id);
            }
            // Retained paths get no result here. Their result is recorded once, in the reference
            // pass.
            if (!retainedPath)
            {
                await RecordFileResultAsync("external:" + observation.Key, file, observation.Key,
                    JobResultCategory.Completed,
                    latest ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ExternalCheckImportedFrom_Text)
                        : acceptedMissingLater ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedTheOmissionA_Text)
                            : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ANewerContentCheck_Text)).ConfigureAwait(false);
            }
            // Progress advances by the raw number of entries in the group, which matches how they
            // were counted in the total.
            DecisionProgress(observation.Count());
        }

        // Accepted references and retained references are grouped by path so each file's
        // references are checked and replaced together.
        foreach (var entries in request.AcceptedReferences.Concat(retainedReferences)
                     .GroupBy(static entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var manifestEntries = entries.DistinctBy(static entry => entry.Algorithm).ToArray();
            // A reference is applied only to a known protected file, and only to a managed
            // location unless the manifest is trusted as baseline. Review counts use distinct
            // algorithms.
            if (!filesByPath.TryGetValue(entries.Key, out var file) ||
                (!request.TrustManifestAsBaseline && !file.IsManagedManifest) ||
                file.ScopeTreatment != FileScopeTreatment.Protected)
            {
                needsReview += manifestEntries.Length;
                await RecordFileResultAsync("references:" + entries.Key, file, entries.Key,
                    JobResultCategory.Findings,
                    LegacyOperationText.Template(OperationReason.Catalog_ManifestNotApplied)).ConfigureAwait(false);
                DecisionProgress(manifestEntries.Length);
                continue;
            }
            // Under a trusted baseline, a file accepted as missing is archived. It is replaced
            // with a new expected record, already marked missing at the apply time, before
            // references are attached.
            if (request.TrustManifestAsBaseline && file.PresenceState == PresenceState.AcceptedMissing)
            {
                var expectedPath = file.ArchiveAcceptedMissingForReappearance();
                await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
                file = FileIntegrityRecord.CreateExpected(request.ArchiveId, expectedPath);
                file.MarkMissing(request.AppliedAtUtc, null);
                await UpdateFileAsync(connection, transaction, file, cancellationToken, true).ConfigureAwait(false);
                filesByPath[entries.Key] = file;
            }
            await VerifyManifestTargetAsync(connection, transaction, request.ArchiveId, file.Id,
                !request.TrustManifestAsBaseline, cancellationToken, allowRejectedAdoption: request.TrustManifestAsBaseline).ConfigureAwait(false);
            // Under a trusted baseline, a present record that is only observed is adopted as an
            // expected location. An audit event records its path, the new path, the source and the
            // presentation job.
            if (request.TrustManifestAsBaseline && file.IsObservedOnly && file.PresenceState == PresenceState.Present)
            {
                var expectedPath = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_AcceptedTheLocationFrom_reason);
                file.AdoptLocationAsExpected(expectedPath);
                await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
                await InsertAuditEventAsync(connection, transaction, "file.location_accepted",
                    request.ArchiveId, file.Id, new
                    {
                        file.RelativePath, NewPath = expectedPath, request.SourceName,
                        request.PresentationJobId
                    }, request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
            }
            // Column 0 is the current observed digest for the algorithm. Column 1 tells whether an
            // active reference already holds the same digest, compared case-insensitively.
            var needsSupersede = false;
            foreach (var entry in manifestEntries)
            {
                await using var check = connection.CreateCommand();
                check.Transaction = transaction;
                check.CommandText = """
SELECT
    (SELECT digest FROM file_digest_observations
     WHERE file_id = $fileId AND algorithm = $algorithm AND is_current = 1
     ORDER BY observed_at_utc DESC LIMIT 1),
    EXISTS(
        SELECT 1 FROM file_digest_references
        WHERE file_id = $fileId AND algorithm = $algorithm
          AND superseded_at_utc IS NULL AND lower(digest) = lower($digest));
""";
                check.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                check.Parameters.AddWithValue("$algorithm", (int)entry.Algorithm);
                check.Parameters.AddWithValue("$digest", new FileDigestValue(entry.Algorithm, entry.Digest).Normalize().Value);
                await using var reader = await check.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                // Without baseline trust, every manifest algorithm needs a current observation. If
                // one is missing, the method throws and nothing from this call is committed.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || !request.TrustManifestAsBaseline && reader.IsDBNull(0))
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.CurrentCulture,
                            LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_TheFilePathOr_Text),
                            entry.RelativePath, entry.Algorithm));
                }
                // A single algorithm without a matching active reference is enough to supersede
                // all of the file's references. For example, if SHA-256 matches but MD5 does not,
                // every active reference is superseded and both are imported again.
                needsSupersede |= reader.GetInt32(1) == 0;
            }
            var retainedPath = retainedPaths.Contains(entries.Key);
            // Retained paths reuse the digests from the observation pass, or none if that pass
            // computed none. Other paths compute digests only under a trusted baseline for a
            // present, currently verified file; in every other case the list is empty.
            IReadOnlyList<FileDigestValue> currentDigests = retainedPath ? checkedDigests.GetValueOrDefault(entries.Key) ?? []
                : request.TrustManifestAsBaseline && file.PresenceState == PresenceState.Present &&
                  file.VerificationRequirement == VerificationRequirement.Current
                    ? await ManifestSameReadDigestsAsync(connection, transaction, file.Id, manifestEntries,
                        request.ConfiguredAlgorithms ?? [], cancellationToken).ConfigureAwait(false)
                    : [];
            // The supersede happens at most once per file, and `retained` counts such files.
            if (needsSupersede)
            {
                await SupersedeAllActiveDigestReferencesAsync(connection, transaction, file.Id,
                    request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
                ++retained;
            }
            // Every distinct manifest entry is imported, whether or not a supersede happened, and
            // `accepted` counts these entries.
            foreach (var entry in manifestEntries)
            {
                await ReplaceImportedReferenceAsync(connection, transaction, file.Id, entry,
                    request.SourceName, request.AppliedAtUtc, cancellationToken,
                    request.PresentationJobId).ConfigureAwait(false);
                ++accepted;
            }
            // Computed digests are approved only when no manifest entry has the same algorithm and
            // the same digest, ignoring case. For example, with a manifest holding MD5 only and
            // computed MD5 and SHA-256 values where the MD5 values match, only SHA-256 is
            // approved.
            foreach (var entry in currentDigests.Where(entry => manifestEntries.All(manifest =>
                         manifest.Algorithm != entry.Algorithm ||
                         !manifest.Digest.Equals(entry.Value, StringComparison.OrdinalIgnoreCase))))
            {
                await ApproveDigestReferenceAsync(connection, transaction, file.Id, entry,
                    string.Format(CultureInfo.CurrentCulture,
                        LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_CalculatedByArchiveWitness_Text),
                        request.SourceName, request.PresentationJobId),
                    request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
            }
            // The file is reprojected but is not added to manifestApplied, because this pass
            // imports references rather than current observations.
            refresh.Add(file.Id);
            await RecordFileResultAsync("references:" + entries.Key, file, entries.Key,
                JobResultCategory.Completed,
                retainedPath ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_AppliedTheReviewedSaved_Text)
                    : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ImportedExternalChecksumEvidence_Text)).ConfigureAwait(false);
            DecisionProgress(manifestEntries.Length);
        }

        // Each expected-missing path produces a new expected record that is marked missing. An
        // existing record at that path must be accepted as missing and must carry the id recorded
        // in that path's job checkpoint; otherwise the method throws.
        foreach (var entries in request.ExpectedMissingReferences.GroupBy(static entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            if (filesByPath.TryGetValue(entries.Key, out var existing))
            {
                if (existing.PresenceState != PresenceState.AcceptedMissing ||
                    !checkpointPaths.TryGetValue(entries.Key, out var checkpoint) || checkpoint.FileId != existing.Id)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                        LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_TheExpectedLocationIs_Text), entries.Key));
                }
                // The existing record is archived before the replacement is created, so the path
                // maps to a single active record.
                existing.ArchiveAcceptedMissingForReappearance();
                await UpdateFileAsync(connection, transaction, existing, cancellationToken).ConfigureAwait(false);
            }

            var file = FileIntegrityRecord.CreateExpected(request.ArchiveId, entries.Key);
            file.MarkMissing(request.AppliedAtUtc, null);
            await UpdateFileAsync(connection, transaction, file, cancellationToken, true).ConfigureAwait(false);
            // One imported reference is written per distinct algorithm on the new record.
            foreach (var entry in entries.DistinctBy(static item => item.Algorithm))
            {
                await ReplaceImportedReferenceAsync(connection, transaction, file.Id, entry, request.SourceName,
                    request.AppliedAtUtc, cancellationToken, request.PresentationJobId).ConfigureAwait(false);
            }
            filesByPath[file.RelativePath] = file;
            ++missingMoved;
            refresh.Add(file.Id);
            await RecordFileResultAsync("missing:" + entries.Key, file, entries.Key,
                JobResultCategory.NewlyMissing,
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_CreatedAnExpectedMissing_Text)).ConfigureAwait(false);
            DecisionProgress(entries.Count());
        }

        // Distinct keeps a repeated id from being processed twice. The file must belong to the
        // archive, sit at an expected location, be present and not be a managed manifest; any
        // other case becomes a finding.
        foreach (var fileId in request.MarkUnexpectedFileIds.Distinct())
        {
            var file = files.FirstOrDefault(candidate => candidate.Id == fileId);
            if (file is null || file.ArchiveId != request.ArchiveId || !file.IsExpectedLocation ||
                file.PresenceState != PresenceState.Present || file.IsManagedManifest)
            {
                ++needsReview;
                await RecordFileResultAsync("unexpected:" + fileId, file, file?.RelativePath,
                    JobResultCategory.Findings,
                    LegacyOperationText.Template(OperationReason.Catalog_FileReconciliationChanged)).ConfigureAwait(false);
                DecisionProgress();
                continue;
            }
            await VerifyManifestTargetAsync(connection, transaction, request.ArchiveId, file.Id,
                true, cancellationToken).ConfigureAwait(false);
            // Once the location is marked unexpected, all of the file's active references are
            // superseded, and the file is queued for reprojection.
            file.MarkLocationUnexpected(string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_AppearedInTheArchive_Text), request.SourceName));
            await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            await SupersedeAllActiveDigestReferencesAsync(connection, transaction, file.Id,
                request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
            refresh.Add(file.Id);
            ++unexpected;
            await RecordFileResultAsync("unexpected:" + fileId, file, file.RelativePath,
                JobResultCategory.Completed, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_NoLongerHasA_Text)).ConfigureAwait(false);
            DecisionProgress();
        }

        var recordMissingIds = request.RecordMissingFileIds ?? [];
        // Ids here are not deduplicated. A repeated id finds its record already Missing on the
        // second visit and is recorded as Completed.
        foreach (var fileId in recordMissingIds)
        {
            var file = files.FirstOrDefault(candidate => candidate.Id == fileId);
            if (file is null)
            {
                ++needsReview;
                await RecordFileResultAsync("missing:" + fileId, null,
                    checkpoints.FirstOrDefault(candidate => candidate.FileId == fileId)?.RelativePath,
                    JobResultCategory.Findings,
                    LegacyOperationText.Template(OperationReason.Catalog_ExternalOmissionIdentityUnavailable)).ConfigureAwait(false);
                DecisionProgress();
                continue;
            }
            var observedAt = request.ObservedAtUtc ?? request.AppliedAtUtc;
            // A file that is already missing, accepted as missing, or verified after observedAt
            // keeps its state, and the matching message explains why. Only the remaining cases
            // (null) are marked missing.
            var stateBlock = file.PresenceState switch
            {
                PresenceState.Missing => LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedTheOmissionThe_Text_Variant2),
                PresenceState.AcceptedMissing => LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedTheOmissionA_Text),
                _ when file.LastVerifiedAtUtc > observedAt => LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ANewerContentCheck_Text),
                _ => null
            };
            if (stateBlock is null)
            {
                file.MarkMissing(observedAt, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedMissingFromThe_Text));
                await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            }
            // The audit event is written whenever the file was found, including when its state was
            // left unchanged. It records the presence state after any change.
            await InsertAuditEventAsync(connection, transaction,
                "file.external_omission_recorded", request.ArchiveId, file.Id,
                new
                {
                    file.RelativePath, request.SourceName, ObservedAtUtc = observedAt,
                    request.PresentationJobId, file.PresenceState
                },
                request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
            await RecordFileResultAsync("missing:" + fileId, file, file.RelativePath,
                stateBlock is null
                    ? JobResultCategory.NewlyMissing
                    : JobResultCategory.Completed,
                stateBlock ?? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RecordedMissingFromThe_Text)).ConfigureAwait(false);
            DecisionProgress();
        }

        // Only present records that are only observed can be removed. The record is also kept when
        // it was verified after observedAt, or when its path, size or write time no longer match
        // the job checkpoint.
        var removeUnexpectedIds = request.RemoveUnexpectedFileIds ?? [];
        foreach (var fileId in removeUnexpectedIds)
        {
            var file = files.FirstOrDefault(candidate => candidate.Id == fileId);
            var checkpoint = checkpoints.FirstOrDefault(candidate => candidate.FileId == fileId);
            var observedAt = request.ObservedAtUtc ?? request.AppliedAtUtc;
            var block = file is { IsObservedOnly: true, PresenceState: PresenceState.Present } ? null
                : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_DeleteObservedFileAsync_OnlyAnObservedOnly_Text);
            // Because of the else-if, the checkpoint comparison runs only when the newer-check
            // test did not already block. A missing checkpoint skips that comparison entirely.
            if (block is null && file!.LastVerifiedAtUtc > observedAt)
            {
                block = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ANewerContentCheck_Text);
            }
            else if (block is null && checkpoint is not null && (!string.Equals(file!.RelativePath,
                         checkpoint.RelativePath, StringComparison.OrdinalIgnoreCase) ||
                     file!.Size != checkpoint.ExpectedSize ||
                     file.LastWriteTimeUtc != checkpoint.ExpectedLastWriteTimeUtc))
            {
                block = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_TheLocationNoLonger_Text);
            }
            if (block is null)
            {
                // The file id, source, observation time and presentation job are passed as extra
                // context when the record is deleted.
                await DeleteObservedFileAsync(connection, transaction, file!, request.AppliedAtUtc, cancellationToken,
                    new { FileId = fileId, request.SourceName, ObservedAtUtc = observedAt,
                        request.PresentationJobId }).ConfigureAwait(false);
                await RecordFileResultAsync("remove-unexpected:" + fileId, file,
                    file!.RelativePath, JobResultCategory.RemovedObservations,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RemovedTheUnexpectedRecord_Text)).ConfigureAwait(false);
                ++removed;
            }
            else
            {
                ++needsReview;
                await RecordFileResultAsync("remove-unexpected:" + fileId, file,
                    checkpoint?.RelativePath ?? file?.RelativePath,
                    JobResultCategory.Findings, block).ConfigureAwait(false);
            }
            // Progress advances for both removed and blocked ids.
            DecisionProgress();
        }

        var acceptRemoveIds = request.AcceptRemovalFileIds ?? [];
        foreach (var fileId in acceptRemoveIds)
        {
            var file = files.FirstOrDefault(candidate => candidate.Id == fileId);
            // Only a record at an expected location whose state is Missing can have its removal
            // accepted. Any other state, or an unknown id, becomes a finding that uses the
            // checkpoint's path as a fallback.
            if (file is null || !file.IsExpectedLocation || file.PresenceState != PresenceState.Missing)
            {
                ++needsReview;
                await RecordFileResultAsync("accept-removal:" + fileId, file,
                    file?.RelativePath ?? checkpoints.FirstOrDefault(item => item.FileId == fileId)?.RelativePath,
                    JobResultCategory.Findings,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RemovedFromTheExpected_Text)).ConfigureAwait(false);
                DecisionProgress();
                continue;
            }
            var block = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_RemovalAcceptedDuringChecksum_note);
            // The same note is stored on the file and written into the audit event as the reason.
            file.AcceptMissing(request.AppliedAtUtc, block);
            await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            await InsertAuditEventAsync(connection, transaction, "file.missing_accepted", request.ArchiveId,
                file.Id, new { file.RelativePath, Reason = block, request.SourceName,
                    request.PresentationJobId }, request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);
            await RecordFileResultAsync("accept-removal:" + fileId, file, file.RelativePath,
                JobResultCategory.Completed, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_AcceptedTheMissingLocation_Text)).ConfigureAwait(false);
            ++removalAccepted;
            DecisionProgress();
        }

        // Each file is reprojected once because refresh is a set. The flag tells the projection
        // whether an imported observation became current for that file.
        foreach (var fileId in refresh)
        {
            await ProjectManifestEvidenceAsync(connection, transaction, fileId, primaryAlgorithm,
                request.AppliedAtUtc, manifestApplied.Contains(fileId), cancellationToken).ConfigureAwait(false);
        }

        // The summary audit event records every counter, together with the request's own
        // ObservedAtUtc, which may be null.
        await InsertAuditEventAsync(connection, transaction, "checksum_manifest.workbench.applied", request.ArchiveId,
            null, new { request.SourceName, request.ObservedAtUtc, request.PresentationJobId,
                Accepted = accepted, MissingMoved = missingMoved, Observed = observed,
                Unexpected = unexpected, RemovalAccepted = removalAccepted, Removed = removed,
                NeedsReview = needsReview, RetainedReferences = retained,
                Summary = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_AppliedTheReviewedSaved_Text)
            }, request.AppliedAtUtc, cancellationToken).ConfigureAwait(false);

        if (checkpoints.Count > 0)
        {
            await using var checkpointCommand = connection.CreateCommand();
            checkpointCommand.Transaction = transaction;
            // file_id is moved to the record that now sits at the item's path (case-insensitive).
            // If no record is there, the stored file_id is kept.
            checkpointCommand.CommandText = """
UPDATE job_items SET state=$state,completed_at_utc=$now,updated_at_utc=$now,file_id=COALESCE((SELECT id FROM files WHERE archive_id=$archive AND relative_path=$path COLLATE NOCASE),file_id) WHERE job_id=$job AND item_key=$key;
""";
            checkpointCommand.Parameters.Add("$state", SqliteType.Integer);
            checkpointCommand.Parameters.AddWithValue("$now", Format(request.AppliedAtUtc));
            checkpointCommand.Parameters.Add("$job", SqliteType.Text);
            checkpointCommand.Parameters.Add("$key", SqliteType.Text);
            checkpointCommand.Parameters.AddWithValue("$archive", request.ArchiveId.ToString("D"));
            checkpointCommand.Parameters.Add("$path", SqliteType.Text);
            // The command is prepared once and reused for every item, with only the parameter
            // values changing.
            checkpointCommand.Prepare();
            foreach (var item in checkpoints)
            {
                // Items whose key is in skippedKeys are written with state 3 and all others with
                // state 2.
                checkpointCommand.Parameters["$state"].Value = skippedKeys.Contains(item.ItemKey) ? 3 : 2;
                checkpointCommand.Parameters["$job"].Value = item.JobId.ToString("D");
                checkpointCommand.Parameters["$key"].Value = item.ItemKey;
                checkpointCommand.Parameters["$path"].Value = item.RelativePath;
                // Each checkpoint must match exactly one job item row. Any other count throws
                // before the commit, so the whole call is rolled back.
                if (await checkpointCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_TheManifestJobCheckpoint_Text));
            }
        }

        // Nothing written above becomes visible until this commit. An exception before it leaves
        // the transaction uncommitted when it is disposed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new BulkCatalogDecisionProgress(totalDecisions, totalDecisions, LegacyOperationText.Template(OperationReason.Catalog_Refreshing)));
        // The writer is released before the duplicate refresh, which runs outside the committed
        // transaction.
        await writer.DisposeAsync().ConfigureAwait(false);
        // Duplicate states are refreshed here only when the call carried no job checkpoints.
        if (checkpoints.Count == 0) await RefreshDuplicateStatesAsync(request.ArchiveId, cancellationToken).ConfigureAwait(false);
        // The completed count is the number of checkpoint items minus the skipped ones. The
        // findings collected across all passes are returned as the file results.
        return new ChecksumManifestApplyResult(accepted, missingMoved, observed, unexpected, needsReview,
            retained, checkpoints.Count - skippedKeys.Count, skippedKeys.Count, fileResults);
    }
}
