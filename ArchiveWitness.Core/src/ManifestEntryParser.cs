/*
 * Parses one manifest line by sending it to the regex parser for its format; each parser returns
 * null when its regex fails, and otherwise builds a ParsedManifestEntry from the named digest and
 * path groups. The coreutils parser infers the algorithm from the digest length, the BSD parser
 * reads it from the leading tag, and the Blake parser always reports BLAKE3.
 */
using System;
using System.Text.RegularExpressions;

namespace ArchiveWitness.Core;

internal static partial class ManifestEntryParser
{
    /// <summary>
    /// Sfv, Unknown and any other format fall to the null arm, so callers cannot tell them apart
    /// from a line that failed to match.
    /// </summary>
    public static ParsedManifestEntry? ParseEntry(DigestFormat format, string line)
    {
        // Returns null when the line does not match the expected pattern for the format.
        return format switch
        {
            DigestFormat.CoreutilsFormat => TryParseCoreutils(line),
            DigestFormat.BlakeFormat     => TryParseBlake(line),

            DigestFormat.BsdFormat       => TryParseBsd(line),

            _                     => null
        };
    }

    /// <summary>
    /// Parses a coreutils-style line: digest, whitespace, optional mode prefix (<c>*</c> or space), then the path.
    /// The algorithm is inferred from the digest length.
    /// </summary>
    private static ParsedManifestEntry? TryParseCoreutils(string line)
    {
        var match = CoreutilsManifestRegex().Match(line);
        if (!match.Success) return null;

        // The regex admits only 32, 40, 64 or 128 hex characters, so the throwing arm is not
        // reached from here; a 64-character digest yields SHA256.
        var type = DetectAlgorithmType(match.Groups["digest"].Value);
        return new ParsedManifestEntry(type, match.Groups["digest"].Value, match.Groups["path"].Value);
    }

    private static ParsedManifestEntry? TryParseBlake(string line)
    {
        var match = BlakeManifestRegex().Match(line);
        if (!match.Success) return null;

        // The path group is optional, so a bare digest line gives an empty path.
        return new ParsedManifestEntry(HashAlgorithmType.BLAKE3, match.Groups["digest"].Value.Trim(),
            match.Groups["path"].Value.Trim());
    }

    private static ParsedManifestEntry? TryParseBsd(string line)
    {
        var match = BsdManifestEntryRegex().Match(line);
        if (!match.Success) return null;

        return new ParsedManifestEntry(ParseAlgorithmTag(match.Groups["algorithm"].Value),
            match.Groups["digest"].Value, match.Groups["path"].Value);
    }

    private static HashAlgorithmType DetectAlgorithmType(string digest) => digest.Length switch
    {
        32 => HashAlgorithmType.MD5,
        40 => HashAlgorithmType.SHA1,
        64 => HashAlgorithmType.SHA256,
        128 => HashAlgorithmType.SHA512,
        _ => throw new InvalidOperationException($"Unknown digest length {digest.Length} for SHA-family digest.")
    };

    /// <summary>
    /// Upper-casing and dropping hyphens maps "sha-256" to "SHA256"; the BSD regex already limits
    /// tags to these five.
    /// </summary>
    private static HashAlgorithmType ParseAlgorithmTag(string tag) => tag.ToUpperInvariant().Replace("-", "") switch
    {
        "BLAKE3" => HashAlgorithmType.BLAKE3,
        "MD5"    => HashAlgorithmType.MD5,
        "SHA1"   => HashAlgorithmType.SHA1,
        "SHA256" => HashAlgorithmType.SHA256,
        "SHA512" => HashAlgorithmType.SHA512,
        _        => throw new InvalidOperationException($"Unrecognized digest tag '{tag}'.")
    };
}
