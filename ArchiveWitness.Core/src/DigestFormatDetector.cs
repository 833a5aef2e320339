using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArchiveWitness.Core;

/// <summary>
/// Detects the checksum/manifest format from the first non-empty line of a digest file,
/// falling back to structural analysis when no prefix matches.
/// </summary>
public static partial class DigestFormatDetector
{
    /// <summary>
    /// Returns the detected format for the first non-empty line of <paramref name="firstLine"/>.
    /// </summary>
    public static DigestFormat DetectFormat(string firstLine)
    {
        // Leading whitespace is ignored for every check below, so an indented first line is
        // classified the same as an unindented one.
        var trimmed = firstLine.TrimStart();
        if (trimmed.StartsWith("BLAKE3 (", StringComparison.Ordinal)) { return DigestFormat.BlakeFormat; }
        if (trimmed.StartsWith("MD5 (", StringComparison.Ordinal)) { return DigestFormat.BsdFormat; }
        if (DigestFormatDetector.SHA1ParenRegex().IsMatch(trimmed)) { return DigestFormat.BsdFormat; }
        // SFV is tested before the coreutils fallback because an SFV line also has two or more
        // tokens and would otherwise be classified as coreutils.
        if (DigestFormatDetector.LooksLikeSfv(trimmed)) { return DigestFormat.Sfv; }

        // A null separator array splits on any whitespace. For "abc123  file.bin" this gives two
        // parts, which is enough for coreutils.
        var parts = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) { return DigestFormat.Unknown; }

        var token = parts[0];
        // A first token made only of punctuation, such as "--", yields Unknown, but any letter or
        // digit is enough to pass here.
        if (!token.Any(char.IsLetterOrDigit)) { return DigestFormat.Unknown; }
        return DigestFormat.CoreutilsFormat;
    }

    /// <summary>
    /// True if the line is an SFV comment, or if its final space-delimited token is an 8-character hex CRC32
    /// preceded by a filename.
    /// </summary>
    private static bool LooksLikeSfv(string trimmedLine)
    {
        if (trimmedLine.StartsWith('#')) { return true; }

        var lastSpace = trimmedLine.LastIndexOf(' ');
        if (lastSpace < 0) { return false; }
        var lastToken = trimmedLine[(lastSpace + 1)..];
        // For "file.bin 1A2B3C4D" the last token has 8 hex characters, so the line counts as SFV.
        return lastToken.Length == 8 && lastToken.All(Uri.IsHexDigit);
    }

    // BSD SHA-1 format: "SHA-1(path) = digest" — no capture groups needed.
    [GeneratedRegex(@"^SHA-?1\s*\(.+\)\s*=\s*[0-9A-Fa-f]+$", RegexOptions.IgnoreCase)]
    private static partial Regex SHA1ParenRegex();
}
