/*
 * Holds one session's file resolution state: an ordered list of path mappings and a table of
 * manual resolutions. Manual resolutions are keyed by normalized source path and compared
 * case-insensitively. Mappings are replaced as a whole after normalization and validation, and
 * ResolveMappedPath applies them to a source path. Each manual resolution records the chosen
 * candidate's file id, its normalized target path and how it was found. Lookups and removals
 * normalize the key the same way, so they hit entries stored by SetManualResolution. Clear resets
 * both.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record SessionFileResolution(
    string SourceRelativePath,
    Guid FileId,
    string TargetRelativePath,
    FileResolutionMethod Method);

public sealed class SessionFileResolutionState
{
    private readonly Dictionary<string, SessionFileResolution> _manualResolutions =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<OrderedPathMapping> _orderedMappings = Array.Empty<OrderedPathMapping>();

    public IReadOnlyList<OrderedPathMapping> OrderedMappings => _orderedMappings;

    public IReadOnlyCollection<SessionFileResolution> ManualResolutions =>
        _manualResolutions.Values;

    public void ReplaceOrderedMappings(IReadOnlyList<OrderedPathMapping> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        // ToArray stores a new array, so later changes to the caller's list do not reach the
        // stored mappings.
        _orderedMappings = OrderedPathMappingPolicy
            .NormalizeAndValidate(mappings, nameof(mappings))
            .ToArray();
    }

    /// <summary>
    /// Yields null when MapSourceToTarget finds no matching mapping.
    /// </summary>
    public string? ResolveMappedPath(string sourceRelativePath) =>
        OrderedPathMappingPolicy.MapSourceToTarget(
            sourceRelativePath,
            _orderedMappings)?.MappedPath;

    public void SetManualResolution(string sourceRelativePath, FileFinderCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        string source = OrderedPathMappingPolicy.NormalizeRelativePath(sourceRelativePath);
        string target = OrderedPathMappingPolicy.NormalizeRelativePath(candidate.File.RelativePath);
        // Finder methods outside the three known ones throw instead of being stored.
        FileResolutionMethod method = candidate.Method switch
        {
            FileFinderDiscoveryMethod.Checksum => FileResolutionMethod.ChecksumFinder,
            FileFinderDiscoveryMethod.SimilarName => FileResolutionMethod.SimilarNamesFinder,
            FileFinderDiscoveryMethod.Browse => FileResolutionMethod.Browse,
            _ => throw new ArgumentOutOfRangeException(nameof(candidate), candidate.Method,
                LegacyOperationText.Template(OperationReason.Catalog_SessionFileResolutionState_SetManualResolution_UnknownFinderMethod_Text)),
        };
        // The indexer overwrites any earlier resolution for the same normalized source, so the
        // latest choice wins.
        _manualResolutions[source] = new SessionFileResolution(
            source,
            candidate.File.FileId,
            target,
            method);
    }

    public bool TryGetManualResolution(
        string sourceRelativePath,
        out SessionFileResolution? resolution)
    {
        string source = OrderedPathMappingPolicy.NormalizeRelativePath(sourceRelativePath);
        return _manualResolutions.TryGetValue(source, out resolution);
    }

    public bool RemoveManualResolution(string sourceRelativePath)
    {
        string source = OrderedPathMappingPolicy.NormalizeRelativePath(sourceRelativePath);
        return _manualResolutions.Remove(source);
    }

    public void Clear()
    {
        _orderedMappings = Array.Empty<OrderedPathMapping>();
        _manualResolutions.Clear();
    }
}
