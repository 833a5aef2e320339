using System.Buffers;
using System.Text.Json;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>Settings for importing a checksum manifest into an archive.</summary>
public sealed record ManifestImportProfile(
    Guid Id,
    Guid ArchiveId,
    string Name,
    string ManifestPath,
    ManifestImportMode Mode,
    ManifestCoverage Coverage,
    IReadOnlyList<OrderedPathMapping> Mappings,
    DateTimeOffset? CheckTimeUtc = null,
    ArchiveDeleteMode RemovalMode = ArchiveDeleteMode.RecycleBin,
    FileDigestAlgorithm? AmbiguousAlgorithm = null,
    ManifestTimeSource TimeSource = ManifestTimeSource.Automatic);

/// <summary>Correlated manifest facts forwarded into integrity issue metadata.</summary>
public sealed record ManifestComparisonEvidence(
    IReadOnlyList<ChecksumManifestEntry> Entries,
    ManifestImportMode Mode,
    ManifestCoverage Coverage,
    DateTimeOffset CheckTimeUtc,
    bool MappingConflict = false,
    FileScopeTreatment TargetScope = FileScopeTreatment.Protected,
    ManifestAcceptedRemoval? PreviousRemoval = null);
