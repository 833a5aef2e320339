/*
 * Extends the SHA-256 file hasher with an operation that hashes a file and copies it into a
 * destination stream.
 */
using System.IO;

namespace ArchiveWitness.Core.Services;

public interface IFileCopyHasher : IFileHasher
{
    Task<HashResult> ComputeAndCopyAsync(
        string path,
        Stream destination,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken);
}
