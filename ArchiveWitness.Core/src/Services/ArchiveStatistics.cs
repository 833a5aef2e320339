/*
 * Immutable records that carry file, byte and integrity-problem counts. The later counters can be
 * left out by callers: the long ones default to zero and the last three nullable ones default to
 * null.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveStatistics(
    long TotalFiles,
    long TotalBytes,
    long UntrackedFiles,
    long MismatchedFiles,
    long UnreadableFiles,
    long InvalidMediaFiles,
    long UnauthorizedDuplicateFiles,
    long MissingFiles,
    long ProbableMoves,
    long AcceptedMissingFiles = 0,
    long NeedsVerificationFiles = 0,
    long ExpectedFilesWithoutReference = 0,
    long UnexpectedFiles = 0,
    long IdentifiedUnexpectedFiles = 0,
    long RemovedDuplicateCopies = 0,
    long? ExpectedPresentFilesWithAnyReference = null,
    long? ProtectedUnexpectedFiles = null,
    long? FlaggedReferenceFiles = null);

/// <summary>
/// Pairs one combined total with a separate statistics record for each archive, keyed by archive
/// Guid.
/// </summary>
public sealed record ArchiveStatisticsSnapshot(
    ArchiveStatistics AllArchives,
    IReadOnlyDictionary<Guid, ArchiveStatistics> ByArchive);
