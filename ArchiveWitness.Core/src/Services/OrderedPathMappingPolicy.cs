namespace ArchiveWitness.Core.Services;

/// <summary>
/// Pairs the paths of two sides through ordered mappings. A pattern is a plain path (one file),
/// "folder/*" (the files directly in that folder; a root "*" is the root files) or "folder/**"
/// (every file under that folder; a root "**" is the whole archive). Both sides of a mapping use
/// the same kind of pattern. Mappings are tried in ordinal order and the first whose pattern
/// matches a path wins. Paths compare without regard to case and use '/' separators.
/// </summary>
public static class OrderedPathMappingPolicy
{
    private const string WholeArchive = "**";

    private enum PatternKind
    {
        Exact,
        DirectFiles,
        Descendants
    }

    /// <summary>
    /// Folder holds the folder a wildcard pattern applies to ("" for the archive root), or the
    /// whole path of an exact pattern.
    /// </summary>
    private readonly record struct ParsedPattern(PatternKind Kind, string Folder);

    /// <summary>
    /// Turns backslashes into '/', drops surrounding whitespace, leading, trailing and repeated
    /// separators, so "\a\\b\" becomes "a/b". An empty path stays empty (the archive root).
    /// Rooted paths and "." or ".." segments are refused.
    /// </summary>
    public static string NormalizeRelativePath(string path)
    {
        var text = (path ?? string.Empty).Trim().Replace('\\', '/');
        if (text.StartsWith("//", StringComparison.Ordinal) || text.Length >= 2 && text[1] == ':')
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeRelativePath_MappedPathsMustBe_Text, false), nameof(path));
        }

        var segments = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(static segment => segment is "." or ".."))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeRelativePath_MappedPathsCannotContain_Text, false), nameof(path));
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// True for the whole-archive pattern "**" (with any surrounding separators); never throws, so
    /// editors can ask while the text is still being typed.
    /// </summary>
    public static bool IsArchiveRootPattern(string pattern) =>
        string.Equals((pattern ?? string.Empty).Trim().Replace('\\', '/').Trim('/'), WholeArchive, StringComparison.Ordinal);

    /// <summary>
    /// Checks every mapping and returns them normalized and sorted by ordinal: each needs an id, a
    /// unique non-negative ordinal, two valid patterns of the same kind, and a source and target
    /// pair that no other mapping repeats; a whole-archive to whole-archive fallback must come
    /// last, because nothing after it could ever match.
    /// </summary>
    public static IReadOnlyList<OrderedPathMapping> NormalizeAndValidate(
        IReadOnlyList<OrderedPathMapping> mappings,
        string parameterName = "mappings")
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var ordinals = new HashSet<int>();
        var pairs = new HashSet<(string Source, string Target)>(PairComparer.Instance);
        var normalized = new List<OrderedPathMapping>(mappings.Count);
        foreach (var mapping in mappings.OrderBy(static mapping => mapping?.Ordinal ?? -1))
        {
            if (mapping is null || mapping.Id == Guid.Empty)
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeAndValidate_EveryOrderedPathMapping_Text, false), parameterName);
            }

            if (mapping.Ordinal < 0 || !ordinals.Add(mapping.Ordinal))
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeAndValidate_MappingOrdinalsMustBe_Text, false), parameterName);
            }

            var source = NormalizeRelativePath(mapping.SourcePrefix);
            var target = NormalizeRelativePath(mapping.TargetPrefix);
            if (ParsePattern(source).Kind != ParsePattern(target).Kind)
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeAndValidate_BothSidesOfA_Text, false), parameterName);
            }

            if (!pairs.Add((source, target)))
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeAndValidate_TheSameSourceTo_Text, false), parameterName);
            }

            normalized.Add(mapping with { SourcePrefix = source, TargetPrefix = target });
        }

        for (var index = 0; index < normalized.Count - 1; index++)
        {
            if (normalized[index].SourcePrefix == WholeArchive && normalized[index].TargetPrefix == WholeArchive)
            {
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeAndValidate_TheWholeArchiveTo_Text, false), parameterName);
            }
        }

        return normalized;
    }

    /// <summary>
    /// True when two mappings share a source pattern or a target pattern, so one path can have
    /// several counterparts and <see cref="Resolve"/> needs the paths of both sides to choose.
    /// </summary>
    public static bool HasSharedPatterns(IReadOnlyList<OrderedPathMapping> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return mappings.Any(mapping =>
            !sources.Add(NormalizeRelativePath(mapping.SourcePrefix)) |
            !targets.Add(NormalizeRelativePath(mapping.TargetPrefix)));
    }

    /// <summary>
    /// The first mapping, by ordinal, whose pattern on the path's own side matches it: the source
    /// side, or the target side when <paramref name="reverse"/> is set. The match carries the part
    /// of the path the pattern leaves open and the counterpart path on the other side; null when no
    /// mapping covers the path.
    /// </summary>
    public static OrderedPathMappingMatch? ProjectToRelativeKey(
        string relativePath,
        IReadOnlyList<OrderedPathMapping> mappings,
        bool reverse)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var path = NormalizeRelativePath(relativePath);
        foreach (var mapping in mappings.OrderBy(static mapping => mapping.Ordinal))
        {
            if (TryProject(path, mapping, reverse) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Projects a source path to its target path through the first matching mapping.
    /// </summary>
    public static OrderedPathMappingMatch? MapSourceToTarget(
        string sourceRelativePath,
        IReadOnlyList<OrderedPathMapping> mappings) =>
        ProjectToRelativeKey(sourceRelativePath, mappings, false);

    /// <summary>
    /// Like <see cref="ProjectToRelativeKey"/>, but where several mappings share the first
    /// matching pattern, the one whose counterpart exists among
    /// <paramref name="counterpartPaths"/> is chosen. Two or more existing counterparts make the
    /// result ambiguous, and so does another path of <paramref name="ownPaths"/> that a mapping
    /// sharing the counterpart pattern projects onto the same counterpart. Without a match the
    /// resolution holds no match.
    /// </summary>
    public static OrderedPathMappingResolution Resolve(
        string relativePath,
        IReadOnlyList<OrderedPathMapping> mappings,
        bool reverse,
        IReadOnlySet<string>? ownPaths,
        IReadOnlySet<string>? counterpartPaths)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var path = NormalizeRelativePath(relativePath);
        var ordered = mappings.OrderBy(static mapping => mapping.Ordinal).ToArray();
        var first = ordered.FirstOrDefault(mapping => TryProject(path, mapping, reverse) is not null);
        if (first is null)
        {
            return new OrderedPathMappingResolution(null, false, null);
        }

        var ownPattern = NormalizeRelativePath(Own(first, reverse));
        var candidates = ordered
            .Where(mapping => string.Equals(NormalizeRelativePath(Own(mapping, reverse)), ownPattern, StringComparison.OrdinalIgnoreCase))
            .Select(mapping => TryProject(path, mapping, reverse)!)
            .ToArray();
        var chosen = candidates[0];
        if (counterpartPaths is not null)
        {
            var existing = candidates.Where(candidate => counterpartPaths.Contains(candidate.MappedPath)).ToArray();
            if (existing.Length > 1)
            {
                return new OrderedPathMappingResolution(existing[0], true, existing.Select(static candidate => candidate.MappedPath).ToArray());
            }

            if (existing.Length == 1)
            {
                chosen = existing[0];
            }
        }

        if (ownPaths is not null)
        {
            var chosenMapping = ordered.First(mapping => mapping.Id == chosen.MappingId && mapping.Ordinal == chosen.MappingOrdinal);
            var counterpartPattern = NormalizeRelativePath(Own(chosenMapping, !reverse));
            var competing = ordered
                .Where(mapping => string.Equals(NormalizeRelativePath(Own(mapping, !reverse)), counterpartPattern, StringComparison.OrdinalIgnoreCase))
                .Select(mapping => TryProject(chosen.MappedPath, mapping, !reverse)?.MappedPath)
                .Any(other => other is not null &&
                    !string.Equals(other, path, StringComparison.OrdinalIgnoreCase) &&
                    ownPaths.Contains(other));
            if (competing)
            {
                return new OrderedPathMappingResolution(chosen, true, [chosen.MappedPath]);
            }
        }

        return new OrderedPathMappingResolution(chosen, false, null);
    }

    /// <summary>
    /// Fills a pattern with the part of a path that a mapping leaves open, e.g. "Photos/**" with
    /// "2020/a.jpg" gives "Photos/2020/a.jpg".
    /// </summary>
    public static string Combine(string pattern, string suffix) =>
        ApplyPattern(ParsePattern(NormalizeRelativePath(pattern)), NormalizeRelativePath(suffix));

    private static string Own(OrderedPathMapping mapping, bool reverse) =>
        reverse ? mapping.TargetPrefix : mapping.SourcePrefix;

    private static OrderedPathMappingMatch? TryProject(string normalizedPath, OrderedPathMapping mapping, bool reverse)
    {
        var own = ParsePattern(NormalizeRelativePath(Own(mapping, reverse)));
        if (!TryMatch(own, normalizedPath, out var key))
        {
            return null;
        }

        var other = ParsePattern(NormalizeRelativePath(Own(mapping, !reverse)));
        return new OrderedPathMappingMatch(mapping.Id, mapping.Ordinal, key, ApplyPattern(other, key));
    }

    private static ParsedPattern ParsePattern(string normalizedPattern)
    {
        if (normalizedPattern.Length == 0)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_ParsePattern_MappingPathsCannotBe_Text, false));
        }

        var segments = normalizedPattern.Split('/');
        var last = segments[^1];
        var kind = last switch
        {
            WholeArchive => PatternKind.Descendants,
            "*" => PatternKind.DirectFiles,
            _ => PatternKind.Exact
        };
        var folderSegments = kind == PatternKind.Exact ? segments : segments[..^1];
        if (folderSegments.Any(static segment => segment.Contains('*')))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_NormalizeRelativePath_WildcardsAreAllowedOnly_Text, false));
        }

        return new ParsedPattern(kind, string.Join('/', folderSegments));
    }

    private static bool TryMatch(ParsedPattern pattern, string path, out string key)
    {
        key = string.Empty;
        if (pattern.Kind == PatternKind.Exact)
        {
            return string.Equals(pattern.Folder, path, StringComparison.OrdinalIgnoreCase);
        }

        string remainder;
        if (pattern.Folder.Length == 0)
        {
            remainder = path;
        }
        else if (path.Length > pattern.Folder.Length + 1 &&
                 path[pattern.Folder.Length] == '/' &&
                 path.StartsWith(pattern.Folder, StringComparison.OrdinalIgnoreCase))
        {
            remainder = path[(pattern.Folder.Length + 1)..];
        }
        else
        {
            return false;
        }

        if (remainder.Length == 0 || pattern.Kind == PatternKind.DirectFiles && remainder.Contains('/'))
        {
            return false;
        }

        key = remainder;
        return true;
    }

    private static string ApplyPattern(ParsedPattern pattern, string key)
    {
        switch (pattern.Kind)
        {
            case PatternKind.Exact:
                if (key.Length != 0)
                {
                    throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_ApplyPattern_AnExactMappingCannot_Text, false), nameof(key));
                }

                return pattern.Folder;
            case PatternKind.DirectFiles when key.Contains('/'):
                throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_OrderedPathMappingPolicy_ApplyPattern_AMappingCanCarry_Text, false), nameof(key));
            default:
                return pattern.Folder.Length == 0 ? key
                    : key.Length == 0 ? pattern.Folder
                    : pattern.Folder + "/" + key;
        }
    }

    private sealed class PairComparer : IEqualityComparer<(string Source, string Target)>
    {
        public static PairComparer Instance { get; } = new();

        public bool Equals((string Source, string Target) x, (string Source, string Target) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Source, y.Source) &&
            StringComparer.OrdinalIgnoreCase.Equals(x.Target, y.Target);

        public int GetHashCode((string Source, string Target) value) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.Source),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.Target));
    }
}
