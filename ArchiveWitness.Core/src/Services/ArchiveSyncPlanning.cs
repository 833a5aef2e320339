/*
 * Immutable records carry archive sync planning data: per-archive space needs, per-file changes
 * with optional master and source details, and a file's current role, digests and media evidence.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveSyncSpaceRequirement(
	Guid ArchiveId,
	long StagedBytes,
	long DirectBytes,
	long Replacements);

/// <summary>
/// Only Action, Target and its references and digests are required; every other member defaults to
/// null or false, except SyncArchiveStatus, which defaults to true.
/// </summary>
public sealed record ArchiveSyncFileChange(
	ComparisonAction Action,
	ReviewedArchiveFile Target,
	IReadOnlyList<FileDigestReference> TargetReferences,
	IReadOnlyList<FileDigestValue> TargetDigests,
	Guid? MasterArchiveId = null,
	string? MasterPath = null,
	string? MasterRegion = null,
	bool RecursiveRegion = false,
	bool AdoptSourceVersion = false,
	bool SyncArchiveStatus = true,
	ArchiveSyncCurrentFileState? SourceState = null,
	ArchiveSyncCurrentFileState? TargetState = null,
	ReviewedArchiveFile? Source = null,
	IReadOnlyList<string>? EvidenceChanges = null,
	ArchiveSyncRename? Rename = null,
	bool AllowSourceMismatch = false);

/// <summary>
/// Serves as both SourceState and TargetState of a file change.
/// </summary>
public sealed record ArchiveSyncCurrentFileState(
	ArchiveFileRole FileRole,
	IReadOnlyList<FileDigestValue> Digests,
	MediaValidationEvidence Media);
