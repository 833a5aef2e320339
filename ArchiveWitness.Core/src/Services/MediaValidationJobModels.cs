/*
 * Immutable records that carry the outcome of validating one media job item and the data for its
 * checkpoint commit.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record MediaValidationJobItemResult(
    MediaState State,
    string Message,
    int RequestedStreamCount,
    int CompletedStreamCount,
    MediaReadArrangement ReadArrangement);

/// <summary>
/// Holds the job item, file record and validation result as one value.
/// </summary>
public sealed record MediaValidationCheckpointCommit(
    PersistentJobItemRecord Item,
    FileIntegrityRecord File,
    MediaValidationResult Result);
