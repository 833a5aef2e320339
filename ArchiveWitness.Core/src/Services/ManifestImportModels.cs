/*
 * Immutable record types carrying manifest import data: the import definition, per-item actions,
 * result counts, checksum impact, review groups and files, and the chosen time source. Being
 * records, they compare by value.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record ManifestImportDefinition(ArchiveCatalog Archive, ManifestImportProfile Profile, DateTimeOffset ConfirmedAtUtc, long Files, bool RequiresWrites, DigestAlgorithmPolicy DigestPolicy);
public sealed record ManifestImportItem(ComparisonAction Action, ComparisonRow Comparison);
/// <summary>
/// Skipped defaults to zero, so callers may pass only Completed and Failed.
/// </summary>
public sealed record ManifestImportSummary(long Completed, long Failed, long Skipped = 0);
public sealed record ManifestImportChecksumImpact(IReadOnlyList<FileDigestAlgorithm> ImportedAlgorithms, long FilesSupersedingConfiguredReferences, IReadOnlyList<FileDigestAlgorithm> MissingConfiguredAlgorithms);
public sealed record ManifestReviewGroup(ComparisonAction Action, bool CanApply, string Explanation, long Count);
public sealed record ManifestReviewFile(string ChecksumFilePath, string ArchivePath);
/// <summary>
/// CustomTimeUtc is optional and null unless supplied.
/// </summary>
public sealed record ManifestTimeSelection(ManifestTimeSource Source, DateTimeOffset? CustomTimeUtc = null);
