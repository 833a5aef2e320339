/*
 * Assigns a fixed-width display label to each raw FFmpeg/FLAC output line, and finds, strips or
 * rewrites FFmpeg's native bracketed level marker. Prefix checks tool markers first, then the
 * native level from TryFindNativeLevel, then progress keys via IsProgress, then known message text
 * after RemoveContextPrefix drops the level and one context bracket. Anything else falls back to
 * Warning. When labelling a sequence of lines, callers pass each result back in as previousPrefix
 * so repetition lines can inherit it.
 */
namespace ArchiveWitness.Infrastructure.Media;

/// <summary>
/// Presentation labels for FFmpeg diagnostics. These labels never replace the native
/// <c>[info]</c>, <c>[warning]</c>, or <c>[error]</c> diagnostic itself; a row can preserve both the native
/// severity and one presentation description.
/// </summary>
public static class FfmpegDiagnosticLabels
{
    /// <summary>
    /// All five labels are eleven characters including the trailing space, so labelled rows line
    /// up.
    /// </summary>
    public const string Progress = "[PROGRESS] ";
    public const string Informational = "[INFO    ] ";
    public const string Warning = "[WARNING ] ";
    public const string Error = "[ERROR   ] ";
    /// <summary>
    /// Prefix never derives this label from a line itself; it comes back only when a caller passes
    /// it as previousPrefix for a repetition line.
    /// </summary>
    public const string Unsupported = "[NONMEDIA] ";

