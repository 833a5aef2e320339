/*
 * Parses FFmpeg progress key=value lines into a field dictionary and, at each progress=continue or
 * progress=end marker, turns the collected block into one status line for the publish callback,
 * then clears the block. Lines are only processed when the file size given at construction meets
 * the large-file threshold. High-water marks for time position and frame count last across blocks,
 * so readings that go backwards add no progress part. Exceptions thrown by the callback are
 * swallowed.
 */
using System.Globalization;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Media;

// Accumulates FFmpeg's machine-readable `-progress` key=value protocol and emits one compact
// status snapshot per `progress=continue/end` instruction.
internal sealed class FfmpegProgressAccumulator
{
    // Progress is only reported for files of at least this size.
    internal const long LargeFileBytes = 1_073_741_824;

    private readonly string _stage;
    private readonly Action<string> _publish;
    private readonly double? _durationSeconds;
    private readonly long? _totalFrames;
    private readonly Dictionary<string, string> _fields;
    private readonly bool _eligible;
    /// <summary>
    /// Highest accepted out_time in seconds, starting at 0; later positions must reach at least
    /// this value.
    /// </summary>
    private double _lastReliablePosition;
    private double _lastReliableFrame;
    /// <summary>
    /// Set once a snapshot has been published, so an end snapshot is only sent after earlier
    /// updates.
    /// </summary>
    private bool _publishedLiveUpdate;

    public FfmpegProgressAccumulator(string stage, Action<string> publish,
        double? durationSeconds = null, long? totalFrames = null, long fileSizeBytes = 0)
    {
        _stage = stage;
        _publish = publish;
        _durationSeconds = durationSeconds;
        _totalFrames = totalFrames;
        _fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // The fileSizeBytes default of 0 never meets the threshold, so callers that omit the size
        // get no updates.
        _eligible = fileSizeBytes >= LargeFileBytes;
    }

    internal void Observe(string line)
    {
        if (!_eligible || !FfmpegDiagnosticLabels.IsProgress(line))
            return;
        int separator = line.IndexOf('=');
        // Rejects lines without '=' (-1) and lines with an empty key (0).
        if (separator <= 0)
            return;
        string key = line[..separator].Trim();
        string value = line[(separator + 1)..].Trim();
        if (key != "progress")
        {
            _fields[key] = value;
            return;
        }
        // Any other progress value drops the partial block without publishing it.
        if (value is not ("continue" or "end"))
        {
            _fields.Clear();
            return;
        }
        // Formatting has to run before the fields are cleared, because it reads them.
        var snapshot = FormatSnapshot(value == "end");
        _fields.Clear();
        // A run whose first snapshot comes at end publishes nothing, so short jobs do not produce
        // a lone finishing line.
        if (snapshot is not null && (value != "end" || _publishedLiveUpdate))
        {
            _publishedLiveUpdate = true;
            try
            {
                _publish?.Invoke(snapshot);
            }
            catch
            {
            }
        }
    }

    private string? FormatSnapshot(bool finalSnapshot)
    {
        var parts = new List<string>();
        // Frame counts of 0 and 1 are treated as unknown.
        bool frameValid = TryPositiveNumber("frame", out var frame) && frame > 1;
        if (frameValid)
            parts.Add(string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Media_FfmpegProgressAccumulator_FormatSnapshot_Frames_Text, false), frame.ToString("N0", CultureInfo.InvariantCulture)));
        if (TryPositiveNumber("fps", out var fps) && fps >= 0.1)
            parts.Add(string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Media_FfmpegProgressAccumulator_FormatSnapshot_Fps_Text, false), fps.ToString("0.#", CultureInfo.InvariantCulture)));
        var representativePosition = false;
        // The position must be at least 0.5 s and no more than 2% plus 2 s past a known duration;
        // for example, a 100 s duration accepts up to 104 s.
        if (_fields.TryGetValue("out_time", out var outTime) &&
            TimeSpan.TryParse(outTime, CultureInfo.InvariantCulture, out var position) &&
            position.TotalSeconds >= 0.5 &&
            (_durationSeconds is null || position.TotalSeconds <= _durationSeconds.Value * 1.02 + 2))
        {
            // Positions that move backwards are ignored.
            if (position.TotalSeconds >= _lastReliablePosition)
            {
                double seconds = position.TotalSeconds;
                // A repeated position leaves this false, which lets the frame-based fallback below
                // supply the leading part.
                representativePosition = seconds > _lastReliablePosition ||
                                         _lastReliablePosition == 0;
                if (representativePosition)
                {
                    _lastReliablePosition = seconds;
                    var positionText = FormatTime(position);
                    if (_durationSeconds is > 0)
                    {
                        positionText += " / " + FormatTime(TimeSpan.FromSeconds(_durationSeconds.Value));
                        // The ratio is capped at 99.9; for example, 30 s of 120 s gives "(25%)".
                        double ratio = Math.Min(99.9, seconds / _durationSeconds.Value * 100);
                        if (ratio >= 0.1)
                            positionText += " (" + ratio.ToString("0.#", CultureInfo.InvariantCulture) + "%)";
                    }
                    parts.Insert(0, positionText);
                }
            }
        }
        // The frame-based percentage is used only when no new time position was accepted; for
        // example, frame 1500 of 6000 gives 25%, and frames more than 5% past the total are
        // ignored.
        if (!representativePosition && frameValid &&
            _totalFrames is > 1 && frame >= _lastReliableFrame && frame <= _totalFrames.Value * 1.05)
        {
            _lastReliableFrame = frame;
            double ratio = Math.Min(99.9, 100.0 * frame / _totalFrames.Value);
            if (ratio >= 0.1)
                parts.Insert(0, string.Format(CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegProgressAccumulator_FormatSnapshot_OfFrames_Text, false),
                    ratio.ToString("0.#", CultureInfo.InvariantCulture),
                    _totalFrames.Value.ToString("N0", CultureInfo.InvariantCulture)));
        }
        // Speed such as "1.5x" is appended only alongside a fresh time position, and only when the
        // parsed value lies between 0.01 and 10000.
        if (representativePosition && _fields.TryGetValue("speed", out var speed) && speed.EndsWith('x'))
        {
            var numeric = speed[..^1].Trim();
            if (double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out var multiplier) &&
                double.IsFinite(multiplier) && multiplier >= 0.01 && multiplier <= 10000)
                parts.Add(multiplier.ToString("0.#", CultureInfo.InvariantCulture) + "x");
        }
        // Returning null makes Observe skip publishing, but the fields are still cleared.
        if (parts.Count == 0)
            return null;
        var snapshot = _stage + ": " + string.Join(" • ", parts);
        return finalSnapshot ? snapshot + LegacyOperationText.Template(OperationReason.Media_FfmpegProgressAccumulator_FormatSnapshot_Finishing_Text, false) : snapshot;
    }

    private bool TryPositiveNumber(string key, out double result)
    {
        result = 0;
        // Negative, NaN and infinite values fail the check, as do values that cannot be parsed.
        return _fields.TryGetValue(key, out var raw) &&
               double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
               double.IsFinite(result) && result >= 0;
    }

    /// <summary>
    /// Hours are shown only from one hour upward; for example, 75 s becomes "1:15" and 3725 s
    /// becomes "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan time) => time.TotalHours >= 1
        ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
}
