/*
 * Accepts all eligible files in one archive that share a single content digest as authorized
 * duplicates, inside one SQLite transaction. The method first reads the archive's files through
 * the inner store and filters them in memory. It then takes the database writer and re-runs the
 * same filter in SQL, refusing to continue unless both sets of IDs agree. Members that are
 * observed-only, or that have no active digest reference, get their content approved and their
 * current digests referenced. Every member then gets an authorization row and the authorized
 * duplicate state. An audit event is written before the single commit.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore, IArchiveContentCheckpointStore, IFileDigestStore, IChecksumManifestStore, IChecksumManifestProgressStore, IFileScopeStore, IMediaEvidenceStore, IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore, IBulkCatalogDecisionStore, IArchiveCloneCheckpointStore, IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore, IArchiveSyncEvidenceCheckpointStore
{
    public async Task<DuplicateGroupAcceptanceResult> AcceptDuplicateGroupAsync(
        Guid archiveId,
        FileDigestValue digest,
        DateTimeOffset acceptedAtUtc,
        string? note,
        CancellationToken cancellationToken)
    {
        // The normalized digest is used for every later comparison and for every row written, so
        // callers may pass it in any form that Normalize accepts.
        digest = (digest ?? throw new ArgumentNullException(nameof(digest))).Normalize();
        // The note is required even though the parameter is nullable: null throws
        // ArgumentNullException and blank text throws ArgumentException, both before any I/O.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        IReadOnlyList<FileIntegrityRecord> members = await _inner.GetFilesForArchiveAsync(archiveId, cancellationToken).ConfigureAwait(false);
        // Eligible members are present, protected, currently verified, in a baseline or match
        // checksum state, and carry the same algorithm and digest. The hex digest is compared
        // case-insensitively.
        FileIntegrityRecord[] groupMembers = members.Where(member =>
            member.ScopeTreatment == FileScopeTreatment.Protected
            && member.PresenceState == PresenceState.Present
            && member.VerificationRequirement == VerificationRequirement.Current
            && (member.ChecksumState is ChecksumState.BaselineCreated or ChecksumState.Match)
            && member.CurrentDigest is { } memberDigest
            && memberDigest.Algorithm == digest.Algorithm
            && string.Equals(memberDigest.Value, digest.Value, StringComparison.OrdinalIgnoreCase)).ToArray();
        // One matching file is not a duplicate group, so fewer than two members ends the call
        // before the writer is acquired.
        if (groupMembers.Length < 2)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_AcceptDuplicateGroupAsync_TheSelectedChecksumNo_Text));
        }
        // The writer is acquired before the connection and transaction. With await using, these
        // are disposed in reverse order, so any throw before the commit disposes the transaction
        // uncommitted and the database is not changed.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        List<Guid> activeIdsBeforeAcceptance = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // These are the same conditions as the in-memory filter, with lower() on both sides to
            // match the case-insensitive comparison.
            command.CommandText = """
                SELECT id FROM files
                WHERE archive_id = $archiveId
                  AND scope_treatment = $protected
                  AND presence_state = $present
                  AND verification_requirement = $current
                  AND checksum_state IN ($baseline, $match)
                  AND current_digest_algorithm = $algorithm
                  AND lower(current_digest) = lower($digest)
                ORDER BY id;
                """;
            // Enum values are bound as their integer values, and IDs are bound in the hyphenated
            // "D" format used by the files table.
            command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            command.Parameters.AddWithValue("$protected", (int)FileScopeTreatment.Protected);
            command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            command.Parameters.AddWithValue("$current", (int)VerificationRequirement.Current);
            command.Parameters.AddWithValue("$baseline", (int)ChecksumState.BaselineCreated);
            command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            command.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            command.Parameters.AddWithValue("$digest", digest.Value);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                activeIdsBeforeAcceptance.Add(Guid.Parse(reader.GetString(0)));
            }
        }
        // The loaded group is only a cardinality guide.  Acceptance consumes the exact IDs that the database
        // currently proves to be a present, protected, compatible verification group at the moment of mutation.
        if (activeIdsBeforeAcceptance.Count < 2 || !activeIdsBeforeAcceptance.ToHashSet().SetEquals(groupMembers.Select(member => member.Id)))
        {
            // Any difference between the two sets aborts the call. For example, if the loaded
            // group is {A, B, C} but the database now holds only {A, B}, set equality fails and
            // nothing is written.
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_AcceptDuplicateGroupAsync_ADuplicateMemberChanged_Text));
        }

        // authenticatedMembers counts observed-only files that were adopted. freshObservations
        // counts members that went through content approval.
        int authenticatedMembers = 0;
        int freshObservations = 0;
        foreach (FileIntegrityRecord file in groupMembers)
        {
            await using SqliteCommand referenceCommand = connection.CreateCommand();
            referenceCommand.Transaction = transaction;
            referenceCommand.CommandText = "SELECT COUNT(*) FROM file_digest_references WHERE file_id = $fileId AND superseded_at_utc IS NULL;";
            referenceCommand.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            // True when the file has no digest reference whose superseded_at_utc is null.
            bool missingReference = Convert.ToInt32(await referenceCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0;
            // An observed-only file is adopted as expected at its location and is always sent
            // through approval, whatever its references are.
            if (file.IsObservedOnly)
            {
                file.AdoptLocationAsExpected(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_AcceptDuplicateGroupAsync_AcceptedAsAnExpected_Text));
                authenticatedMembers++;
                missingReference = true;
            }
            // Members that already have an active reference and are not observed-only skip
            // approval, but they still receive an authorization row in the next loop.
            if (!missingReference)
            {
                continue;
            }

            // The approval is taken from the record first, and the updated file row is written
            // before the approved version that refers to it.
            ApprovedVersionChange approval = file.ApproveCurrentContent(acceptedAtUtc, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_AcceptDuplicateGroupAsync_AcceptedLocationCurrentCalculated_Text));
            await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            await InsertApprovedVersionAsync(connection, transaction, file, approval, cancellationToken).ConfigureAwait(false);

            // An accepted member can also have verified siblings.  Authorize every active version rather than
            // lying in the summary count while silently leaving a second digest representative unclassified.
            List<FileDigestValue> approvableDigests = [];
            // All current digest observations for the file are collected, ordered by algorithm, so
            // every algorithm the file was hashed with can be approved.
            await using (SqliteCommand observationCommand = connection.CreateCommand())
            {
                observationCommand.Transaction = transaction;
                observationCommand.CommandText = "SELECT algorithm, digest FROM file_digest_observations WHERE file_id = $fileId AND is_current = 1 ORDER BY algorithm;";
                observationCommand.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                await using SqliteDataReader observationReader = await observationCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await observationReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    approvableDigests.Add(new FileDigestValue(
                        (FileDigestAlgorithm)observationReader.GetInt32(0),
                        observationReader.GetString(1)).Normalize());
                }
            }
            // When there are no current observation rows, the record's own current digest is used
            // instead, so the member still gets a reference.
            if (approvableDigests.Count == 0 && file.CurrentDigest is { } currentDigest)
            {
                approvableDigests.Add(currentDigest.Normalize());
            }
            // DistinctBy keeps only the first digest read for each algorithm, so at most one
            // reference per algorithm is approved for each file.
            foreach (FileDigestValue value in approvableDigests.DistinctBy(value => value.Algorithm))
            {
                await ApproveDigestReferenceAsync(connection, transaction, file.Id, value, note, acceptedAtUtc, cancellationToken).ConfigureAwait(false);
            }
            // Counted only for members that reached this point, never for members skipped by the
            // continue.
            freshObservations++;
        }

        // Every group member is authorized, whether or not it needed approval above.
        foreach (FileIntegrityRecord file in groupMembers)
        {
            await using SqliteCommand authorization = connection.CreateCommand();
            authorization.Transaction = transaction;
            // The conflict clause makes re-accepting the same digest and file refresh the
            // timestamp and note instead of adding a row. The newly generated id is stored only
            // when a row is inserted.
            authorization.CommandText = """
                INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
                VALUES ($id, $digest, $fileId, $acceptedAt, $note, $algorithm)
                ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET
                    authorized_at_utc = excluded.authorized_at_utc,
                    note = excluded.note;
                """;
            authorization.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            authorization.Parameters.AddWithValue("$digest", digest.Value);
            authorization.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            authorization.Parameters.AddWithValue("$acceptedAt", Format(acceptedAtUtc));
            authorization.Parameters.AddWithValue("$note", note);
            authorization.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            await authorization.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand markAuthorized = connection.CreateCommand())
        {
            markAuthorized.Transaction = transaction;
            // Only generated parameter names are spliced into the SQL, never ID values. Three
            // members produce "IN ($id0,$id1,$id2)", and the loop below binds each one.
            markAuthorized.CommandText = $"UPDATE files SET duplicate_state = $authorized WHERE id IN ({string.Join(",", groupMembers.Select((_, index) => $"$id{index}"))});";
            markAuthorized.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
            for (int index = 0; index < groupMembers.Length; index++)
            {
                markAuthorized.Parameters.AddWithValue($"$id{index}", groupMembers[index].Id.ToString("D"));
            }
            await markAuthorized.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // The audit event is written on the same transaction, so it is committed or discarded
        // together with the changes it describes.
        await InsertAuditEventAsync(
            connection,
            transaction,
            "duplicate.accepted_combined",
            archiveId,
            null,
            new
            {
                algorithm = digest.Algorithm.ToString(),
                digest = digest.Value,
                members = groupMembers.Select(member => new { id = member.Id, path = member.RelativePath }).ToArray(),
                authenticatedMembers,
                freshObservations,
                explicitApproval = true,
                historical = false,
                matchesCurrentClean = false,
                note
            },
            acceptedAtUtc,
            cancellationToken).ConfigureAwait(false);
        // Everything from the ID check onward becomes visible only here. Cancellation or failure
        // before this line leaves no partial acceptance.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // For example, three members where one was observed-only and two lacked references return
        // (3, 1, 2). The observed-only member is counted in both totals.
        return new DuplicateGroupAcceptanceResult(groupMembers.Length, authenticatedMembers, freshObservations);
    }
}
