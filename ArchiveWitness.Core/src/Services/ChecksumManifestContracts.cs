/*
 * Reads and writes checksum manifests in two line formats: tagged lines such as "SHA256 (path) =
 * hex", and untagged lines such as "hex *path". Parse splits the text into lines and tries each
 * line with TryParseLine, first as tagged and then as untagged. It then normalizes the path and
 * digest and drops repeats per algorithm and case-insensitive path. Bad lines become warnings
 * instead of exceptions. Write emits sorted untagged lines. ReservedWindowsNames is completed by
 * the static constructor, and ValidateManifestSetName checks names against it, including the names
 * that export options pass through Normalize.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArchiveWitness.Core.Services;

public sealed record ChecksumManifestExportOptions(
    IReadOnlyList<FileDigestAlgorithm> Algorithms,
    string ManifestSetName,
    bool AppendUtcDateTime,
    DateTimeOffset TimestampUtc)
{
    /// <summary>
    /// The timestamp is converted to UTC before formatting, so an offset-bearing value yields its
    /// UTC wall-clock time followed by a literal Z. The name is used as stored, so untrimmed input
    /// shows through unless Normalize ran first.
    /// </summary>
    public string EffectiveSetName => AppendUtcDateTime
        ? $"{ManifestSetName}-{TimestampUtc.ToUniversalTime():yyyyMMdd-HHmmss'Z'}"
        : ManifestSetName;

    /// <summary>
    /// Returns a new record via with and leaves this instance untouched. It throws when no defined
    /// algorithm remains.
    /// </summary>
    public ChecksumManifestExportOptions Normalize()
    {
        // A null list counts as empty. Undefined enum values and duplicates are dropped, and the
        // rest is sorted by preference rank; for example, [Sha256, Sha256,
        // (FileDigestAlgorithm)99] becomes [Sha256].
        var algorithms = (Algorithms ?? Array.Empty<FileDigestAlgorithm>())
            .Where(Enum.IsDefined)
            .Distinct()
            .OrderBy(DigestAlgorithmPolicy.AutomaticPreferenceRank)
            .ToArray();
        if (algorithms.Length == 0)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Normalize_SelectAtLeastOne_Text), nameof(Algorithms));
        }

        // A default timestamp is replaced by the current UTC time, and the set name comes back
        // trimmed from ValidateManifestSetName.
        var normalized = this with
        {
            Algorithms = algorithms,
            ManifestSetName = ChecksumManifest.ValidateManifestSetName(ManifestSetName),
            TimestampUtc = TimestampUtc == default
                ? DateTimeOffset.UtcNow
                : TimestampUtc.ToUniversalTime()
        };
        return normalized;
    }
}

public static partial class ChecksumManifest
{
    /// <summary>
    /// Matching ignores case, so "con" and "Con" are both caught.
    /// </summary>
    private static readonly HashSet<string> ReservedWindowsNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL"
    };

    static ChecksumManifest()
    {
        // Range(1, 9) yields 1 through 9, so COM0 and LPT0 are not added.
        foreach (var number in Enumerable.Range(1, 9))
        {
            ReservedWindowsNames.Add($"COM{number}");
            ReservedWindowsNames.Add($"LPT{number}");
        }
    }

    /// <summary>
    /// Checks run in order and the first failure throws ArgumentException. On success the trimmed
    /// name is returned.
    /// </summary>
    public static string ValidateManifestSetName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var trimmed = value.Trim();
        if (trimmed is "." or "..") throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ManifestSetNameCannot_Text), nameof(value));
        // A trailing dot is refused; for example, "backup." fails here.
        if (trimmed.EndsWith('.') || trimmed.EndsWith(' '))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ManifestSetNameCannot_Text_Variant2), nameof(value));
        }
        if (trimmed.IndexOfAny(['/', '\\']) >= 0)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ManifestSetNameCannot_Text_Variant3), nameof(value));
        }

        // Report every distinct bad character in one pass instead of making the user discover them one at a time.
        var invalidCharacters = trimmed
            .Where(character => "<>:\"|?*".IndexOf(character) >= 0)
            .Distinct()
            .ToArray();
        // The suffix argument is "s" only for several characters; for example, "a<b>" reports two
        // characters as "'<' '>'".
        if (invalidCharacters.Length > 0)
        {
            throw new ArgumentException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ManifestSetNameContains_Text),
                    invalidCharacters.Length == 1 ? string.Empty : "s",
                    string.Join(" ", invalidCharacters.Select(character => $"'{character}'"))),
                nameof(value));
        }
        // Trim only removes control characters at the ends, so an inner tab as in "a\tb" is caught
        // here.
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ManifestSetNameCannot_Text_Variant4), nameof(value));
        }

        // Only the part before the first dot is compared, so "nul.txt" and "com1.backup" are
        // refused while "console" passes.
        var deviceName = trimmed.Split('.', 2)[0].ToUpperInvariant();
        if (ReservedWindowsNames.Contains(deviceName)) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_ValidateManifestSetName_ThatManifestSetName_Text), nameof(value));
        return trimmed;
    }

    /// <summary>
    /// Malformed lines never throw; each one adds a warning. ambiguous64HexAlgorithm decides
    /// whether untagged 64-hex digests mean SHA-256 or BLAKE3, and the last result flag reports
    /// that such a line was seen.
    /// </summary>
    public static ChecksumManifestParseResult Parse(
        string text,
        FileDigestAlgorithm? ambiguous64HexAlgorithm = null,
        bool retainConflictingEntries = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        var entries = new List<ChecksumManifestEntry>();
        var warnings = new List<string>();
        var digestsByFile = new Dictionary<(FileDigestAlgorithm Algorithm, string RelativePath), string>();
        var presentedChoice = false;

        // Line numbers count every newline-separated line, including skipped ones, so warnings
        // point at the real source line.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            var lineNumber = index + 1;
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;

            var parsed = TryParseLine(line, lineNumber, ambiguous64HexAlgorithm, out var entry, out var unlabelled64Hex);
            // Only the first untagged 64-hex line sets the flag. The choice warning goes to the
            // front of the list only when that line could not be resolved.
            if (unlabelled64Hex && !presentedChoice)
            {
                presentedChoice = true;
                if (!parsed)
                {
                    warnings.Insert(0, LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Parse_ChooseSha256Or_Text));
                }
            }

            if (!parsed)
            {
                // Unresolved 64-hex lines are covered by the single choice warning instead of one
                // warning per line.
                if (!unlabelled64Hex)
                {
                    warnings.Add(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Parse_LineIsNotA_Text), lineNumber));
                }
                continue;
            }

            string relativePath;
            FileDigestValue digest;
            try
            {
                // Path errors become a warning carrying the line number and the exception message,
                // and the line is skipped.
                relativePath = NormalizeRelativePath(entry!.RelativePath);
            }
            catch (ArgumentException ex)
            {
                warnings.Add(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Parse_Line_Text), lineNumber, ex.Message));
                continue;
            }
            try
            {
                digest = new FileDigestValue(entry.Algorithm, entry.Digest).Normalize();
            }
            catch (FormatException ex)
            {
                warnings.Add(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Parse_Line_Text), lineNumber, ex.Message));
                continue;
            }

            // The path is uppercased, so "Dir/a.txt" and "dir/A.TXT" count as one file for the
            // same algorithm. Different algorithms for one path are kept side by side.
            var key = (digest.Algorithm, relativePath.ToUpperInvariant());
            if (digestsByFile.TryGetValue(key, out var existingDigest))
            {
                // An identical repeat is dropped silently. A conflicting digest is warned about
                // and skipped, unless retaining is requested; then both entries are kept and the
                // dictionary holds the latest digest.
                if (string.Equals(existingDigest, digest.Value, StringComparison.OrdinalIgnoreCase)) continue;
                if (!retainConflictingEntries)
                {
                    warnings.Add(string.Format(
                        CultureInfo.CurrentCulture,
                        LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_Parse_LineTheManifestContains_Text),
                        lineNumber,
                        FormatAlgorithm(digest.Algorithm),
                        relativePath));
                    continue;
                }
            }

            digestsByFile[key] = digest.Value;
            // The stored entry carries the normalized algorithm, digest and path plus its source
            // line.
            entries.Add(entry with
            {
                Algorithm = digest.Algorithm,
                Digest = digest.Value,
                RelativePath = relativePath,
                SourceLine = lineNumber
            });
        }

        return new ChecksumManifestParseResult(entries, warnings, presentedChoice);
    }

    /// <summary>
    /// Sorting uses each entry's path before normalization. Lines carry no algorithm label, so
    /// Parse can read 64-hex digests back only when given the ambiguous algorithm. Empty input
    /// yields just one newline, and an invalid path or digest throws.
    /// </summary>
    public static string Write(IEnumerable<ChecksumManifestEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var lines = entries
            .OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(entry =>
            {
                var normalized = new FileDigestValue(entry.Algorithm, entry.Digest).Normalize();
                var path = NormalizeRelativePath(entry.RelativePath).Replace('\\', '/');
                return $"{normalized.Value} *{path}";
            });
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    public static string GetFileExtension(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Md5 => ".md5",
        FileDigestAlgorithm.Sha1 => ".sha1",
        FileDigestAlgorithm.Sha256 => ".sha256",
        FileDigestAlgorithm.Sha512 => ".sha512",
        FileDigestAlgorithm.Blake3 => ".b3",
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_GetFileExtension_UnknownDigestAlgorithm_Text))
    };

    /// <summary>
    /// Tagged form is tried first, and a tagged match returns before the 64-hex flag can be set.
    /// </summary>
    private static bool TryParseLine(
        string line,
        int lineNumber,
        FileDigestAlgorithm? ambiguous64HexAlgorithm,
        out ChecksumManifestEntry? entry,
        out bool unlabelled64Hex)
    {
        unlabelled64Hex = false;
        var bsd = BsdPattern().Match(line);
        // The regex admits names such as "sha-256", and TryParseAlgorithmName maps them. If the
        // mapping fails, the line falls through to the untagged attempt.
        if (bsd.Success && TryParseAlgorithmName(bsd.Groups["algorithm"].Value, out var algorithm))
        {
            entry = new ChecksumManifestEntry(algorithm, bsd.Groups["digest"].Value, bsd.Groups["path"].Value, lineNumber);
            return true;
        }

        var gnu = GnuPattern().Match(line);
        // The flag is set for any untagged 64-hex match, whether or not inference succeeds below.
        unlabelled64Hex = gnu.Success && gnu.Groups["digest"].Length == 64;
        if (gnu.Success && TryInferAlgorithm(gnu.Groups["digest"].Value.Length, ambiguous64HexAlgorithm, out algorithm))
        {
            entry = new ChecksumManifestEntry(algorithm, gnu.Groups["digest"].Value, gnu.Groups["path"].Value, lineNumber);
            return true;
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// The value is trimmed, surrounding quotes are removed, and '/' becomes the platform
    /// separator. Empty segments are dropped, so "a//b.txt" becomes "a" and "b.txt" joined by one
    /// separator.
    /// </summary>
    private static string NormalizeRelativePath(string value)
    {
        var normalized = value.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized)) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_NormalizeRelativePath_ChecksumPathsMustBe_Text));
        var parts = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // The length check catches input made only of separators; any "." or ".." segment is
        // refused.
        if (parts.Any(part => part is "." or "..") || parts.Length == 0)
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_NormalizeRelativePath_ChecksumPathsCannotContain_Text));
        }
        if (parts.Any(part => part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestContracts_NormalizeRelativePath_ChecksumPathsContainCharacters_Text));
        }
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    private static bool TryInferAlgorithm(int digestLength, FileDigestAlgorithm? ambiguous64HexAlgorithm, out FileDigestAlgorithm algorithm)
    {
        // The expected hex lengths are 32 for MD5, 40 for SHA-1 and 128 for SHA-512. A length of
        // 64 resolves only when the ambiguous choice is SHA-256 or BLAKE3, so passing Md5 there
        // leaves it unresolved.
        FileDigestAlgorithm? inferred = digestLength switch
        {
            32 => FileDigestAlgorithm.Md5,
            40 => FileDigestAlgorithm.Sha1,
            64 when ambiguous64HexAlgorithm is FileDigestAlgorithm.Sha256 or FileDigestAlgorithm.Blake3 => ambiguous64HexAlgorithm.Value,
            128 => FileDigestAlgorithm.Sha512,
            _ => null
        };
        // On failure the out value is the enum default, so callers must test the return value.
        algorithm = inferred.GetValueOrDefault();
        return inferred.HasValue;
    }

    private static bool TryParseAlgorithmName(string value, out FileDigestAlgorithm algorithm)
    {
        // Hyphens are removed and the name is uppercased, so "sha-256" and "SHA256" match alike.
        FileDigestAlgorithm? parsed = value.Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant() switch
        {
            "MD5" => FileDigestAlgorithm.Md5,
            "SHA1" => FileDigestAlgorithm.Sha1,
            "SHA256" => FileDigestAlgorithm.Sha256,
            "SHA512" => FileDigestAlgorithm.Sha512,
            "BLAKE3" => FileDigestAlgorithm.Blake3,
            _ => null
        };
        algorithm = parsed.GetValueOrDefault();
        return parsed.HasValue;
    }

    /// <summary>
    /// Unknown values fall back to the enum member name instead of throwing.
    /// </summary>
    public static string FormatAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Md5 => "MD5",
        FileDigestAlgorithm.Sha1 => "SHA-1",
        FileDigestAlgorithm.Sha256 => "SHA-256",
        FileDigestAlgorithm.Sha512 => "SHA-512",
        FileDigestAlgorithm.Blake3 => "BLAKE3",
        _ => algorithm.ToString()
    };

    /// <summary>
    /// Matching ignores case. The path group is greedy, so it runs to the last ")" that is followed
    /// by "=" and hex, which lets paths contain parentheses. Digest length is not limited here.
    /// </summary>
    [GeneratedRegex(@"^(?<algorithm>BLAKE3|MD5|SHA-?1|SHA-?256|SHA-?512)\s*\((?<path>.+)\)\s*=\s*(?<digest>[0-9A-Fa-f]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BsdPattern();

    /// <summary>
    /// Only 32-, 40-, 64- or 128-hex digests match, followed by whitespace and an optional '*' or
    /// space before the path; for example, 40 hex characters then " *dir/file" parse as SHA-1.
    /// </summary>
    [GeneratedRegex(@"^(?<digest>[0-9A-Fa-f]{32}|[0-9A-Fa-f]{40}|[0-9A-Fa-f]{64}|[0-9A-Fa-f]{128})\s+[* ]?(?<path>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex GnuPattern();
}