    /// <summary>
    /// Returns the display-only label for one line of raw FFmpeg/FLAC evidence. Repetition markers receive the same
    /// label as the diagnostic they follow. Progress is not compared against warning/error wording.
    /// </summary>
    public static string Prefix(string raw, string? previousPrefix = null)
    {
        var line = raw.Trim();
        if (line.StartsWith("[FFmpeg repeat]", StringComparison.Ordinal)
            || line.StartsWith("[FFmpeg log condensed]", StringComparison.Ordinal))
        {
            return Informational;
        }
        if (line.StartsWith("[FFmpeg diagnostic limit]", StringComparison.Ordinal))
        {
            return Warning;
        }
        if (line.StartsWith("Last message repeated ", StringComparison.Ordinal))
        {
            // A repeat line carries no level of its own, so it takes the previous row's label,
            // compared by string value. A null or unrecognised previousPrefix falls back to
            // Warning; for example, a repeat on the first row becomes Warning.
            return previousPrefix is Progress or Informational or Warning or Error or Unsupported
                ? previousPrefix
                : Warning;
        }

        // The native level outranks every later check, so "[warning] frame=10" is labelled Warning
        // even though IsProgress would accept it. Levels such as info or debug do not return here
        // and go on to the text checks.
        var level = NativeLevel(line);
        if (level is "error" or "fatal" or "panic")
        {
            return Error;
        }
        if (level == "warning")
        {
            return Warning;
        }
        if (IsProgress(line))
        {
            return Progress;
        }
        if (line.StartsWith("Starting ffprobe ", StringComparison.Ordinal)
            || line.StartsWith("Starting full decode ", StringComparison.Ordinal)
            || line.StartsWith("Starting FLAC ", StringComparison.Ordinal))
        {
            return Informational;
        }

        var withoutContext = RemoveContextPrefix(line);
        // These are prefix or exact, case-sensitive matches; an extra suffix on the equality cases
        // sends the line on to the error search and then to Warning.
        if (withoutContext.StartsWith("FLAC frame CRC checks were clean and the decoded-audio MD5 matched STREAMINFO", StringComparison.Ordinal)
            || withoutContext.StartsWith("FLAC decoded-audio MD5 matched STREAMINFO", StringComparison.Ordinal)
            || withoutContext == "Estimating duration from bitrate, this may be inaccurate"
            || withoutContext == "Guessed Channel Layout: mono"
            || withoutContext == "Guessed Channel Layout: stereo"
            || withoutContext == "Detected creation time before 1970, parsing as unix timestamp.")
        {
            return Informational;
        }
        // Reached only when no native error or warning marker was found, so these catch decoder
        // failures reported at other levels or with no marker; matching is anywhere in the text
        // and ignores case.
        if (withoutContext.Contains("Error processing packet in decoder", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Error submitting packet to decoder", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Decoding error:", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Error while decoding MPEG audio frame", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("decode_frame() failed", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Task finished with error code:", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Terminating thread with return code", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("CRC error", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("invalid frame header", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("invalid sync code", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("invalid residual", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("invalid rice order", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Header missing", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Packet corrupt", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("corrupt input packet", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("switching bps mid-stream is not supported", StringComparison.OrdinalIgnoreCase)
            || withoutContext.Contains("Invalid bit allocation index", StringComparison.OrdinalIgnoreCase))
        {
            return Error;
        }

        // For example, "[info] foo" has level info, is not progress, reduces to "foo" and matches
        // nothing, so it is labelled Warning.
        return Warning;
    }

    /// <summary>Returns only typed FFmpeg <c>-progress pipe:1</c>/done evidence, never diagnostic text.</summary>
    public static bool IsProgress(string raw)
    {
        // The native level and one context bracket are removed first, so "[info]
        // out_time=00:00:01.00" still yields the key out_time.
        var text = RemoveContextPrefix(raw.TrimStart());
        var separator = text.IndexOf('=');
        if (separator < 1)
        {
            return false;
        }
        var key = text[..separator].Trim();
        // Keys match exactly and case-sensitively; the stream_ rule accepts any key shaped like
        // stream_0_0_q.
        return key is "frame" or "speed" or "fps" or "bitrate" or "total_size" or "dup_frames" or "out_time_us"
                   or "out_time_ms" or "drop_frames" or "out_time" or "progress"
               || (key.StartsWith("stream_", StringComparison.Ordinal) && key.EndsWith("_q", StringComparison.Ordinal));
    }

    /// <summary>Removes FFmpeg's own native <c>[info]</c>, <c>[warning]</c>, or <c>[error]</c> prefix.</summary>
    public static string StripNativeLevel(string line)
    {
        if (!TryFindNativeLevel(line, out var start, out var end))
        {
            return line;
        }
        // Context before the marker is kept and whitespace after it dropped, e.g. "[flac @ ctx]
        // [warning] bad" becomes "[flac @ ctx] bad".
        return line[..start] + line[(end + 1)..].TrimStart();
    }

    /// <summary>
    /// Returns FFmpeg's native level when the line exposes it, including level markers nested behind
    /// AVClass/AVOptions context brackets.
    /// </summary>
    public static string? NativeLevel(string line)
    {
        return TryFindNativeLevel(line, out var start, out var end) ? line[(start + 1)..end] : null;
    }

    internal static string AnnotateAllowListedWarning(string line)
    {
        // Only an exact native "warning" marker is rewritten, and only when the validator
        // allow-lists the whole line; other lines pass through untouched.
        if (!TryFindNativeLevel(line, out var start, out var end)
            || !line.AsSpan(start + 1, end - start - 1).SequenceEqual("warning")
            || !FfmpegMediaValidator.IsAllowListedWarning(line))
        {
            return line;
        }

        // The replacement text is not a recognised level marker, so later calls no longer treat
        // this bracket as a native warning.
        return line[..start] + "[warning (allow-listed)]" + line[(end + 1)..];
    }

    internal static string AnnotateOutsideTestScope(string line)
    {
        if (!TryFindNativeLevel(line, out var start, out var end)
            || !line.AsSpan(start + 1, end - start - 1).SequenceEqual("warning"))
        {
            return line;
        }

        // Same rewrite as the allow-listed case, but applied to every native warning without
        // consulting the validator.
        return line[..start] + "[warning (outside test scope)]" + line[(end + 1)..];
    }

    private static bool TryFindNativeLevel(string line, out int start, out int end)
    {
        start = end = -1;

        var index = 0;
        // Scans at most six leading bracket groups, each starting right after the previous group
        // and its whitespace, so a bracket later in the message text is never taken as the level.
        for (var group = 0; group < 6 && index < line.Length && line[index] == '['; group++)
        {
            var close = line.IndexOf(']', index + 1);
            if (close < 0)
            {
                break;
            }

            var marker = line[(index + 1)..close];
            // The marker is compared before the whitespace test, so "[info]text" is still found.
            if (marker is "warning" or "verbose" or "error" or "fatal" or "panic" or "debug" or "trace" or "info")
            {
                start = index;
                end = close;
                return true;
            }

            index = close + 1;
            // A group followed directly by text or by the end of the line stops the scan, e.g.
            // "[a]b [warning]" yields no level.
            if (index >= line.Length || !char.IsWhiteSpace(line[index]))
            {
                break;
            }
            while (index < line.Length && char.IsWhiteSpace(line[index]))
            {
                index++;
            }
        }
        return false;
    }

    internal static string RemoveContextPrefix(string line)
    {
        line = StripNativeLevel(line);
        var close = line.IndexOf(']');
        // Only the first ']' counts: "[flac @ ctx] [error] CRC error" becomes "[flac @ ctx] CRC
        // error" after stripping, then "CRC error".
        return line.StartsWith("[", StringComparison.Ordinal) && close >= 0 ? line[(close + 1)..].TrimStart() : line;
    }
}
