/*
 * Both public entry points feed ComputeAsync, which runs one full read per attempt through
 * ComputeOnceAsync and repeats failed reads that the retry policy allows, waiting RetryDelay
 * between attempts. Each attempt builds its own set of DigestHasher instances, opens the file once
 * and feeds every chunk to all of them, and to the destination when copying. Failures the code can
 * classify become failed HashResult values; cancellation by the caller is thrown instead. The
 * attempt count travels into every result, so a caller can see how many reads were made.
 */
using System.Globalization;
using System.Security.Cryptography;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

/// <summary>
/// Reads a file once and computes every requested digest from the same bytes (SHA-256 always, so
/// the record's SHA-256 is known), optionally copying the bytes to a destination as they are read.
/// A file whose size or modification time changes during the read is reported as changed, not
/// hashed.
/// </summary>
public sealed class Sha256FileHasher : IFileCopyHasher
{
    /// <summary>
    /// No destination is passed, so failed reads may be retried up to MaxReadAttempts.
    /// </summary>
    public Task<HashResult> ComputeSha256Async(
        string path,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken)
        => ComputeAsync(path, null, options, progress, cancellationToken);

    public Task<HashResult> ComputeAndCopyAsync(
        string path,
        Stream destination,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Writability is checked before any byte is read, so a read-only stream fails at once
        // rather than after the first chunk.
        if (!destination.CanWrite)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ComputeAndCopyAsync_CopyHashingRequiresAn_Text), nameof(destination));
        return ComputeAsync(path, destination, options, progress, cancellationToken);
    }

    private static async Task<HashResult> ComputeAsync(
        string path,
        Stream? destination,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Options are checked once, before the first attempt, so a bad setting throws instead of
        // becoming a failed result.
        ValidateOptions(options);
        // Counts attempts from 1. For example, with MaxReadAttempts 3 under TransientAccessOnly,
        // two Unreadable results followed by a success return the success with attempts 3.
        var attempts = 0;
        while (true)
        {
            attempts++;
            cancellationToken.ThrowIfCancellationRequested();
            var result = await ComputeOnceAsync(path, destination, options, progress, attempts, cancellationToken).ConfigureAwait(false);
            // A copy cannot be repeated into a destination that already holds part of the bytes.
            if (result.IsSuccess || destination is not null || attempts >= options.MaxReadAttempts || !IsRetryable(result.State, options.RetryPolicy))
                return result;
            // The delay observes the caller's token, so cancelling during the wait throws rather
            // than returning a result.
            await Task.Delay(options.RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Missing is never retried. The default arm covers TransientAccessOnly and any other value.
    /// AllIoAndTimeout also retries timeouts and files that changed during the read.
    /// </summary>
    private static bool IsRetryable(HashResultState state, HashRetryPolicy policy) => policy switch
    {
        HashRetryPolicy.None => false,
        HashRetryPolicy.AllIoAndTimeout => state is HashResultState.Unreadable or HashResultState.TimedOut or HashResultState.PermissionDenied or HashResultState.ChangedDuringRead,
        _ => state is HashResultState.Unreadable or HashResultState.PermissionDenied,
    };

    private static async Task<HashResult> ComputeOnceAsync(
        string path,
        Stream? destination,
        HashingOptions options,
        IProgress<HashProgress>? progress,
        int attempts,
        CancellationToken cancellationToken)
    {
        long size = 0;
        var lastWrite = DateTimeOffset.MinValue;
        // Linked to the caller's token, and created per attempt, so every attempt gets a fresh
        // whole-file time limit.
        using var perFile = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (options.PerFileTimeout is { } perFileTimeout) perFile.CancelAfter(perFileTimeout);
        // SHA-256 and the primary algorithm are always appended, so the Single lookups below
        // always find them. Distinct drops repeats. For example, Algorithms [Md5] with primary
        // Sha512 hashes Md5, Sha512 and Sha256.
        var algorithms = (options.Algorithms ?? [options.PrimaryAlgorithm])
            .Append(options.PrimaryAlgorithm).Append(FileDigestAlgorithm.Sha256).Distinct().ToArray();
        // An undefined value in Algorithms throws here, outside the try, so it reaches the caller
        // instead of becoming a failed result.
        var hashers = algorithms.Select(static algorithm => (algorithm, hasher: DigestHasher.Create(algorithm))).ToArray();
        try
        {
            // Size and time are taken before opening, so a file that is gone yields Missing
            // without an open attempt.
            var before = new FileInfo(path);
            if (!before.Exists)
                return Failed(HashResultState.Missing, 0, DateTimeOffset.MinValue, attempts, LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ComputeOnceAsync_TheFileNoLonger_Text));
            size = before.Length;
            lastWrite = new DateTimeOffset(before.LastWriteTimeUtc, TimeSpan.Zero);
            var buffer = new byte[options.BufferSizeBytes];
            long read = 0;
            // BufferSize 0 turns off FileStream's own buffering, so each read fills the options
            // buffer directly. Share Read lets other handles only read while this one is open.
            await using (var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                BufferSize = 0,
            }))
            {
                while (true)
                {
                    // Each read gets the stall limit of its own, so a drive that stops answering
                    // times out even when the whole-file limit is far away.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(perFile.Token);
                    if (options.StallTimeout is { } stallTimeout) stall.CancelAfter(stallTimeout);
                    // A stall or whole-file timeout surfaces here as OperationCanceledException,
                    // which the first catch turns into TimedOut.
                    var count = await stream.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (count == 0) break;
                    foreach (var (_, hasher) in hashers) hasher.Append(buffer.AsSpan(0, count));
                    if (destination is not null)
                        await destination.WriteAsync(buffer.AsMemory(0, count), perFile.Token).ConfigureAwait(false);
                    read += count;
                    progress?.Report(new HashProgress(read, size));
                }
            }

            var after = new FileInfo(path);
            // The byte count is compared with the size read at the start, as well as the file's
            // metadata. For example, a file recorded as 1000 bytes that yields 1200 is reported as
            // changed even if its metadata looks unchanged.
            if (!after.Exists || after.Length != size || after.LastWriteTimeUtc != before.LastWriteTimeUtc || read != size)
                return Failed(HashResultState.ChangedDuringRead, size, lastWrite, attempts, LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ComputeOnceAsync_TheFileChangedWhile_Text));
            // When Algorithms is null, only the primary digest and SHA-256 are kept. When
            // Algorithms is given, every computed digest is kept, including the appended ones.
            var digests = hashers
                .Where(pair => options.Algorithms is null ? pair.algorithm == options.PrimaryAlgorithm || pair.algorithm == FileDigestAlgorithm.Sha256 : true)
                .Select(static pair => new FileDigestValue(pair.algorithm, pair.hasher.FinishHex()))
                .ToArray();
            var sha256 = digests.Single(static digest => digest.Algorithm == FileDigestAlgorithm.Sha256);
            return new HashResult(
                HashResultState.Success,
                size,
                lastWrite,
                ContentHash.Parse(sha256.Value),
                attempts,
                null,
                null,
                digests,
                digests.Single(digest => digest.Algorithm == options.PrimaryAlgorithm),
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller's token is not cancelled here, so the cancellation came from the per-file
            // or stall limit.
            return Failed(HashResultState.TimedOut, size, lastWrite, attempts, LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ComputeOnceAsync_ReadingThisFileExceeded_Text));
        }
        catch (OperationCanceledException)
        {
            // Cancellation requested by the caller is passed on unchanged, not reported as a
            // timeout.
            throw;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // These are IOException subclasses, so this clause must stay above the IOException
            // clause. It catches a file that disappears between the check and the open.
            return Failed(HashResultState.Missing, size, lastWrite, attempts, exception.Message, exception.GetType().Name);
        }
        catch (UnauthorizedAccessException exception)
        {
            return Failed(HashResultState.PermissionDenied, size, lastWrite, attempts, exception.Message, exception.GetType().Name);
        }
        catch (IOException exception) when (destination is null)
        {
            // Only without a destination. When copying, an I/O error from either stream propagates
            // to the caller.
            return Failed(HashResultState.Unreadable, size, lastWrite, attempts, exception.Message, exception.GetType().Name);
        }
        finally
        {
            // Runs on every path, including timeouts and rethrows, so no hasher is left undisposed
            // once the try is entered.
            foreach (var (_, hasher) in hashers) hasher.Dispose();
        }
    }

    /// <summary>
    /// Failed results carry no digests. The error kind defaults to the state's name when no
    /// exception type is given.
    /// </summary>
    private static HashResult Failed(HashResultState state, long size, DateTimeOffset lastWrite, int attempts, string error, string? errorKind = null)
        => new(state, size, lastWrite, null, attempts, error, errorKind ?? state.ToString(), null, null, DateTimeOffset.UtcNow);

    private static void ValidateOptions(HashingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.BufferSizeBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_TheHashingBufferMust_Text));
        if (options.MaxReadAttempts < 1)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_AtLeastOneRead_Text));
        if (options.RetryDelay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_RetryDelayCannotBe_Text));
        if (options.PerFileTimeout is { } perFile && perFile <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_PerFileTimeoutMust_Text));
        if (options.StallTimeout is { } stall && stall <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_StallTimeoutMustBe_Text));
        if (options.OpenTimeout is { } open && open <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_OpenTimeoutMustBe_Text));
        // Only the primary algorithm is checked here. Entries in Algorithms are checked when
        // DigestHasher.Create meets them.
        if (!Enum.IsDefined(options.PrimaryAlgorithm))
            throw new ArgumentOutOfRangeException(nameof(options), LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ValidateOptions_ThePrimaryDigestAlgorithm_Text));
    }

    /// <summary>One incremental digest of the supported algorithms.</summary>
    private sealed class DigestHasher : IDisposable
    {
        /// <summary>
        /// Null for Blake3, which uses _blake3 instead. _isBlake3 selects which one is used.
        /// </summary>
        private readonly IncrementalHash? _incremental;
        private readonly Blake3.Hasher _blake3;
        private readonly bool _isBlake3;

        private DigestHasher(IncrementalHash? incremental, bool isBlake3)
        {
            _incremental = incremental;
            _isBlake3 = isBlake3;
            if (isBlake3) _blake3 = Blake3.Hasher.New();
        }

        /// <summary>
        /// An unknown algorithm throws with its value formatted into the message.
        /// </summary>
        public static DigestHasher Create(FileDigestAlgorithm algorithm) => algorithm switch
        {
            FileDigestAlgorithm.Sha256 => new(IncrementalHash.CreateHash(HashAlgorithmName.SHA256), false),
            FileDigestAlgorithm.Sha512 => new(IncrementalHash.CreateHash(HashAlgorithmName.SHA512), false),
            FileDigestAlgorithm.Sha1 => new(IncrementalHash.CreateHash(HashAlgorithmName.SHA1), false),
            FileDigestAlgorithm.Md5 => new(IncrementalHash.CreateHash(HashAlgorithmName.MD5), false),
            FileDigestAlgorithm.Blake3 => new(null, true),
            _ => throw new ArgumentOutOfRangeException(nameof(algorithm), string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Checksums_Sha256FileHasher_ToHashAlgorithmName_UnknownDigestAlgorithm_Text), algorithm)),
        };

        public void Append(ReadOnlySpan<byte> data)
        {
            if (_isBlake3) _blake3.Update(data);
            else _incremental!.AppendData(data);
        }

        /// <summary>
        /// Each hasher is finished once per attempt. IncrementalHash digests are returned as
        /// lowercase hex, and Blake3 as its own string form.
        /// </summary>
        public string FinishHex() => _isBlake3
            ? _blake3.Finalize().ToString()
            : Convert.ToHexStringLower(_incremental!.GetHashAndReset());

        public void Dispose()
        {
            _incremental?.Dispose();
            if (_isBlake3) _blake3.Dispose();
        }
    }
}
