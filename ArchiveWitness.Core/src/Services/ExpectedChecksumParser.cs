/*
 * Turns the text of a checksum sidecar into expected digest values, one line at a time. Parse
 * trims each line and skips blank and comment lines. It then hands each remaining line to
 * TryExtract, which tries the BSD form, then an algorithm-labeled form, then a bare digest with an
 * optional path. Each accepted line has its path normalized by NormalizeSidecarPath and its digest
 * normalized. Each rejected line becomes a numbered notice. A bare 64-digit digest without a
 * Sha256 or Blake3 context is not an error but sets a flag so the caller can choose the algorithm.
 */
using System.Text.RegularExpressions;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Parsers for supported Hex checksum file forms. Same-digest-size algorithms remain unresolved
/// until the caller supplies supported evidence; unsupported lines are reported without recovery.
/// </summary>
public static partial class ExpectedChecksumParser
{
    public static ExpectedChecksumParseResult Parse(
        string text,
        FileDigestAlgorithm? algorithmContext = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var values = new List<ExpectedChecksumValue>();
        var errors = new List<OperationNotice>();
        var ambiguous64 = false;
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            // Line numbers in notices are 1-based positions in this split, so blank and comment
            // lines still count toward them.
            var lineNumber = index + 1;
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }
            // A false result with pending64 set means a 64-digit bare digest whose algorithm can't
            // be chosen; such lines are left out of Values and get no per-line notice.
            if (!TryExtract(line, algorithmContext, out var algorithm, out var digest, out var path, out var pending64))
            {
                if (pending64)
                {
                    ambiguous64 = true;
                }
                else
                {
                    errors.Add(new OperationNotice(
                        OperationReason.Checksums_AdHocVerificationService_Parse_LineIsNotSupported_Text,
                        [lineNumber]));
                }
                continue;
            }
            // Path or digest normalization can throw FormatException or ArgumentException; that
            // becomes a notice with the line number and message, so one bad line doesn't stop the
            // rest.
            try
            {
                var normalizedPath = path is null ? null : NormalizeSidecarPath(path);
                var value = new FileDigestValue(algorithm, digest).Normalize();
                values.Add(new ExpectedChecksumValue(value, normalizedPath, lineNumber));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                errors.Add(new OperationNotice(
                    OperationReason.Checksums_AdHocVerificationService_Parse_Line_Text,
                    [lineNumber, ex.Message]));
            }
        }
        // The generic no-evidence notice is added only when nothing was accepted, rejected or
        // deferred, for example when the input holds only comments.
        if (values.Count == 0 && errors.Count == 0 && !ambiguous64)
        {
            errors.Add((OperationNotice)OperationReason
                .Checksums_AdHocVerificationService_Parse_NoSupportedChecksumEvidence_Text);
        }
        return new ExpectedChecksumParseResult(values, errors, ambiguous64);
    }

    /// <summary>
    /// sha256sum-compatible sidecars identify a role, not an algorithm. Callers with filename
    /// evidence may opt into this convenience.
    /// </summary>
    public static FileDigestAlgorithm? InferAlgorithmFromSidecarExtension(string extension) =>
        extension.Trim().ToLowerInvariant() switch
        {
            ".md5" => FileDigestAlgorithm.Md5,
            ".sha1" => FileDigestAlgorithm.Sha1,
            ".sha256" => FileDigestAlgorithm.Sha256,
            ".sha512" => FileDigestAlgorithm.Sha512,
            ".b3" or ".blake3" => FileDigestAlgorithm.Blake3,
            _ => null,
        };

    private static bool TryExtract(
        string line,
        FileDigestAlgorithm? context,
        out FileDigestAlgorithm algorithm,
        out string digest,
        out string? path,
        out bool ambiguous)
    {
        // The forms are tried in a fixed order: the BSD form with its parenthesized path first,
        // then an algorithm name with a digest and no path, then a bare digest.
        var bsd = BsdExpectedPattern().Match(line);
        if (bsd.Success && TryParseAlgorithm(bsd.Groups["algorithm"].Value, out algorithm))
        {
            // For the BSD and labeled forms the digest length is not checked here, so any hex run
            // goes on to normalization.
            digest = bsd.Groups["digest"].Value;
            path = bsd.Groups["path"].Value;
            ambiguous = false;
            return true;
        }

        var labeled = LabeledExpectedPattern().Match(line);
        if (labeled.Success && TryParseAlgorithm(labeled.Groups["algorithm"].Value, out algorithm))
        {
            digest = labeled.Groups["digest"].Value;
            path = null;
            ambiguous = false;
            return true;
        }

        var plain = PlainExpectedPattern().Match(line);
        if (!plain.Success)
        {
            algorithm = FileDigestAlgorithm.Sha256; digest = string.Empty; path = null; ambiguous = false; return false;
        }
        digest = plain.Groups["digest"].Value;
        // A leading '*' is the binary-mode marker of sha256sum-style output and is dropped, so
        // '*disk.img' becomes 'disk.img'.
        path = plain.Groups["path"].Success ? plain.Groups["path"].Value.Trim().TrimStart('*') : null;
        // For example, a 64-digit digest with a null or Md5 context is ambiguous, while a Sha256
        // or Blake3 context resolves it; 32, 40 and 128 digits ignore the context.
        ambiguous = digest.Length == 64 && (context is not FileDigestAlgorithm.Sha256 and not FileDigestAlgorithm.Blake3);
        // Lengths other than 32, 40, 64 and 128 fall to Sha256 just to fill the out value; the
        // return below is false for them, so Parse reports the line as unsupported.
        algorithm = digest.Length switch
        {
            32 => FileDigestAlgorithm.Md5,
            40 => FileDigestAlgorithm.Sha1,
            64 when !ambiguous => context!.Value,
            128 => FileDigestAlgorithm.Sha512,
            _ => FileDigestAlgorithm.Sha256,
        };
        return !ambiguous && digest.Length is 32 or 40 or 64 or 128;
    }

    private static bool TryParseAlgorithm(string value, out FileDigestAlgorithm algorithm)
    {
        // Dashes are removed and case is folded so that 'sha-256' and 'SHA256' map alike; an
        // unknown name yields -1, which the IsDefined check turns into false.
        algorithm = value.Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant() switch
        {
            "MD5" => FileDigestAlgorithm.Md5,
            "SHA1" => FileDigestAlgorithm.Sha1,
            "SHA256" => FileDigestAlgorithm.Sha256,
            "SHA512" => FileDigestAlgorithm.Sha512,
            "BLAKE3" => FileDigestAlgorithm.Blake3,
            _ => (FileDigestAlgorithm)(-1),
        };
        return Enum.IsDefined(algorithm);
    }

    /// <summary>
    /// Accept traditional sha256sum/md5sum relative paths.
    /// Absolute and traversal forms are rejected before any storage path is built.
    /// </summary>
    private static string NormalizeSidecarPath(string value)
    {
        // Surrounding quotes are dropped and backslashes become slashes, so a quoted Windows-style
        // path like dir\a.iso becomes dir/a.iso before the checks.
        var candidate = value.Trim().Trim('"').Replace('\\', '/');
        // Rejects empty paths, paths rooted at '/', and paths starting with a drive letter such as
        // 'C:'.
        if (candidate.Length == 0 || candidate[0] == '/' || (candidate.Length > 1 && char.IsLetter(candidate[0]) && candidate[1] == ':'))
        {
            throw new ArgumentException(
                LegacyOperationText.Template(
                    OperationReason.Checksums_AdHocVerificationService_NormalizeSidecarPath_ChecksumPathsMustBe_Text,
                    false));
        }
        // Empty segments are removed, so 'a//b' is rebuilt as 'a/b'; any '.' or '..' segment
        // rejects the whole path.
        var parts = candidate.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(part => part is "." or ".."))
        {
            throw new ArgumentException(
                LegacyOperationText.Template(
                    OperationReason.Checksums_AdHocVerificationService_NormalizeSidecarPath_ChecksumPathsCannotContain_Text,
                    false));
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Matches the BSD form, such as 'SHA256 (file.iso) = &lt;hex&gt;'; the algorithm name is
    /// case-insensitive and may contain a dash.
    /// </summary>
    [GeneratedRegex(@"^(?<algorithm>MD5|SHA-?1|SHA-?256|SHA-?512|BLAKE3)\s*\((?<path>[^)]+)\)\s*=\s*(?<digest>[0-9a-fA-F]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BsdExpectedPattern();

    /// <summary>
    /// Matches the labeled form: an algorithm name, an optional ':' or '=', then the digest, with
    /// no path.
    /// </summary>
    [GeneratedRegex(@"^(?<algorithm>MD5|SHA-?1|SHA-?256|SHA-?512|BLAKE3)\s*[:=]?\s*(?<digest>[0-9a-fA-F]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LabeledExpectedPattern();

    /// <summary>
    /// Matches the bare form: a hex run, optionally followed by whitespace and the rest of the line
    /// taken as a path.
    /// </summary>
    [GeneratedRegex(@"^(?<digest>[0-9a-fA-F]+)(?:\s+(?<path>.+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainExpectedPattern();
}
