/*
 * Bundles four option values into an immutable positional record with value-based equality.
 */
namespace ArchiveWitness.App.Services;

public sealed record ManifestCommandLineOptions(
    Guid ProfileId,
    string ManifestPath,
    DateTimeOffset? CheckTimeUtc,
    bool RecordMissing);
