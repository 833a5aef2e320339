/*
 * Computes a file's SHA-256 hash from its path, with options, optional progress and cancellation.
 */
namespace ArchiveWitness.Core.Services;

public interface IFileHasher
{
    Task<HashResult> ComputeSha256Async(
        string path,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken);
}
