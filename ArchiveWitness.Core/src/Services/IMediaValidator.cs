/*
 * A named media validator that reports which paths it supports, describes itself asynchronously,
 * and validates a request.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IMediaValidator
{
    string Name { get; }

    bool Supports(string path);

    Task<MediaValidatorInfo> GetInfoAsync(CancellationToken cancellationToken = default);

    Task<MediaValidationResult> ValidateAsync(
        MediaValidationRequest request,
        CancellationToken cancellationToken);
}
