namespace ArchiveWitness.Infrastructure.Portable;

/// <summary>
/// What PreviousSessionLogCompressor did: logs compressed and removed, logs of the running session
/// left alone, and the failures it collected.
/// </summary>
public sealed record LogCompressionSummary(
    int Compressed,
    int Skipped,
    IReadOnlyList<string> Errors);
