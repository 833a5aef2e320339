/*
 * Writes clone and archive-sync item checkpoints, and in-progress clone destination records, into
 * the SQLite catalog. Each write runs as one transaction while holding the database writer.
 * CommitCloneCheckpointAsync first checks the checkpoint against itself. It then returns early
 * when an identical finished item is already stored. Otherwise it records source evidence,
 * reconciles or installs the destination record and its digest references, marks a possibly
 * damaged destination, and finally saves the job item and an audit event before committing.
 * SaveArchiveCloneTargetProgressAsync saves a destination record only after one guard query
 * confirms the running item still owns it. A throw before CommitAsync leaves the transaction
 * uncommitted, so none of its writes persist.
 */
using System.IO.Compression;
using System.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

// Location-aware persistence adapter around the existing catalog database implementation.
public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore,
    IFileFilterFacetStore, IArchiveStatisticsSnapshotStore,
    IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore,
    IArchiveContentCheckpointStore, IFileDigestStore,
    IChecksumManifestStore, IChecksumManifestProgressStore,
    IFileScopeStore, IMediaEvidenceStore,
    IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore, IBulkCatalogDecisionStore,
    IArchiveCloneCheckpointStore, IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore,
    IArchiveSyncEvidenceCheckpointStore
{
    /// <summary>
    /// Persists one clone or sync item checkpoint and returns the item record that was stored,
    /// which may carry a rewritten ResultJson. When the identical finished item was stored earlier,
    /// it returns the given item without writing anything.
    /// </summary>
    public async Task<PersistentJobItemRecord> CommitCloneCheckpointAsync(
        ArchiveCloneCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // True only for a running item that may have damaged its destination, whose source read
        // succeeded, and whose stored plan holds a prepared copy marked OverwriteWithoutRecovery
        // that is not yet CopyVerified. A null ResultJson, or one that deserializes to null, makes
        // this false.
        bool managedRecoveryWrite =
            checkpoint.Item.State == PersistentJobItemState.Running &&
            checkpoint.DestinationMayBeDamaged &&
            checkpoint.SourceRead.IsSuccess &&
            checkpoint.Item.ResultJson is { } resultJson &&
            System.Text.Json.JsonSerializer.Deserialize<ArchiveCloneItemPlan>(resultJson)?.PreparedCopy
                is { OverwriteWithoutRecovery: true } prepared &&
            !prepared.CopyVerified;
        // Outside the managed recovery case, a checkpoint must carry a finished state, so Pending,
        // Running and Interrupted are rejected here before any database work.
        if (!managedRecoveryWrite && checkpoint.Item.State is
            PersistentJobItemState.Pending or PersistentJobItemState.Running or PersistentJobItemState.Interrupted)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_CloneCheckpointsRequireA_Text), nameof(checkpoint));
        }
        // Once this check passes, TargetRead is non-null whenever TargetFile is set, which is why
        // the next check reads TargetRead.Digests directly.
        if (checkpoint.TargetFile is not null && checkpoint.TargetRead?.IsSuccess != true)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_CloneTargetEvidenceMust_Text), nameof(checkpoint));
        }
        // A copied file must belong to the item's archive, and its non-empty digest list must
        // equal the source's after both are ordered by algorithm. For example, source [SHA256 a,
        // MD5 b] and target [MD5 b, SHA256 a] match, but a target missing either entry does not.
        if (checkpoint.TargetFile is { } cloneTarget &&
            !(cloneTarget.ArchiveId == checkpoint.Item.ArchiveId &&
              checkpoint.SourceRead.IsSuccess &&
              checkpoint.SourceRead.Digests is { Count: > 0 } sourceDigests &&
              checkpoint.TargetRead.Digests is { Count: > 0 } targetDigests &&
              sourceDigests.OrderBy(static value => value.Algorithm)
                  .SequenceEqual(targetDigests.OrderBy(static value => value.Algorithm))))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_CopiedContentsDifferFrom_Text), nameof(checkpoint));
        }
        // The writer is acquired before the connection and transaction and is released last, so no
        // other catalog write can interleave with this checkpoint.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using (var current = connection.CreateCommand())
        {
            current.Transaction = transaction;
            // Reads the stored state of this exact job item to detect a checkpoint that was
            // already committed.
            current.CommandText = "SELECT state, result_json FROM job_items WHERE job_id = $job AND item_key = $item;";
            current.Parameters.AddWithValue("$job", checkpoint.Item.JobId.ToString("D"));
            current.Parameters.AddWithValue("$item", checkpoint.Item.ItemKey);
            await using var itemReader = await current.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Only a stored row in a finished state short-circuits. A missing row, or a row still
            // Pending, Running or Interrupted, falls through to the full write.
            if (await itemReader.ReadAsync(cancellationToken).ConfigureAwait(false) &&
                (PersistentJobItemState)itemReader.GetInt32(0) is not (PersistentJobItemState.Pending
                    or PersistentJobItemState.Running or PersistentJobItemState.Interrupted))
            {
                string? persistedResult = itemReader.IsDBNull(1) ? null : itemReader.GetString(1);
                // A finished row may be replayed only with the same state and the same ResultJson.
                // Anything else means a different outcome was already recorded, so the call fails
                // instead of overwriting it.
                if ((PersistentJobItemState)itemReader.GetInt32(0) != checkpoint.Item.State ||
                    persistedResult != checkpoint.Item.ResultJson)
                {
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ThisCloneItemAlready_Text));
                }
                // Returns while the transaction is still uncommitted, so nothing is written on a
                // replay.
                return checkpoint.Item;
            }
        }
        // Source evidence is written before any destination work, within the same transaction.
        if (checkpoint.SourceFile is { } sourceFile)
        {
            await UpdateFileAsync(connection, transaction, sourceFile, cancellationToken, true).ConfigureAwait(false);
            // Digests from the source read are saved only when the read succeeded and produced at
            // least one digest. The source text names the job kind as Clone, or as archive sync
            // when a SyncChange is present.
            if (checkpoint.SourceRead.IsSuccess && checkpoint.SourceRead.Digests is { Count: > 0 })
                await SaveCalculatedDigestsAsync(
                    connection, transaction, sourceFile, checkpoint.SourceRead.Digests, false,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_SourceReadJob_Text),
                        checkpoint.SyncChange is null ? "Clone" : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ArchiveSync_Text),
                        checkpoint.Item.JobId),
                    checkpoint.ObservedAtUtc, cancellationToken, checkpoint.SourceRead).ConfigureAwait(false);
            // A separate confirming read of the source is saved as its own evidence when it
            // succeeded with digests.
            if (checkpoint.ConfirmingSourceRead is { IsSuccess: true, Digests.Count: > 0 } confirmingSourceRead)
            {
                await SaveCalculatedDigestsAsync(
                    connection, transaction, sourceFile, confirmingSourceRead.Digests, false,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ArchiveSyncConfirmingSource_Text),
                        checkpoint.Item.JobId),
                    checkpoint.ObservedAtUtc, cancellationToken, confirmingSourceRead)
                    .ConfigureAwait(false);
            }
            // Runs after the digest saves above. A failed source read, or a source record whose
            // verification requirement is not Current, therefore leaves the source with no digest
            // observation flagged current.
            if (!checkpoint.SourceRead.IsSuccess || sourceFile.VerificationRequirement != VerificationRequirement.Current)
            {
                await using var c = connection.CreateCommand();
                c.Transaction = transaction;
                c.CommandText = "UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $file AND is_current = 1;";
                c.Parameters.AddWithValue("$file", sourceFile.Id.ToString("D"));
                await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        // Destination handling. The checks at the top guarantee that a successful TargetRead
        // exists here.
        if (checkpoint.TargetFile is { } targetFile)
        {
            // A sync change with no reviewed target installs a new file. First look for another
            // catalog row at the same path, compared case-insensitively, under a different id.
            if (checkpoint.SyncChange is { Target: null })
            {
                await using var c = connection.CreateCommand();
                c.Transaction = transaction;
                c.CommandText = "SELECT id FROM files WHERE archive_id=$archive AND relative_path=$path COLLATE NOCASE AND id<>$new;";
                c.Parameters.AddWithValue("$archive", targetFile.ArchiveId.ToString("D"));
                c.Parameters.AddWithValue("$path", targetFile.RelativePath);
                c.Parameters.AddWithValue("$new", targetFile.Id.ToString("D"));
                // No other row at that path means the new record is installed under its own id
                // with no reconciliation.
                if (await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string targetIdentity)
                {
                    FileIntegrityRecord existingTarget =
                        await GetFileAsync(Guid.Parse(targetIdentity), cancellationToken).ConfigureAwait(false) ??
                        throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_TheDestinationCatalogIdentity_Text));
                    // An expected location previously accepted as missing has reappeared. Its
                    // accepted-missing state is archived and saved, and an audit event links it to
                    // the newly observed id. The new record is still installed afterwards under
                    // its own id.
                    if (existingTarget.IsExpectedLocation &&
                        existingTarget.PresenceState == PresenceState.AcceptedMissing)
                    {
                        string? previousReason = existingTarget.ArchiveAcceptedMissingForReappearance();
                        await UpdateFileAsync(
                            connection, transaction, existingTarget, cancellationToken, false).ConfigureAwait(false);
                        await InsertAuditEventAsync(
                            connection, transaction,
                            "file.accepted_removal_reappeared", targetFile.ArchiveId, existingTarget.Id,
                            new
                            {
                                PreviousReason = previousReason,
                                ObservedFileId = targetFile.Id,
                                JobId = checkpoint.Item.JobId
                            },
                            checkpoint.ObservedAtUtc, cancellationToken).ConfigureAwait(false);
                    }
                    else if (existingTarget.IsObservedOnly &&
                        existingTarget.PresenceState == PresenceState.Present &&
                        existingTarget.Size == targetFile.Size &&
                        existingTarget.LastWriteTimeUtc == targetFile.LastWriteTimeUtc &&
                        existingTarget.ApprovedDigest is null &&
                        existingTarget.PreviousRelativePath is null &&
                        existingTarget.AcceptedMissingAtUtc is null &&
                        existingTarget.RelatedExpectedFileId is null &&
                        existingTarget.RelocationReviewState == RelocationReviewState.None &&
                        existingTarget.FileRole == ArchiveFileRole.Ordinary)
                    {
                        // An observed-only row that is present, has the same size and write time,
                        // and carries no approvals, relocation, acceptance, relation or special
                        // role can be taken over. This query returns 1 only when no digest
                        // reference, duplicate authorization, other job's active item or other
                        // job's file claim depends on that row.
                        await using var blockers = connection.CreateCommand();
                        blockers.Transaction = transaction;
                        blockers.CommandText = """
SELECT NOT EXISTS(SELECT 1 FROM file_digest_references WHERE file_id=$file)
AND NOT EXISTS(SELECT 1 FROM duplicate_authorizations WHERE file_id=$file)
AND NOT EXISTS(SELECT 1 FROM job_items WHERE file_id=$file AND job_id<>$job AND state IN ($pending,$running,$interrupted))
AND NOT EXISTS(SELECT 1 FROM job_resource_claims WHERE resource_kind=$fileKind AND resource_key=$key AND job_id<>$job);
""";
                        blockers.Parameters.AddWithValue("$file", existingTarget.Id.ToString("D"));
                        blockers.Parameters.AddWithValue("$job", checkpoint.Item.JobId.ToString("D"));
                        blockers.Parameters.AddWithValue("$fileKind", ResourceKind.File.ToString());
                        blockers.Parameters.AddWithValue("$key", ResourceClaimKeys.File(existingTarget.Id));
                        blockers.Parameters.AddWithValue("$pending", (int)PersistentJobItemState.Pending);
                        blockers.Parameters.AddWithValue("$running", (int)PersistentJobItemState.Running);
                        blockers.Parameters.AddWithValue("$interrupted", (int)PersistentJobItemState.Interrupted);
                        if (Convert.ToInt32(await blockers.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
                        {
                            // Any dependent blocks the takeover, and the whole checkpoint fails.
                            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_MissingLocationHasBlockingDependents));
                        }

                        // Kept only for the audit event, because targetFile is about to be rebuilt
                        // under the existing row's id.
                        Guid intendedIdentity = targetFile.Id;
                        // The destination is rebuilt from the target read and the inherited
                        // references, keeping the existing identity, so no second row is created
                        // for the same path.
                        targetFile = ArchiveCloneEvidencePolicy.CreateTarget(
                            existingTarget.Id, targetFile.ArchiveId, targetFile.RelativePath,
                            checkpoint.TargetRead, checkpoint.InheritedReferences, targetFile.ScopeTreatment,
                            checkpoint.ObservedAtUtc, targetFile.LocationRole);
                        // checkpoint still holds the incoming record at this point, so the managed
                        // manifest role is taken from the record the caller supplied.
                        if (checkpoint.TargetFile.IsManagedManifest)
                        {
                            targetFile.MarkAsManagedManifest(
                                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ManagedManifestRoleInherited_Text));
                        }

                        // The stored plan is rewritten so that both its TargetFileId and its
                        // result point at the reused identity. The null-forgiving operator assumes
                        // ResultJson deserializes to a plan.
                        var itemPlan = System.Text.Json.JsonSerializer.Deserialize<ArchiveCloneItemPlan>(
                            checkpoint.Item.ResultJson)!;
                        itemPlan = itemPlan with
                        {
                            TargetFileId = targetFile.Id,
                            Result = itemPlan.Result with { TargetFileId = targetFile.Id }
                        };
                        // Replacing the checkpoint makes every later step use the reused identity.
                        // This includes the job item saved by SaveJobItemAsync and the TargetFile
                        // id in the final audit.
                        checkpoint = checkpoint with
                        {
                            TargetFile = targetFile,
                            Item = checkpoint.Item with
                            {
                                ResultJson = System.Text.Json.JsonSerializer.Serialize(itemPlan)
                            }
                        };
                        await InsertAuditEventAsync(
                            connection, transaction, "archive.sync.installed_observation_reconciled",
                            targetFile.ArchiveId, targetFile.Id,
                            new { Previous = existingTarget, IntendedIdentity = intendedIdentity, checkpoint.Item.JobId },
                            checkpoint.ObservedAtUtc, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Any other occupant of the destination path is treated as a conflict, and
                        // the commit is refused.
                        throw new InvalidOperationException(
                            LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ADifferentActiveDestination_Text));
                    }
                }
            }

            // Stays empty unless a reviewed sync target exists. An empty list later makes
            // referencesMatch false for record targets, which causes the inherited references to
            // be inserted.
            List<FileDigestReference> installedReferences = [];
            // The reviewed target must still be exactly one row with the same id, archive and
            // path. Otherwise the identity the user reviewed has moved or vanished.
            if (checkpoint.SyncChange?.Target is { } existingSyncTarget)
            {
                await using var c = connection.CreateCommand();
                c.Transaction = transaction;
                c.CommandText = """
SELECT COUNT(*) FROM files
WHERE id=$file AND archive_id=$archive AND relative_path=$path;
""";
                c.Parameters.AddWithValue("$file", existingSyncTarget.FileId.ToString("D"));
                c.Parameters.AddWithValue("$archive", existingSyncTarget.ArchiveId.ToString("D"));
                c.Parameters.AddWithValue("$path", existingSyncTarget.RelativePath);
                if (Convert.ToInt32(await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_TheReviewedReplacementIdentity_Text));
                await using var references = connection.CreateCommand();
                references.Transaction = transaction;
                // Loads only the active references, meaning those without a superseded time.
                references.CommandText = """
SELECT id,file_id,algorithm,digest,provenance,source,approved_at_utc,superseded_at_utc FROM file_digest_references
WHERE file_id=$file AND superseded_at_utc IS NULL;
""";
                references.Parameters.AddWithValue("$file", existingSyncTarget.FileId.ToString("D"));
                await using var reader = await references.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    installedReferences.Add(ReadDigestReference(reader));
                // The active references, ordered by Id, must equal the set captured at review
                // time. Any reference added, removed or changed since the review aborts the
                // commit.
                if (!installedReferences.OrderBy(reference => reference.Id)
                    .SequenceEqual(checkpoint.SyncChange.TargetReferences.OrderBy(reference => reference.Id)))
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_DestinationSavedChecksumsChanged_Text));
            }
            // True when no value is available, as for a plain clone. Otherwise the sync change's
            // SyncArchiveStatus decides whether the destination is treated as a record.
            bool targetIsRecord = checkpoint.SyncChange?.SyncArchiveStatus ?? true;
            // A missing location is a non-record sync whose reviewed target exists but is not
            // Present. Only files are copied there, and its saved references are not carried over.
            bool missingLocation = !targetIsRecord &&
                checkpoint.SyncChange?.Target is { PresenceState: not PresenceState.Present };
            if (!targetIsRecord)
            {
                // For non-record syncs, the destination becomes the reviewed target reloaded from
                // the catalog. If there is no reviewed target, it becomes a fresh Expected record
                // that uses the new id.
                FileIntegrityRecord? target = checkpoint.SyncChange?.Target is null ? null
                    : await GetFileAsync(checkpoint.SyncChange.Target.FileId, cancellationToken).ConfigureAwait(false);
                if (missingLocation)
                {
                    await InsertAuditEventAsync(
                        connection, transaction, "archive.sync.missing_location_copied_files_only",
                        targetFile.ArchiveId, targetFile.Id,
                        new
                        {
                            Expected = target,
                            Reason = checkpoint.SyncChange,
                            checkpoint.Item.JobId
                        },
                        checkpoint.ObservedAtUtc, cancellationToken).ConfigureAwait(false);
                    // Dropping the reviewed record forces a fresh Expected record for a missing
                    // location, after the audit has captured the old one.
                    target = null;
                }
                // Captured before targetFile is replaced. Only a freshly built record receives it,
                // and a reloaded existing record keeps its own scope treatment.
                FileScopeTreatment scopeTreatment = targetFile.ScopeTreatment;
                targetFile = target ??
                    new FileIntegrityRecord(targetFile.Id, targetFile.ArchiveId, targetFile.RelativePath, LocationRole.Expected);
                if (target is null)
                    targetFile.SetScopeTreatment(scopeTreatment);
                // Records the destination read as evidence. For a missing location, no saved
                // references are passed. A true result means the copied bytes could not be tied to
                // a known identity, and this is recorded as a digest evidence conflict.
                bool bytesIdentityUnknown = ArchiveCloneEvidencePolicy.RecordSourceRead(
                    targetFile, checkpoint.TargetRead, missingLocation ? [] : installedReferences, checkpoint.ObservedAtUtc);
                if (bytesIdentityUnknown)
                    targetFile.RecordDigestEvidenceConflict(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_CloneMayInheritOnly_Text));
            }
            // Always false for a missing location and always true for other non-record syncs. For
            // record targets, it is true only when active references exist and their (algorithm,
            // digest) pairs equal the inherited ones. For example, installed [SHA256 x] against
            // inherited [SHA256 x] matches, while installed [SHA256 y] does not.
            bool referencesMatch = !missingLocation &&
                (!targetIsRecord ||
                 (installedReferences.Count > 0 &&
                  installedReferences.Select(static reference => (reference.Algorithm, reference.Digest))
                      .OrderBy(static value => value.Algorithm)
                      .SequenceEqual(checkpoint.InheritedReferences.Select(static reference =>
                      (reference.Algorithm, reference.Digest)).OrderBy(static value => value.Algorithm))));
            // Mismatched active references are superseded only when the sync change adopts the
            // source version, or when the location is missing. Otherwise the commit refuses to
            // replace the destination's saved checksums.
            if (installedReferences.Count > 0 && !referencesMatch)
            {
                if (!missingLocation && checkpoint.SyncChange?.AdoptSourceVersion != true)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ReplacingDestinationSavedChecksums_Text));
                await using var c = connection.CreateCommand();
                c.Transaction = transaction;
                c.CommandText = """
UPDATE file_digest_references SET superseded_at_utc=$at
WHERE file_id=$file AND superseded_at_utc IS NULL;
""";
                c.Parameters.AddWithValue("$at", Format(checkpoint.ObservedAtUtc));
                c.Parameters.AddWithValue("$file", targetFile.Id.ToString("D"));
                await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await UpdateFileAsync(connection, transaction, targetFile, cancellationToken, true).ConfigureAwait(false);
            // Inherited references are written only for record targets whose active references did
            // not match. This includes a plain clone, where there are none to match.
            IReadOnlyList<FileDigestReference> trustedReferences =
                !referencesMatch && targetIsRecord ? checkpoint.InheritedReferences : [];
            foreach (var reference in trustedReferences)
            {
                await using var c = connection.CreateCommand();
                c.Transaction = transaction;
                c.CommandText = """
INSERT INTO file_digest_references(id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
VALUES ($id, $file, $algorithm, $digest, $provenance, $source, $approved, NULL);
""";
                // Each inherited reference gets a new identity on the destination. Its approval
                // time is copied over, and its source text records the original reference id, its
                // file, the job and the original source.
                c.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
                c.Parameters.AddWithValue("$file", targetFile.Id.ToString("D"));
                c.Parameters.AddWithValue("$algorithm", (int)reference.Algorithm);
                c.Parameters.AddWithValue("$digest", reference.Digest);
                c.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Calculated);
                c.Parameters.AddWithValue("$source", string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_InheritedReferenceFromSource_Text),
                    checkpoint.SyncChange is null ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_VerifiedCopy_Text) : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ArchiveSync_Text),
                    reference.Id, reference.FileId, checkpoint.Item.JobId, reference.Source));
                c.Parameters.AddWithValue("$approved", Format(reference.ApprovedAtUtc));
                await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The destination readback digests are always saved as evidence. This happens whether
            // or not references were inherited.
            await SaveCalculatedDigestsAsync(
                connection, transaction, targetFile, checkpoint.TargetRead.Digests, false,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_DestinationIndependentReadbackJob_Text),
                    checkpoint.SyncChange is null ? "Clone" : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ArchiveSync_Text),
                    checkpoint.Item.JobId),
                checkpoint.ObservedAtUtc, cancellationToken, checkpoint.TargetRead).ConfigureAwait(false);
            // Carries the source's media evidence to a record destination when the sync change
            // captured a source state.
            if (targetIsRecord && checkpoint.SyncChange?.SourceState is { } sourceState)
            {
                // Stored media evidence is discarded if the earlier observation's size or write
                // time differs from this source read, or if any stored digest algorithm is absent
                // from this read. For example, stored SHA256 and MD5 against a read with only
                // SHA256 drops the media evidence.
                if (sourceState.Media?.Result.SourceFile is { } previousObservation &&
                    (previousObservation.FileSize != checkpoint.SourceRead.Size ||
                     previousObservation.LastWriteTimeUtc != checkpoint.SourceRead.LastWriteTimeUtc ||
                     sourceState.Digests.Any(digest => checkpoint.SourceRead.Digests.All(current =>
                         current.Algorithm != digest.Algorithm))))
                    sourceState = sourceState with { Media = null };
                // The transferred digests always come from the fresh source read, not from the
                // captured state.
                sourceState = sourceState with { Digests = checkpoint.SourceRead.Digests };
                // Assumes a source record is present whenever a sync change has a source state.
                await TransferSyncMediaAsync(
                    connection, transaction, targetFile, checkpoint.SourceFile!.Id, sourceState,
                    checkpoint.TargetRead.Digests, checkpoint.Item.JobId, checkpoint.ObservedAtUtc, cancellationToken)
                    .ConfigureAwait(false);
                // Saves the destination record a second time, after the media transfer.
                await UpdateFileAsync(connection, transaction, targetFile, cancellationToken, false).ConfigureAwait(false);
            }
        }
        // A possibly damaged destination must refer to a reviewed sync target. That target is
        // reloaded from the catalog rather than taken from the checkpoint.
        if (checkpoint.DestinationMayBeDamaged)
        {
            ReviewedArchiveFile targetReference = checkpoint.SyncChange?.Target ??
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_ATargetCheckpointRequires_Text));
            FileIntegrityRecord target = await GetFileAsync(targetReference.FileId, cancellationToken)
                .ConfigureAwait(false) ??
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_DamagedTargetReferenceMissing));
            // The reloaded record must sit in the item's archive at the exact TargetRelativePath,
            // compared ordinally, and no new destination record may accompany this checkpoint.
            if (target.ArchiveId != checkpoint.Item.ArchiveId ||
                target.RelativePath != checkpoint.TargetRelativePath ||
                checkpoint.TargetFile is not null)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_TheOverwrittenDestinationIdentity_Text));
            }
            string reason = managedRecoveryWrite
                ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_TheFailedOverwriteDestination_Text)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_Clone_CommitCloneCheckpointAsync_OverwriteWithoutRecoveryDid_Text),
                    checkpoint.Item.ErrorMessage);
            // A managed recovery write only notes a metadata observation and keeps the recorded
            // size and time. Otherwise a failed observation marks the destination's checksum as
            // Unreadable, using the item's error message as the reason.
            if (managedRecoveryWrite)
                target.RecordMetadataObservation(
                    target.Size, target.LastWriteTimeUtc, reason);
            else
                target.RecordObservation(FileObservation.Failed(
                    target.Size, target.LastWriteTimeUtc, ChecksumState.Unreadable,
                    checkpoint.ObservedAtUtc, reason));
            await UpdateFileAsync(connection, transaction, target, cancellationToken, false).ConfigureAwait(false);
            // The destination's bytes may no longer match, so no earlier digest observation stays
            // flagged current.
            await using var c = connection.CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "UPDATE file_digest_observations SET is_current=0 WHERE file_id=$file AND is_current=1;";
            c.Parameters.AddWithValue("$file", target.Id.ToString("D"));
            await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // The job item is saved last among the data writes, so a stored finished item always comes
        // with the evidence written above in the same transaction.
        await SaveJobItemAsync(connection, transaction, checkpoint.Item, cancellationToken).ConfigureAwait(false);
        // The event type separates the start of a managed overwrite from an ordinary item
        // checkpoint. The null-forgiving ArchiveId assumes every clone item belongs to an archive.
        await InsertAuditEventAsync(connection, transaction, managedRecoveryWrite ? "archive.sync.overwrite_started" : "archive.clone.file_checkpoint",
            checkpoint.Item.ArchiveId!.Value, checkpoint.TargetFile?.Id, new
            {
                checkpoint.Item.JobId,
                checkpoint.Item.RelativePath,
                SourceArchiveId = checkpoint.SourceFile?.ArchiveId,
                checkpoint.Item.ArchiveId,
                SourceRoot = checkpoint.SourceRoot,
                checkpoint.SyncChange,
                TargetRoot = checkpoint.TargetRoot,
                TargetRelativePath = checkpoint.TargetRelativePath,
                PreparedCopy = checkpoint.Item.ResultJson,
                // The job results query reads the item's plan and destination under these names.
                ResultJson = checkpoint.Item.ResultJson,
                TargetArchiveId = checkpoint.Item.ArchiveId,
                checkpoint.Item.ExpectedSize,
                checkpoint.Item.ExpectedLastWriteTimeUtc
            }, checkpoint.ObservedAtUtc, cancellationToken).ConfigureAwait(false);
        // Nothing above is visible to other readers until this commit succeeds.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return checkpoint.Item;
    }

    /// <summary>
    /// Saves a destination record while its clone item is still running, then returns the given
    /// item unchanged.
    /// </summary>
    public async Task<PersistentJobItemRecord> SaveArchiveCloneTargetProgressAsync(
        PersistentJobItemRecord item, FileIntegrityRecord target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(target);
        // The record must sit at the item's archive and relative path, compared ordinally, and the
        // item must be Running.
        if (item.State != PersistentJobItemState.Running ||
            target.ArchiveId != item.ArchiveId || target.RelativePath != item.RelativePath)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_CloneTargetProgressOwnershipInvalid), nameof(item));
        }

        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var claim = connection.CreateCommand();
        claim.Transaction = transaction;
        // Returns 1 only when four conditions hold. The stored item must be a running
        // archive-clone item for this file with an identical result_json. No duplicate
        // authorization may exist for the file. Finally, either the file already has digest
        // references, or no other job has an active item joined to a record at the same path and
        // no other job holds a claim on the file. AND binds tighter than OR here.
        claim.CommandText = """
SELECT EXISTS(
 SELECT 1 FROM job_items
 WHERE job_id=$job AND item_key=$item AND view_tag='archive-clone'
   AND state=$running AND file_id=$file AND result_json=$result
) AND NOT EXISTS(
 SELECT 1 FROM duplicate_authorizations WHERE file_id=$file
) AND (
 EXISTS(SELECT 1 FROM file_digest_references WHERE file_id=$file)
 OR NOT EXISTS(
  SELECT 1 FROM job_items items JOIN files records
      ON records.id=items.file_id AND records.archive_id=items.archive_id
      AND records.relative_path=items.relative_path COLLATE NOCASE
   WHERE items.archive_id=$archive AND items.relative_path=$path COLLATE NOCASE
     AND items.job_id<>$job AND items.state IN ($pending,$running,$interrupted)
) AND NOT EXISTS(
 SELECT 1 FROM job_resource_claims
 WHERE resource_kind=$kind AND resource_key=$key AND job_id<>$job
));
""";
        claim.Parameters.AddWithValue("$job", item.JobId.ToString("D"));
        claim.Parameters.AddWithValue("$item", item.ItemKey);
        claim.Parameters.AddWithValue("$running", (int)PersistentJobItemState.Running);
        claim.Parameters.AddWithValue("$file", target.Id.ToString("D"));
        claim.Parameters.AddWithValue("$result", item.ResultJson);
        claim.Parameters.AddWithValue("$archive", item.ArchiveId!.Value.ToString("D"));
        claim.Parameters.AddWithValue("$path", item.RelativePath);
        claim.Parameters.AddWithValue("$pending", (int)PersistentJobItemState.Pending);
        claim.Parameters.AddWithValue("$interrupted", (int)PersistentJobItemState.Interrupted);
        claim.Parameters.AddWithValue("$kind", ResourceKind.File.ToString());
        claim.Parameters.AddWithValue("$key", ResourceClaimKeys.File(target.Id));
        // Any failed condition aborts before anything is written, so a stale or foreign caller
        // cannot overwrite the record.
        if (Convert.ToInt32(await claim.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_CloneTargetPersistenceGuardFailed));

        await UpdateFileAsync(connection, transaction, target, cancellationToken).ConfigureAwait(false);
        // The destination is mid-copy, so none of its earlier digest observations stay flagged
        // current.
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE file_digest_observations SET is_current=0 WHERE file_id=$file AND is_current=1;";
            command.Parameters.AddWithValue("$file", target.Id.ToString("D"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // The item row is saved in the same transaction as the record, so the two cannot drift
        // apart.
        await SaveJobItemAsync(connection, transaction, item, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return item;
    }

}
