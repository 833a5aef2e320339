/*
 * Decides whether a media file is readable by running external tools in two stages. ValidateAsync
 * records the file's size and UTC write time, then runs ffprobe for a JSON description of
 * container and streams, which TryReadProbe turns into stream records; only audio and video
 * streams that are not attached pictures count as requested. At the quick level the probe alone
 * gives the verdict; otherwise ffmpeg decodes all audio and video to a null output while each
 * stderr line is sorted into allow-listed notice, warning or error. The quick verdict and both
 * decode verdicts pass through Finalize, which rechecks the file against the recorded observation.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Media;

/// <summary>
/// Checks audio and video files with ffprobe and ffmpeg: ffprobe reads the container and its
/// streams, and at the normal level ffmpeg then decodes every audio and video stream to the end.
/// A file whose size or modification time changes during the test gives no verdict.
/// </summary>
public sealed class FfmpegMediaValidator(FfmpegToolSet? tools, SystemMediaProcessRunner runner) : IMediaValidator
{
    /// <summary>
    /// A path is supported only when its extension is in this set; matching ignores case, so
    /// "clip.MKV" matches like "clip.mkv".
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aac", ".ac3", ".aif", ".aiff", ".alac", ".amr", ".ape", ".au", ".dts", ".flac", ".m4a", ".m4b", ".mka", ".mp2", ".mp3",
        ".mpc", ".oga", ".ogg", ".opus", ".ra", ".tta", ".wav", ".wma", ".wv",
        ".3gp", ".asf", ".avi", ".divx", ".dv", ".f4v", ".flv", ".m2ts", ".m2v", ".m4v", ".mkv", ".mov", ".mp4", ".mpeg", ".mpg",
        ".mts", ".mxf", ".ogv", ".rm", ".rmvb", ".ts", ".vob", ".webm", ".wmv",
    };

    /// <summary>Warnings that ffmpeg prints for files that decode correctly.</summary>
    private static readonly string[] AllowListedWarnings =
    [
        "Estimating duration from bitrate",
        "max_analyze_duration",
        "Could not update timestamps for skipped samples",
        "Discarding ID3 tags",
        "Skipping",
        "Guessed Channel Layout",
    ];

    /// <summary>
    /// A null runner fails at construction, while a null tools set is accepted and only makes
    /// GetInfoAsync throw and ValidateAsync return Failed.
    /// </summary>
    private readonly SystemMediaProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private MediaValidatorInfo? _info;

    public string Name => "ffmpeg";

    /// <summary>
    /// Path.GetExtension keeps only the part after the last dot, so "a.tar.mp4" counts as ".mp4"; a
    /// null path becomes an empty string and yields false instead of throwing.
    /// </summary>
    public bool Supports(string path) => MediaExtensions.Contains(Path.GetExtension(path ?? string.Empty));

    public async Task<MediaValidatorInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        if (_info is not null) return _info;
        var pair = tools ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegAndFfprobeMust_Text));
        // The two version checks run one after the other, each limited to 30 seconds, with no line
        // callback because only standard output is read.
        var ffmpeg = await _runner.RunAsync(pair.FfmpegPath, ["-hide_banner", "-version"], TimeSpan.FromSeconds(30), null, cancellationToken).ConfigureAwait(false);
        var ffprobe = await _runner.RunAsync(pair.FfprobePath, ["-hide_banner", "-version"], TimeSpan.FromSeconds(30), null, cancellationToken).ConfigureAwait(false);
        if (ffmpeg.ExitCode != 0 || ffprobe.ExitCode != 0)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_LoadInfoAsync_FfmpegOrFfprobeDid_Text));
        // Each version is the first nonblank line of that tool's output; the info is cached only
        // here, so a failed check leaves nothing cached and the next call runs both tools again.
        return _info = new MediaValidatorInfo(Name, FirstNonEmptyLine(ffmpeg.StandardOutput), FirstNonEmptyLine(ffprobe.StandardOutput), pair.Source);
    }

    public async Task<MediaValidationResult> ValidateAsync(MediaValidationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Taken before any file or tool work, so each result's elapsed time covers the whole
        // validation, including the first version check.
        var started = DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        // Every result is built here from the shared request fields; elapsed time is read when the
        // result is built, and streams, source and version stay null unless a branch passes them.
        MediaValidationResult Result(MediaState state, string format, string diagnostic, IReadOnlyList<MediaStreamValidation>? streams = null, MediaSourceFileObservation? source = null, string? version = null)
            => new(state, request.Level, Name, started, stopwatch.Elapsed, format, diagnostic, version, request.PolicyId, request.PolicyVersion,
                MediaReadArrangement.SeparateFilePass, request.SourceDigest, streams, source);

        if (tools is null)
            return Result(MediaState.Failed, string.Empty, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_TheSelectedFfmpegTools_Text));
        // The size and write time taken here are the reference that Finalize compares against
        // after the tools finish.
        var before = new FileInfo(request.Path);
        if (!before.Exists)
            return Result(MediaState.Failed, string.Empty, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_TheFileWasNot_Text));
        var source = new MediaSourceFileObservation(before.Length, new DateTimeOffset(before.LastWriteTimeUtc, TimeSpan.Zero));
        // A failed version check throws out of ValidateAsync instead of producing a result.
        var info = await GetInfoAsync(cancellationToken).ConfigureAwait(false);

        using var probeErrors = new FfmpegStderrCollector(request.LiveOutput);
        // With -v error only error-level messages reach stderr, while the format and stream
        // description goes to standard output as JSON.
        var probe = await _runner.RunAsync(tools.FfprobePath,
            ["-hide_banner", "-v", "error", "-show_format", "-show_streams", "-of", "json", request.Path],
            request.Timeout, line => probeErrors.Accept(line, "ffprobe"), cancellationToken).ConfigureAwait(false);
        if (probe.TimedOut)
            return Result(MediaState.TimedOut, string.Empty, TimeoutDiagnostic(request.Timeout), version: info.Version);
        // A nonzero exit means ffprobe rejected the file; its collected stderr follows the
        // summary, and no change check is made.
        if (probe.ExitCode != 0)
            return Result(MediaState.Invalid, string.Empty, Join(LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_FfmpegDidNotRecognize_Text), probeErrors.Finish()), source: source, version: info.Version);
        if (!TryReadProbe(probe.StandardOutput, out var format, out var streams))
            return Result(MediaState.Failed, string.Empty, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_FfprobeReturnedAnUnreadable_Text), version: info.Version);
        // Example: a file with one audio stream and one cover-art picture has one requested
        // stream; a file holding only cover art has none and is reported Unsupported with its
        // stream list.
        var requested = streams.Where(static stream => stream.Requested).ToArray();
        if (requested.Length == 0)
            return Result(MediaState.Unsupported, format, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_TheContainerHasNo_Text), streams, source, info.Version);

        // The quick level stops after the probe, handing the streams to Finalize exactly as
        // TryReadProbe read them.
        if (request.Level == MediaValidationLevel.Quick)
            return Finalize(MediaState.Valid, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_FfmpegRecognizedMediaStructure_Text), streams);

        // Every audio and video stream is decoded to the end and thrown away; errors stop nothing,
        // so each one is reported.
        var errors = 0;
        var warnings = 0;
        using var decodeErrors = new FfmpegStderrCollector(request.LiveOutput);
        // -nostdin keeps ffmpeg off the console, the trailing ? makes each map optional so
        // audio-only or video-only files still run, and -f null decodes without writing output.
        // Because -v warning lets only warnings and errors through, any line that is neither
        // allow-listed nor contains "warning" is counted as an error.
        var decode = await _runner.RunAsync(tools.FfmpegPath,
            ["-hide_banner", "-nostdin", "-v", "warning", "-i", request.Path, "-map", "0:a?", "-map", "0:v?", "-f", "null", "-"],
            request.Timeout,
            line =>
            {
                // Allow-listed notices are kept in the diagnostic but change no verdict.
                if (IsAllowListedWarning(line)) { }
                else if (line.Contains("warning", StringComparison.OrdinalIgnoreCase)) warnings++;
                else errors++;
                decodeErrors.Accept(line, "ffmpeg");
            },
            cancellationToken).ConfigureAwait(false);
        if (decode.TimedOut)
            return Result(MediaState.TimedOut, format, TimeoutDiagnostic(request.Timeout), streams, source, info.Version);
        var diagnostic = decodeErrors.Finish();
        // Either signal is enough: a clean exit with a single error line still gives Invalid, and
        // then no stream is marked as having reached its end.
        if (decode.ExitCode != 0 || errors > 0)
            return Finalize(MediaState.Invalid, Join(LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_FfmpegCouldNotDecode_Text), diagnostic),
                streams.Select(static stream => stream with { ReachedEndOfStream = false }).ToArray());
        // On success only requested streams are marked as decoded to the end; attached pictures
        // and subtitle streams stay unmarked.
        var decoded = streams.Select(static stream => stream with { ReachedEndOfStream = stream.Requested }).ToArray();
        // Example: two counted warning lines and no errors give Warning, while a run that printed
        // only allow-listed lines gives Valid.
        return Finalize(warnings > 0 ? MediaState.Warning : MediaState.Valid,
            Join(LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_ValidateAsync_MediaValidation_Text), diagnostic), decoded);

        // The verdict counts only for the bytes that were tested.
        MediaValidationResult Finalize(MediaState state, string text, IReadOnlyList<MediaStreamValidation> tested)
        {
            var after = new FileInfo(request.Path);
            // A missing file or a changed size or write time turns any verdict, even Valid, into
            // Failed; example: 1000 bytes before and 1200 after gives Failed.
            if (!after.Exists || after.Length != source.FileSize || new DateTimeOffset(after.LastWriteTimeUtc, TimeSpan.Zero) != source.LastWriteTimeUtc)
                return Result(MediaState.Failed, format, LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_FinalizeAgainstSource_TheFileChangedDuring_Text), tested, source, info.Version);
            return Result(state, format, text, tested, source, info.Version);
        }
    }

    /// <summary>Whether a warning line is one that ffmpeg prints for files that decode correctly.</summary>
    internal static bool IsAllowListedWarning(string line)
        => AllowListedWarnings.Any(warning => line.Contains(warning, StringComparison.OrdinalIgnoreCase));

    /// <summary>ffprobe's notice about a PGS (Blu-ray bitmap) subtitle stream, which is not tested.</summary>
    internal static bool IsPgsSubtitleDiagnostic(string line)
        => line.Contains("hdmv_pgs_subtitle", StringComparison.OrdinalIgnoreCase) || line.Contains("pgssub", StringComparison.OrdinalIgnoreCase);

    /// <summary>ffprobe's advice to probe further, printed after a PGS subtitle notice.</summary>
    internal static bool IsPgsProbeSizeAdvice(string line)
        => line.Contains("analyzeduration", StringComparison.OrdinalIgnoreCase) && line.Contains("probesize", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The outputs are reset first, so a false return leaves them empty; a missing format or
    /// streams property is not an error and just leaves that part empty.
    /// </summary>
    private static bool TryReadProbe(string json, out string format, out IReadOnlyList<MediaStreamValidation> streams)
    {
        format = string.Empty;
        streams = [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("format", out var container) && container.TryGetProperty("format_name", out var name))
                format = name.GetString() ?? string.Empty;
            var list = new List<MediaStreamValidation>();
            if (root.TryGetProperty("streams", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    var type = Text(item, "codec_type");
                    var attached = item.TryGetProperty("disposition", out var disposition)
                        && disposition.TryGetProperty("attached_pic", out var picture) && picture.GetInt32() == 1;
                    var kind = type switch
                    {
                        "audio" => MediaStreamKind.Audio,
                        "video" => MediaStreamKind.Video,
                        "subtitle" => MediaStreamKind.Subtitle,
                        "attachment" => MediaStreamKind.Attachment,
                        "data" => MediaStreamKind.Data,
                        _ => MediaStreamKind.Unknown,
                    };
                    // Arguments: index, kind, codec, requested flag, a false flag, sample rate,
                    // channels, layout, sample format, width, height, attached. Without an index
                    // the stream's list position is used, so the third stream gets 2. The
                    // is-pattern binds before &&, so requested means audio or video and not
                    // attached.
                    list.Add(new MediaStreamValidation(
                        item.TryGetProperty("index", out var index) ? index.GetInt32() : list.Count,
                        kind,
                        Text(item, "codec_name"),
                        kind is MediaStreamKind.Audio or MediaStreamKind.Video && !attached,
                        false,
                        Number(item, "sample_rate"),
                        Number(item, "channels"),
                        Text(item, "channel_layout") is { Length: > 0 } layout ? layout : null,
                        Text(item, "sample_fmt") is { Length: > 0 } sampleFormat ? sampleFormat : null,
                        Number(item, "width"),
                        Number(item, "height"),
                        attached));
                }
            }

            streams = list;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }

        static string Text(JsonElement element, string property)
            => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

        // Accepts a JSON number or a numeric string parsed with the invariant culture, so 44100
        // and "44100" both give 44100; a missing value or other text gives null.
        static int? Number(JsonElement element, string property)
            => element.TryGetProperty(property, out var value)
                ? value.ValueKind == JsonValueKind.Number ? value.GetInt32()
                : value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null
                : null;
    }

    /// <summary>
    /// The limit is appended in TimeSpan's default form, so five minutes reads "(00:05:00)".
    /// </summary>
    private static string TimeoutDiagnostic(TimeSpan timeout)
        => string.Create(CultureInfo.CurrentCulture, $"{LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_TimeoutDiagnostic_ExceededTheConfiguredTimeout_Text)} ({timeout})");

    /// <summary>
    /// Trimming also strips a trailing '\r', so Windows line endings give the same line; output
    /// with no nonblank line gives the fallback text.
    /// </summary>
    private static string FirstNonEmptyLine(string text)
        => text.Split('\n').Select(static line => line.Trim()).FirstOrDefault(static line => line.Length > 0)
           ?? LegacyOperationText.Template(OperationReason.Media_FfmpegMediaValidator_FirstNonEmptyLine_TheToolReturnedNo_Text);

    private static string Join(string summary, string details) => details.Length == 0 ? summary : summary + Environment.NewLine + details;
}
