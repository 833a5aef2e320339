/*
 * Immutable record pairing a read-only list of file ids with resource claim definitions.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record PreparedJobDependencies(
    IReadOnlyList<Guid> FileIds,
    IReadOnlyList<ResourceClaimDefinition> Claims);
