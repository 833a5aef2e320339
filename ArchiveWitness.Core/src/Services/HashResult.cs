using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record HashResult(
    HashResultState State,
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    ContentHash? Sha256,
    int Attempts,
    string? Error,
    string? ErrorKind = null,
    IReadOnlyList<FileDigestValue>? Digests = null,
    FileDigestValue? PrimaryDigest = null,
    DateTimeOffset? CompletedAtUtc = null)
{
    /// <summary>
    /// Only Success counts as success; every other state is treated as a failure.
    /// </summary>
    public bool IsSuccess => State is HashResultState.Success;
}
