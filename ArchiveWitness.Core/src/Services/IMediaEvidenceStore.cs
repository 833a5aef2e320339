/*
 * Reads the media validation history recorded for one file id.
 */
namespace ArchiveWitness.Core.Services;

public interface IMediaEvidenceStore
{
    Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(
        Guid fileId,
        CancellationToken cancellationToken);
}
