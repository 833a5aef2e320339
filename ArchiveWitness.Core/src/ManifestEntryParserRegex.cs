using System.Text.RegularExpressions;

namespace ArchiveWitness.Core;

internal static partial class ManifestEntryParser
{
    // Pattern: 32, 40, 64 or 128 hex characters, whitespace, optional mode-prefix (* or space), then the path
    [GeneratedRegex(
        @"^(?<digest>[0-9A-Fa-f]{32}|[0-9A-Fa-f]{40}|[0-9A-Fa-f]{64}|[0-9A-Fa-f]{128})\s+[* ]?(?<path>.+)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex CoreutilsManifestRegex();

    // BLAKE3, MD5 and SHA digests use the same "ALGO (path) = digest" format.
    [GeneratedRegex(
        @"^(?<algorithm>BLAKE3|MD5|SHA-?1|SHA-?256|SHA-?512)\s*\((?<path>.+)\)\s*=\s*(?<digest>[0-9A-Fa-f]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BsdManifestEntryRegex();

    // Digest, optionally followed by whitespace and the path.
    [GeneratedRegex(@"^(?<digest>[0-9a-fA-F]+)(?:\s+(?<path>.+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex BlakeManifestRegex();
}
