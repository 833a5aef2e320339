/*
 * Captures one look at a file: its size, write time, hashes, checksum outcome and any error. One
 * factory builds a successful read and another builds a failure. Both successful factories leave
 * State at NotChecked and Error null. The failure factory refuses states that imply a completed
 * comparison. It can turn a generic failure into Missing when the inputs look like a vanished
 * file.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Domain;

public sealed record FileObservation(
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    ContentHash? Sha256,
    ChecksumState State,
    DateTimeOffset ObservedAtUtc,
    string? Error,
    FileDigestValue? PrimaryDigest = null)
{
    /// <summary>
    /// Sets no primary digest, and sha256 cannot be null in this overload.
    /// </summary>
    public static FileObservation Successful(
        long size,
        DateTimeOffset lastWriteTimeUtc,
        ContentHash sha256,
        DateTimeOffset observedAtUtc)
        => new(size, lastWriteTimeUtc, sha256, ChecksumState.NotChecked, observedAtUtc, null);

    /// <summary>
    /// Throws when primaryDigest is null and stores its normalized form, while sha256 may be null
    /// here.
    /// </summary>
    public static FileObservation Successful(
        long size,
        DateTimeOffset lastWriteTimeUtc,
        FileDigestValue primaryDigest,
        ContentHash? sha256,
        DateTimeOffset observedAtUtc)
        => new(
            size,
            lastWriteTimeUtc,
            sha256,
            ChecksumState.NotChecked,
            observedAtUtc,
            null,
            (primaryDigest ?? throw new ArgumentNullException(nameof(primaryDigest))).Normalize());

    public static FileObservation Failed(
        long size,
        DateTimeOffset lastWriteTimeUtc,
        ChecksumState state,
        DateTimeOffset observedAtUtc,
        string error)
    {
        // BaselineCreated, Match and Mismatch describe a finished hash comparison, which a failure
        // observation cannot carry.
        if (state is ChecksumState.BaselineCreated or
            ChecksumState.Match or
            ChecksumState.Mismatch)
            throw new ArgumentOutOfRangeException(
                nameof(state),
                state,
                LegacyOperationText.Template(OperationReason.Catalog_FileObservation_Failed_AFailureObservationMust_Text));
        // Null, empty or whitespace-only error text throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(error);

        // Becomes Missing only if size is 0, the write time is DateTimeOffset.MinValue and the
        // error holds one of three not-found phrases, matched case-insensitively. For example,
        // Failed, 0, MinValue and "Could not find file x" yields Missing, but size 10 stays
        // Failed.
        if (state == ChecksumState.Failed &&
            size == 0 &&
            lastWriteTimeUtc == DateTimeOffset.MinValue &&
            (error.Contains("no longer exists", StringComparison.OrdinalIgnoreCase) ||
             error.Contains("could not find file", StringComparison.OrdinalIgnoreCase) ||
             error.Contains("cannot find the file", StringComparison.OrdinalIgnoreCase)))
        {
            state = ChecksumState.Missing;
        }

        // Sha256 and PrimaryDigest are always null on a failure observation.
        return new(size, lastWriteTimeUtc, null, state, observedAtUtc, error);
    }
}
