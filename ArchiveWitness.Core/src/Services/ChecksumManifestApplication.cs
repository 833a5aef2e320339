/*
 * Defines the immutable request and result records exchanged when a checksum manifest is applied
 * to an archive.
 */
namespace ArchiveWitness.Core.Services;

/// <summary>
/// The first seven parameters are required; the rest default to null or false, so any code reading
/// the optional lists must allow for null.
/// </summary>
public sealed record ChecksumManifestApplyRequest(
    Guid ArchiveId,
    string SourceName,
    IReadOnlyList<ChecksumManifestEntry> AcceptedReferences,
    IReadOnlyList<ChecksumManifestEntry> ExpectedMissingReferences,
    IReadOnlyList<ChecksumManifestEntry> ExternalCurrentObservations,
    IReadOnlyList<Guid> MarkUnexpectedFileIds,
    DateTimeOffset AppliedAtUtc,
    Guid? PresentationJobId = null,
    DateTimeOffset? ObservedAtUtc = null,
    bool TrustManifestAsBaseline = false,
    IReadOnlyList<Guid>? RecordMissingFileIds = null,
    IReadOnlyList<FileDigestAlgorithm>? ConfiguredAlgorithms = null,
    FileDigestAlgorithm? PreferredAlgorithm = null,
    IReadOnlyList<PersistentJobItemRecord>? JobItems = null,
    IReadOnlyList<ChecksumManifestEntry>? RecordAndSaveReferences = null,
    IReadOnlyList<Guid>? AcceptRemovalFileIds = null,
    IReadOnlyList<Guid>? RemoveUnexpectedFileIds = null);

/// <summary>
/// The first five counts are required; the rest default to zero, and FileResults defaults to null.
/// </summary>
public sealed record ChecksumManifestApplyResult(
    int AcceptedReferences,
    int ExpectedMissingFiles,
    int ExternalCurrentObservations,
    int LocationsMarkedUnexpected,
    int SkippedItems,
    int SupersededReferenceSets = 0,
    int CompletedFiles = 0,
    int SkippedFiles = 0,
    IReadOnlyList<JobFileResult>? FileResults = null);
