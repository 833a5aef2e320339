using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Record cataloguing and acceptance decisions where relative path, size, and modified time are
/// all part of the contract. Metadata refresh intentionally does not have a blind all-catalogue
/// scan; callers must first compile an explicit candidate list through the canonical catalogue.
/// </summary>
public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore, IArchiveContentCheckpointStore, IFileDigestStore, IChecksumManifestStore, IChecksumManifestProgressStore, IFileScopeStore, IMediaEvidenceStore, IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore,
    IBulkCatalogDecisionStore, IArchiveCloneCheckpointStore,
    IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore,
    IArchiveSyncEvidenceCheckpointStore
{
    public async Task<FileIntegrityRecord?> RegisterManagedManifestAsync(
        Guid archiveId,
        string relativePath,
        long size,
        DateTimeOffset lastWriteTimeUtc,
        DateTimeOffset registeredAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        // Unify separators and drop leading ones so the path matches stored relative paths. On
        // Windows, "/docs/a.txt" becomes "docs\a.txt".
        var normalizedPath = relativePath
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        // Disposal runs in reverse order: the transaction, then the connection, then the writer
        // slot. The slot is therefore held until the transaction has ended.
        await using var _ = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        // The lookup runs under the writer lock, so a concurrent registration of the same path
        // waits and then finds this one's record. Paths are compared ignoring case, as the
        // catalogue's unique path index compares them.
        var existing = (await _inner.GetFilesForArchiveAsync(archiveId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(file => string.Equals(
                file.RelativePath,
                normalizedPath,
                StringComparison.OrdinalIgnoreCase));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // A managed manifest promotion is evidence, but it is not an acceptance decision.
        // Any former dispositions were cleared before cataloguing and must remain cleared.
        if (existing?.PresenceState == PresenceState.AcceptedMissing)
        {
            // The accepted-missing record is kept as history, and a fresh expected record is created
            // for the path below.
            existing.ArchiveAcceptedMissingForReappearance();
            await UpdateFileAsync(connection, transaction, existing, cancellationToken).ConfigureAwait(false);
            existing = null;
        }

        existing ??= FileIntegrityRecord.CreateExpected(archiveId, normalizedPath);
        // The size and time are recorded as a metadata observation of the written manifest.
        existing.RecordMetadataObservation(
            size,
            lastWriteTimeUtc,
            LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_RegisterManagedManifestAsync_ArchiveWitnessWroteThis_Text));
        existing.MarkAsManagedManifest(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_RegisterManagedManifestAsync_ManagedManifestWrittenBy_Text));
        await UpdateFileAsync(connection, transaction, existing, cancellationToken, insertIfMissing: true)
            .ConfigureAwait(false);
        // Any current digest is demoted in the same transaction, so no earlier content stands as
        // accepted for this file.
        await using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            clear.CommandText = """
UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $fileId AND is_current = 1;
""";
            clear.Parameters.AddWithValue("$fileId", existing.Id.ToString("D"));
            await clear.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await InsertAuditEventAsync(
            connection,
            transaction,
            "checksum_manifest.managed.registered",
            archiveId,
            existing.Id,
            new
            {
                Path = existing.RelativePath,
                Size = existing.Size,
                LastWriteTimeUtc = existing.LastWriteTimeUtc,
                Reason = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_RegisterManagedManifestAsync_ManagedManifestWrittenBy_Text)
            },
            registeredAtUtc,
            cancellationToken).ConfigureAwait(false);
        // The record update, digest reset and audit event commit together or not at all.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return existing;
    }
}
