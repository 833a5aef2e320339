/*
 * Holds parsed checksum manifest lines and the parse outcome, which bundles entries, error
 * messages and a flag for unlabelled 64-hex-digit entries.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>One line of a portable checksum manifest.</summary>
public sealed record ChecksumManifestEntry(
    FileDigestAlgorithm Algorithm,
    string Digest,
    string RelativePath,
    int SourceLine,
    string? OriginalRelativePath = null,
    string? ResolutionMethod = null)
{
    public string SourceRelativePath => OriginalRelativePath ?? RelativePath;
    /// <summary>
    /// The comparison ignores letter case, so a path resolved only to a different case does not
    /// count as moved.
    /// </summary>
    public bool WasResolvedToDifferentPath =>
        !string.Equals(SourceRelativePath, RelativePath, StringComparison.OrdinalIgnoreCase);
}

public sealed record ChecksumManifestParseResult(
    IReadOnlyList<ChecksumManifestEntry> Entries,
    IReadOnlyList<string> Errors,
    bool HasUnlabelled64HexEntries);
