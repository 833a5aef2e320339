namespace ArchiveWitness.Core.Services;

/// <summary>Cumulative byte progress for one file being hashed or copied.</summary>
public sealed record HashProgress(long BytesRead, long TotalBytes, FileCopyPhase? CopyPhase = null) {
    /// <summary>
    /// Returns null when no phase is set, so plain hashing progress carries no phase label; values
    /// outside the five named phases also give null.
    /// </summary>
    public string? CopyPhaseText => CopyPhase switch {
        FileCopyPhase.CheckingSource => LegacyOperationText.Template(OperationReason.Checksums_HashingContracts_CopyPhaseText_CheckingSourceChecksums_Text, false),
        FileCopyPhase.Copying => LegacyOperationText.Template(OperationReason.Checksums_HashingContracts_CopyPhaseText_CopyingFile_Text, false),
        FileCopyPhase.VerifyingCopy => LegacyOperationText.Template(OperationReason.Checksums_HashingContracts_CopyPhaseText_VerifyingDestinationChecksums_Text, false),
        FileCopyPhase.ConfirmingSource => LegacyOperationText.Template(OperationReason.Checksums_HashingContracts_CopyPhaseText_SourceDiffersFromIts_Text, false),
        FileCopyPhase.VerifyingStagedCopy => LegacyOperationText.Template(OperationReason.Checksums_HashingContracts_CopyPhaseText_VerifyingTemporaryCopyChecksums_Text, false),
        _ => null
    };
}

/// <summary>Controls the buffer size, read retries, timeouts and digest algorithms used when hashing files.</summary>
public sealed record HashingOptions(
    int BufferSizeBytes,
    int MaxReadAttempts,
    TimeSpan RetryDelay,
    TimeSpan? PerFileTimeout = null,
    TimeSpan? StallTimeout = null,
    TimeSpan? OpenTimeout = null,
    HashRetryPolicy RetryPolicy = HashRetryPolicy.TransientAccessOnly,
    IReadOnlyList<FileDigestAlgorithm>? Algorithms = null,
    FileDigestAlgorithm PrimaryAlgorithm = FileDigestAlgorithm.Sha256) {
    /// <summary>
    /// Fast defaults for an ordinary drive. Transient access failures receive two
    /// read attempts, and a drive that yields no further progress times out rather than
    /// leaving the operation sitting indefinitely.
    /// </summary>
    public static HashingOptions Default { get; } = new(
        BufferSizeBytes: 4 * 1_048_576,
        MaxReadAttempts: 2,
        RetryDelay: TimeSpan.FromSeconds(2),
        StallTimeout: TimeSpan.FromSeconds(60),
        OpenTimeout: TimeSpan.FromSeconds(60));

    /// <summary>
    /// A small 1 MiB request for hardware that stops responding inside larger reads.
    /// Reads are not retried.
    /// </summary>
    public static HashingOptions DelicateDrive { get; } = new(
        BufferSizeBytes: 1_048_576,
        MaxReadAttempts: 1,
        RetryDelay: TimeSpan.Zero,
        StallTimeout: TimeSpan.FromSeconds(30),
        OpenTimeout: TimeSpan.FromSeconds(30),
        RetryPolicy: HashRetryPolicy.None);

    /// <summary>
    /// Recovery is the same instance as DelicateDrive: 1 MiB reads, a single attempt, no retry
    /// delay and 30-second stall and open timeouts.
    /// </summary>
    public static HashingOptions Recovery => DelicateDrive;
}
