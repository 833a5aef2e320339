/*
 * Defines the input record for an archive content-reading job and the per-file result record it
 * produces, with optional settings defaulting to null, false or zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace ArchiveWitness.Core.Services;

public sealed record ArchiveContentJobDefinition(
    Guid ArchiveId,
    ArchiveContentReadScope Scope,
    HashingOptions Hashing,
    bool SkipFilesWhoseMetadataIsUnchanged,
    bool ApproveSuccessfulReads,
    bool RecoveryMode = false,
    IReadOnlyList<Guid>? IncludedFileIds = null,
    FileScopePolicy? FileScopePolicy = null,
    bool UseExplicitHashAlgorithms = false,
    IReadOnlyList<ChecksumManifestEntry>? ManifestCandidates = null,
    string? DecisionEvidenceChoice = null,
    bool ReuseAcceptanceChecksums = false);

/// <summary>
/// Flags report what happened to one file, CountedBytes gives its byte tally, and the two mismatch
/// counters default to zero when no comparison was made.
/// </summary>
public sealed record ArchiveContentJobItemResult(
    bool FileRead,
    bool ReusedExistingRead,
    bool SuccessfulContent,
    bool ReferenceCreated,
    bool RemovedObservation,
    bool MarkedMissing,
    long CountedBytes,
    string Message,
    long ManifestCandidateMismatches = 0,
    long IntegrityMismatches = 0);
