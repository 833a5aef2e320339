using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Relocation decisions (an expected file taking over the observed copy at its new path, or the
/// copy kept as a separate file) and the digest evidence of a fresh read, each in one transaction.
/// </summary>
public sealed partial class LocationAwareCatalogStore
{
    public async Task AcceptRelocationCandidateAsync(
        FileIntegrityRecord expectedFile,
        FileIntegrityRecord observedCandidate,
        DateTimeOffset acceptedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedFile);
        ArgumentNullException.ThrowIfNull(observedCandidate);
        if (expectedFile.ArchiveId != observedCandidate.ArchiveId)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_FileIntegrityRecord_AcceptRelocationFrom_TheObservedCandidateDoes_Text, false));
        }

        var previousPath = expectedFile.RelativePath;
        // The domain rules decide first: a missing expected file, a pending candidate pointing at
        // it and holding exactly the approved content.
        expectedFile.AcceptRelocationFrom(observedCandidate);

        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The candidate's reads become the expected identity's history, then the observed row
        // goes, freeing its path for the expected record (paths are unique per archive).
        await using (var move = connection.CreateCommand())
        {
            move.Transaction = transaction;
            move.CommandText = """
                UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $expected AND is_current = 1;
                UPDATE file_digest_observations SET file_id = $expected WHERE file_id = $candidate;
                UPDATE media_validations SET file_id = $expected WHERE file_id = $candidate;
                DELETE FROM files WHERE id = $candidate AND archive_id = $archive AND location_role = $observed;
                """;
            move.Parameters.AddWithValue("$expected", expectedFile.Id.ToString("D"));
            move.Parameters.AddWithValue("$candidate", observedCandidate.Id.ToString("D"));
            move.Parameters.AddWithValue("$archive", observedCandidate.ArchiveId.ToString("D"));
            move.Parameters.AddWithValue("$observed", (int)LocationRole.ObservedOnly);
            await move.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await UpdateFileAsync(connection, transaction, expectedFile, cancellationToken).ConfigureAwait(false);
        await InsertAuditEventAsync(connection, transaction, "file.location_accepted", expectedFile.ArchiveId, expectedFile.Id, new
        {
            PreviousPath = previousPath,
            CurrentPath = expectedFile.RelativePath,
            CandidateId = observedCandidate.Id,
            Digest = expectedFile.CurrentDigest?.Value,
        }, acceptedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RejectRelocationCandidateAsync(
        FileIntegrityRecord observedCandidate,
        DateTimeOffset rejectedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observedCandidate);
        var expectedId = observedCandidate.RelatedExpectedFileId;
        observedCandidate.RejectRelocationCandidate();

        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpdateFileAsync(connection, transaction, observedCandidate, cancellationToken).ConfigureAwait(false);
        await InsertAuditEventAsync(connection, transaction, "file.move_rejected", observedCandidate.ArchiveId, observedCandidate.Id, new
        {
            CandidatePath = observedCandidate.RelativePath,
            ExpectedFileId = expectedId,
            PreviousPath = observedCandidate.PreviousRelativePath,
        }, rejectedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves the digests of a fresh read as observations of the file (and, when asked, as its
    /// approved references) in one transaction.
    /// </summary>
    public async Task SaveCalculatedDigestEvidenceAsync(
        FileIntegrityRecord file,
        IReadOnlyList<FileDigestValue> digests,
        bool approveAsReferences,
        string referenceSource,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(digests);
        if (digests.Count == 0)
        {
            return;
        }

        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await SaveCalculatedDigestsAsync(connection, transaction, file, digests, approveAsReferences, referenceSource, occurredAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
