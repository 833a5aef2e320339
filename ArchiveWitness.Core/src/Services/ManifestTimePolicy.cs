/*
 * Picks and parses the timestamp that a manifest is dated by. ManifestTimeChoices holds the
 * candidate times for one file, and Resolve returns the time for the requested source together
 * with the source actually used. ManifestTimePolicy finds candidates in two places: lines in the
 * file text that look like labelled comments, and date stamps inside a filename. Both searches
 * parse through TryParse, which returns UTC, and both give a result only when exactly one distinct
 * instant is found. TryParseCustom adds a culture-aware fallback for typed input, and SourceLabel
 * turns a source into display text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArchiveWitness.Core.Services;

public sealed record ManifestTimeChoices(DateTimeOffset? StatedUtc, DateTimeOffset? FilenameUtc, DateTimeOffset ModifiedUtc, DateTimeOffset CreatedUtc)
{
    public (DateTimeOffset Utc, ManifestTimeSource Source) Resolve(ManifestTimeSelection selection)
    {
        // Automatic prefers a time stated in the file, then one from the filename, then the modified
        // time; Created is only used when chosen explicitly.
        ManifestTimeSource source = selection.Source != ManifestTimeSource.Automatic ? selection.Source : StatedUtc is not null ? ManifestTimeSource.StatedInFile : FilenameUtc is not null ? ManifestTimeSource.Filename : ManifestTimeSource.Modified;
        // Custom reads the selection's own time, not a field of this record, and any unlisted
        // source maps to null.
        DateTimeOffset? value = source switch
        {
            ManifestTimeSource.StatedInFile => StatedUtc, ManifestTimeSource.Filename => FilenameUtc,
            ManifestTimeSource.Modified => ModifiedUtc, ManifestTimeSource.Created => CreatedUtc,
            ManifestTimeSource.Custom => selection.CustomTimeUtc, _ => null
        };
        // Only an explicit choice can fail here, such as StatedInFile while StatedUtc is null, or
        // Custom with no CustomTimeUtc. Automatic always ends at the non-nullable Modified time,
        // so it never throws.
        if (value is null) { throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_Resolve_TheSelectedTimeIs_Text, false)); }
        // The resolved source is returned so that callers learn which field Automatic chose.
        return (value.Value.ToUniversalTime(), source);
    }
}

public static partial class ManifestTimePolicy
{
    public static DateTimeOffset? DetectStatedTime(string text)
    {
        var authoritative = new List<DateTimeOffset>(); var general = new List<DateTimeOffset>();
        foreach (Match match in Metadata().Matches(text))
        {
            // Values that fail to parse are skipped silently and do not make the result ambiguous.
            if (TryParse(match.Groups["value"].Value, out var time))
            {
                (Regex.IsMatch(match.Groups["label"].Value, "check|observ|verif|hash", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? authoritative : general).Add(time);
            }
        }
        // If any authoritative label parsed, general labels are ignored entirely. Distinct merges
        // equal instants, so repeating the same checked time still counts as one.
        var candidates = (authoritative.Count > 0 ? authoritative : general).Distinct().ToArray();
        // Two different times in the winning group give null rather than either one.
        return candidates.Length == 1 ? candidates[0] : null;
    }

    public static DateTimeOffset? DetectFilenameTime(string filename)
    {
        var candidates = new List<DateTimeOffset>();
        // Every stamp in the name is tried, for example a compact yyyyMMdd-HHmmss form and an ISO
        // date form.
        foreach (Match match in FilenameStamp().Matches(filename)) { if (TryParse(match.Value, out var time)) { candidates.Add(time); } }
        var unique = candidates.Distinct().ToArray();
        // A filename holding two differing stamps yields null.
        return unique.Length == 1 ? unique[0] : null;
    }

    public static bool TryParse(string text, out DateTimeOffset time)
    {
        var candidate = text.Trim();
        // Input without an ISO-style date or leading eight digits is rejected before any parsing,
        // so a bare time of day never parses.
        if (!Regex.IsMatch(candidate, @"\d{4}-\d{2}-\d{2}|^\d{8}", RegexOptions.CultureInvariant)) { time = default; return false; }
        // DateTimeOffset.TryParse requires a numeric UTC offset, but explicit
        // UTC is not asserting a different timezone. Preserve the instant and
        // handle the documentation alias deliberately instead of adding a
        // speculative local zone.
        if (candidate.EndsWith(" UTC", StringComparison.OrdinalIgnoreCase)) { candidate = candidate[..^4] + "Z"; }
        // Formats without a trailing Z are read as local time and then converted to UTC.
        var exactFormats = new[] { "yyyyMMdd-HHmmss'Z'", "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd_HHmmss'Z'", "yyyyMMdd-HHmmss", "yyyyMMdd'T'HHmmss", "yyyyMMdd_HHmmss", "yyyyMMdd" };
        // Format precedence is part of the operator contract: exact spelling
        // wins over the general parser.
        if (DateTimeOffset.TryParseExact(candidate, exactFormats, CultureInfo.InvariantCulture, candidate.EndsWith('Z') ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal, out time)) { time = time.ToUniversalTime(); return true; }
        var decorated = SeparatedStamp().Match(candidate);
        if (decorated.Success)
        {
            // The general parser does not accept hyphens between hour, minute and second, so a
            // form like date_HH-mm-ss becomes dateTHH:mm:ss with its zone kept.
            candidate = $"{decorated.Groups["date"].Value}T{decorated.Groups["hour"].Value}:{decorated.Groups["minute"].Value}:{decorated.Groups["second"].Value}" + decorated.Groups["zone"].Value;
        }
        // Text without an offset is read as local time, just as with the exact formats.
        if (DateTimeOffset.TryParse(candidate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out time)) { time = time.ToUniversalTime(); return true; }
        return false;
    }

    /// <summary>
    /// Parses a manually typed timestamp. Missing wall-clock components are midnight.
    /// </summary>
    public static bool TryParseCustom(string text, out DateTimeOffset time)
    {
        if (TryParse(text, out time)) { return true; }

        // The fallback is reached only if the text contains a standalone four-digit run, most
        // likely a year.
        if (!Regex.IsMatch(text, @"\b\d{4}\b", RegexOptions.CultureInvariant)) { return false; }
        // Current culture is tried before invariant culture, so a locale's day and month order
        // wins where the two differ.
        if (!DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var local)
            && !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out local)) { return false; }

        time = local.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Automatic and any unlisted source return an empty string.
    /// </summary>
    public static string SourceLabel(ManifestTimeSource source) => source switch { ManifestTimeSource.StatedInFile => LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_SourceLabel_StatedExplicitlyInFile_Text, false), ManifestTimeSource.Filename => LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_SourceLabel_ObtainedFromFilename_Text, false), ManifestTimeSource.Modified => LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_SourceLabel_ObtainedFromFileModified_Text, false), ManifestTimeSource.Created => LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_SourceLabel_ObtainedFromFileCreated_Text, false), ManifestTimeSource.Custom => LegacyOperationText.Template(OperationReason.Comparison_ManifestTimePolicy_SourceLabel_CustomTime_Text, false), _ => "" };
    /// <summary>
    /// Matches a whole line starting with # or ;, an optional "last", a key word, an optional
    /// suffix such as "at" or "utc", then : or = and the value.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*[#;][ \t]*(?<label>(?:(?:last[ \t]+)?(?:checked|observed|verified|hashed|generated|created|timestamp|date|time))(?:[ \t]+(?:at|on|time|date|utc))?)[ \t]*[:=][ \t]*(?<value>[^\r\n]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline)] private static partial Regex Metadata();
    /// <summary>
    /// The lookarounds stop a stamp from matching inside a longer run of digits.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\d{8}[-_T]\d{6}Z?|\d{4}-\d{2}-\d{2}(?:[T_ ]\d{2}[-:]\d{2}[-:]\d{2}(?:Z|[+-]\d{2}:?\d{2})?)?)(?!\d)", RegexOptions.CultureInvariant)] private static partial Regex FilenameStamp();
    [GeneratedRegex(@"^(?<date>\d{4}-\d{2}-\d{2})[T_ ](?<hour>\d{2})-(?<minute>\d{2})-(?<second>\d{2})(?<zone>Z|[+-]\d{2}:?\d{2})?$", RegexOptions.CultureInvariant)] private static partial Regex SeparatedStamp();
}
