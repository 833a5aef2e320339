/*
 * Pairs a file record with the UTC time it disappeared.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record MetadataRefreshObservedRemoval(
    FileIntegrityRecord File,
    DateTimeOffset DisappearedAtUtc);
