/*
 * Immutable record of optional file filter settings where every parameter defaults to null or
 * false, so a bare constructor call sets no criteria and a with-expression can change single
 * fields.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Size bounds are in bytes and age bounds are in days, and nothing here checks that a minimum lies
/// below its maximum or that lists are non-empty.
/// </summary>
public sealed record FileColumnFilterCriteria(
    IReadOnlyList<Guid>? ArchiveIds = null,
    IReadOnlyList<string>? FolderPrefixes = null,
    string? FolderText = null,
    string? FileNameText = null,
    IReadOnlyList<string>? FileExtensions = null,
    IReadOnlyList<FileScopeTreatment>? ScopeTreatments = null,
    long? MinimumSizeBytes = null,
    long? MaximumSizeBytes = null,
    IReadOnlyList<FileIntegrityFilter>? IntegrityStates = null,
    int? MinimumVerificationAgeDays = null,
    int? MaximumVerificationAgeDays = null,
    bool IncludeUnestablishedIntegrity = false,
    IReadOnlyList<FileActionFilter>? ActionStates = null,
    IReadOnlyList<ChecksumState>? ChecksumStates = null,
    IReadOnlyList<MediaState>? MediaStates = null,
    IReadOnlyList<DuplicateState>? DuplicateStates = null,
    string? Blake3Text = null,
    string? Sha256Text = null,
    string? Sha512Text = null,
    string? Sha1Text = null,
    string? Md5Text = null);
