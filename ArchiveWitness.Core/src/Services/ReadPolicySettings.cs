namespace ArchiveWitness.Core.Services;

/// <summary>
/// The saved form of a drive read policy (buffer size, read attempts and timeouts), as the settings
/// dialog edits it; <see cref="ToHashingOptions"/> turns it into the options the hasher reads.
/// </summary>
public sealed record ReadPolicySettings
{
    public ReadPolicySettings(
        int bufferSizeKiB,
        int maxReadAttempts,
        int retryDelaySeconds,
        int openTimeoutSeconds,
        int stallTimeoutSeconds,
        int? perFileTimeoutMinutes = null,
        HashRetryPolicy retryPolicy = HashRetryPolicy.TransientAccessOnly)
    {
        BufferSizeKiB = bufferSizeKiB;
        MaxReadAttempts = maxReadAttempts;
        RetryDelaySeconds = retryDelaySeconds;
        OpenTimeoutSeconds = openTimeoutSeconds;
        StallTimeoutSeconds = stallTimeoutSeconds;
        PerFileTimeoutMinutes = perFileTimeoutMinutes;
        RetryPolicy = retryPolicy;
    }

    public int BufferSizeKiB { get; init; }
    public int MaxReadAttempts { get; init; }
    public int RetryDelaySeconds { get; init; }
    public int OpenTimeoutSeconds { get; init; }
    public int StallTimeoutSeconds { get; init; }
    public int? PerFileTimeoutMinutes { get; init; }
    public HashRetryPolicy RetryPolicy { get; init; }

    /// <summary>
    /// The ordinary drive defaults, matching <see cref="HashingOptions.Default"/>.
    /// </summary>
    public static ReadPolicySettings NormalDefaults { get; } = FromHashingOptions(HashingOptions.Default);

    /// <summary>
    /// The delicate drive defaults, matching <see cref="HashingOptions.DelicateDrive"/>.
    /// </summary>
    public static ReadPolicySettings DelicateDefaults { get; } = FromHashingOptions(HashingOptions.DelicateDrive);

    /// <summary>
    /// Values that are not positive fall back to the defaults of the same kind of drive, and an
    /// undefined retry policy to that default's policy. A delicate drive is read once: one
    /// attempt, no retry delay and no retry policy.
    /// </summary>
    public ReadPolicySettings Normalize(bool delicate)
    {
        var defaults = delicate ? DelicateDefaults : NormalDefaults;
        var normalized = new ReadPolicySettings(
            BufferSizeKiB > 0 ? BufferSizeKiB : defaults.BufferSizeKiB,
            MaxReadAttempts > 0 ? MaxReadAttempts : defaults.MaxReadAttempts,
            RetryDelaySeconds >= 0 ? RetryDelaySeconds : defaults.RetryDelaySeconds,
            OpenTimeoutSeconds > 0 ? OpenTimeoutSeconds : defaults.OpenTimeoutSeconds,
            StallTimeoutSeconds > 0 ? StallTimeoutSeconds : defaults.StallTimeoutSeconds,
            PerFileTimeoutMinutes is > 0 ? PerFileTimeoutMinutes : null,
            Enum.IsDefined(RetryPolicy) ? RetryPolicy : defaults.RetryPolicy);
        return delicate
            ? normalized with { MaxReadAttempts = 1, RetryDelaySeconds = 0, RetryPolicy = HashRetryPolicy.None }
            : normalized;
    }

    public HashingOptions ToHashingOptions(bool delicate)
    {
        var policy = Normalize(delicate);
        return new HashingOptions(
            checked(policy.BufferSizeKiB * 1024),
            policy.MaxReadAttempts,
            TimeSpan.FromSeconds(policy.RetryDelaySeconds),
            policy.PerFileTimeoutMinutes is { } minutes ? TimeSpan.FromMinutes(minutes) : null,
            TimeSpan.FromSeconds(policy.StallTimeoutSeconds),
            TimeSpan.FromSeconds(policy.OpenTimeoutSeconds),
            policy.RetryPolicy);
    }

    private static ReadPolicySettings FromHashingOptions(HashingOptions options) => new(
        options.BufferSizeBytes / 1024,
        options.MaxReadAttempts,
        (int)options.RetryDelay.TotalSeconds,
        (int)(options.OpenTimeout ?? TimeSpan.FromSeconds(60)).TotalSeconds,
        (int)(options.StallTimeout ?? TimeSpan.FromSeconds(60)).TotalSeconds,
        options.PerFileTimeout is { } perFile ? (int)perFile.TotalMinutes : null,
        options.RetryPolicy);
}
