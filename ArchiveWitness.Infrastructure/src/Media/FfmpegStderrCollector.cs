/*
 * Condenses a stream of ffmpeg and ffprobe stderr lines into a diagnostic log held to a 10 KiB
 * budget. Accept normalizes each line into a family key by collapsing decoder addresses and
 * timestamp numbers. The first line of each family is written at once if the streaming head has
 * room, held for Finish in a deferred head, or kept in a small tail; later duplicates and native
 * repeat notices only raise counters. Finish flushes the deferred head, then spends the remaining
 * budget on repeat summaries, tail samples and an omission marker. Dispose runs Finish.
 */
using ArchiveWitness.Core.Services;
using System.Text;
using System.Text.RegularExpressions;
namespace ArchiveWitness.Infrastructure.Media;
/// <summary>Bounds raw diagnostics by folding repeated lines into counted families within a byte budget.</summary>
internal sealed class FfmpegStderrCollector : IDisposable
{
    /// <summary>Maximum UTF-8 bytes for complete diagnostic lines.</summary>
    internal const int DiagnosticBudgetBytes = 10 * 1024;
    /// <summary>
    /// Bytes of first samples written immediately; together with DeferredHeadBytes and
    /// MarkerReserveBytes this fixes how little is left for summaries and tail samples.
    /// </summary>
    private const int StreamingHeadBytes = 6 * 1024;
    private const int DeferredHeadBytes = 3 * 1024;
    /// <summary>
    /// Once this many families exist, new keys no longer become families and are kept only as tail
    /// entries with no family.
    /// </summary>
    private const int MaximumFamilies = 128;
    /// <summary>
    /// The tail holds at most this many entries; RetainTail evicts one to make room.
    /// </summary>
    private const int MaximumTailFamilies = 15;
    /// <summary>
    /// Per-sample cap applied by Sample; a longer sample is cut and counted in _oversizedSamples.
    /// </summary>
    private const int MaximumSampleBytes = 480;
    /// <summary>
    /// Bytes withheld from the summary and tail budget in Finish so the omission marker still has
    /// room.
    /// </summary>
    private const int MarkerReserveBytes = 450;
    /// <summary>
    /// Matches bracketed decoder contexts of the form [name @ 0x...]; Accept replaces them so lines
    /// that differ only in address share one family.
    /// </summary>
    private static readonly Regex ContextAddress = new(
        @"\[(?<name>[^\]\r\n]{1,96}) @ (?<address>(?:0x)?[a-fA-F0-9]{7,16})\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits a timestamp discontinuity line into its fixed text and its two numbers, so the
    /// numbers leave the family key and are kept as latest values.
    /// </summary>
    private static readonly Regex TimestampDiscontinuity = new(
        @"^(?<head>.*?timestamp discontinuity \(stream id=\d+\):)\s*(?<left>[+-]?\d+),\s*new offset=\s*(?<right>[+-]?\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NonMonotonicDts = new(
        @"^(?<head>.*?Application provided invalid, non monotonically increasing dts to muxer in stream \d+:)\s*(?<left>[+-]?\d+)\s*>=\s*(?<right>[+-]?\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Native repeat notice; its count is credited to the previous family or tail entry instead of
    /// creating a family.
    /// </summary>
    private static readonly Regex FfmpegRepeat = new(
        @"^\s*Last message repeated (?<count>\d+) times\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly Action<string>? _logOutput;
    private readonly Action<string>? _rawObserver;
    /// <summary>
    /// One Family per normalized key, compared ordinally; it never grows beyond MaximumFamilies
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Family> _families;
    /// <summary>
    /// Bounded overflow list kept in insertion order, which both eviction and Finish rely on.
    /// </summary>
    private readonly List<TailSample> _tail;
    private readonly List<PendingSample> _pendingHead;
    private readonly StringBuilder _captured;
    /// <summary>
    /// Target for a following repeat notice; cleared by progress lines, upload advice and any line
    /// that lands in a tail entry instead.
    /// </summary>
    private Family? _previousFamily;
    private TailSample? _previousOverflowTail;
    /// <summary>
    /// True only right after an ffprobe PGS subtitle diagnostic, so that the next probe-size advice
    /// line is tagged the same way.
    /// </summary>
    private bool _previousPgsNotice;
    /// <summary>
    /// UTF-8 bytes, newlines included, of everything appended so far; Finish budgets against it.
    /// </summary>
    private int _writtenBytes;
    private int _headBytes;
    private int _pendingBytes;
    /// <summary>
    /// Counts lines from evicted family-less tail entries, each entry adding one plus its repeats.
    /// </summary>
    private long _untrackedLines;
    private long _unattributedNativeRepeats;
    private long _suppressedUploadAdvice;
    private long _oversizedSamples;
    private bool _finished;
    /// <summary>
    /// First exception from the raw observer; later lines skip the observer and Finish rethrows it
    /// wrapped.
    /// </summary>
    private Exception? _rawObserverFailure;

    public FfmpegStderrCollector(Action<string>? logOutput, Action<string>? rawObserver = null)
    {
        _logOutput = logOutput;
        _rawObserver = rawObserver;
        _families = new(StringComparer.Ordinal);
        _tail = [];
        _pendingHead = [];
        _captured = new();
    }

    internal void Accept(string line, string? source = null)
    {
        // Every line, progress lines included, reaches the raw observer before any filtering;
        // after the observer first throws, it is not called again.
        if (_rawObserverFailure is null)
        {
            try { _rawObserver?.Invoke(line); }
            catch (Exception ex) { _rawObserverFailure = ex; }
        }
        // Progress lines are dropped and break the repeat chain, so a repeat notice after one is
        // counted as unattributed.
        if (FfmpegDiagnosticLabels.IsProgress(line))
        {
            _previousFamily = null;
            _previousOverflowTail = null;
            _previousPgsNotice = false;
            return;
        }
        // The native level prefix is stripped first so the repeat pattern can anchor at the start
        // of the message.
        var repeat = FfmpegRepeat.Match(FfmpegDiagnosticLabels.StripNativeLevel(line));
        // A count of zero, or one too large for long, fails this test and the line is handled as
        // an ordinary diagnostic.
        if (repeat.Success && long.TryParse(repeat.Groups["count"].Value, out var repeatCount) && repeatCount > 0)
        {
            if (_previousFamily is not null)
            {
                _previousFamily.AddRepeats(repeatCount);
            }
            else if (_previousOverflowTail is not null)
            {
                _previousOverflowTail.AddRepeats(repeatCount);
            }
            else
            {
                _unattributedNativeRepeats = SaturatingAdd(_unattributedNativeRepeats, repeatCount);
            }
            return;
        }
        // Sample-upload advice is only counted; Finish reports the total in a single summary line.
        if (IsSampleUploadAdvice(line))
        {
            _suppressedUploadAdvice = SaturatingAdd(_suppressedUploadAdvice, 1);
            _previousFamily = null;
            _previousOverflowTail = null;
            _previousPgsNotice = false;
            return;
        }
        // The sample keeps the real addresses and values; only the key derived below is
        // normalized.
        var sourceSample = FormatForAudit(line, source);
        var collapsed = ContextAddress.Replace(sourceSample, match => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Accept_Decoder_Text, true),
            match.Groups["name"].Value));
        // Example: a discontinuity line ending in "-12345, new offset= 678" is keyed on its head
        // plus a fixed template, and -12345 and 678 become LatestValues, so the same line with
        // other numbers joins that family.
        string? timestampDetail = null;
        if (collapsed.Contains("timestamp discontinuity (stream id=", StringComparison.Ordinal)
            && TimestampDiscontinuity.Match(collapsed) is { Success: true } timestamp)
        {
            timestampDetail = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Accept_Offset_latestValues, true),
                timestamp.Groups["left"].Value, timestamp.Groups["right"].Value);
            collapsed = timestamp.Groups["head"].Value + LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Accept_TimestampNewOffsetOffset_Text, true);
        }
        else if (collapsed.Contains("non monotonically increasing dts to muxer in stream ", StringComparison.Ordinal)
            && NonMonotonicDts.Match(collapsed) is { Success: true } dts)
        {
            timestampDetail = dts.Groups["left"].Value + " >= " + dts.Groups["right"].Value;
            collapsed = dts.Groups["head"].Value + LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Accept_DtsDts_Text, true);
        }
        // Keys longer than 2048 chars are replaced by a SHA-256 hex digest, which caps the memory
        // the dictionary keys use.
        var key = collapsed.Length <= 2048 ? collapsed : "sha256:" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(collapsed)));
        // A known key only adds a repeat; no new sample is written, but the latest timestamp
        // values and any change of decoder address are recorded.
        if (_families.TryGetValue(key, out var existing))
        {
            existing.AddRepeats(1);
            if (timestampDetail is not null)
            {
                existing.LatestValues = timestampDetail;
            }
            var match = ContextAddress.Match(line);
            // The address is taken from the raw line; a family first seen without an address never
            // flags differing contexts.
            if (match.Success && existing.Address.Length > 0
                && !string.Equals(match.Groups["address"].Value, existing.Address, StringComparison.OrdinalIgnoreCase))
            {
                existing.DifferentContexts = true;
            }
            _previousFamily = existing;
            _previousOverflowTail = null;
            return;
        }
        // Looked up before Sample so that a repeated oversized line is not counted again in
        // _oversizedSamples.
        if (_families.Count >= MaximumFamilies
            && _tail.FirstOrDefault(item => item.Key == key) is { } existingTail)
        {
            existingTail.AddRepeats(1);
            _previousFamily = null;
            _previousOverflowTail = existingTail;
            return;
        }
        var sample = Sample(sourceSample);
        // With the family cap reached, the line lives only in the tail and its later repeats are
        // counted there.
        if (_families.Count >= MaximumFamilies)
        {
            _previousFamily = null;
            _previousOverflowTail = RetainTail(key, sample, null);
            return;
        }
        var declaredContext = ContextAddress.Match(line);
        var family = new Family(sample,
            declaredContext.Success ? declaredContext.Groups["address"].Value : string.Empty,
            timestampDetail);
        _families.Add(key, family);
        _previousFamily = family;
        _previousOverflowTail = null;
        // A new family's first sample goes to the streaming head if it fits, where it is written
        // and logged now; otherwise to the deferred head, written at Finish; otherwise to the
        // tail, where it may be dropped.
        var lineBytes = LineBytes(sample);
        if (_headBytes + lineBytes <= StreamingHeadBytes)
        {
            Append(sample);
            _headBytes += lineBytes;
            family.SampleLogged = true;
        }
        else if (_pendingBytes + lineBytes <= DeferredHeadBytes)
        {
            _pendingHead.Add(new(sample, family));
            _pendingBytes += lineBytes;
        }
        else
        {
            // The tail entry carries the family, so repeats stay on the family and Finish
            // summarizes them there.
            RetainTail(key, sample, family);
        }
    }

    /// <summary>
    /// Returns the line unchanged when no source is given; otherwise prefixes "source: " and
    /// annotates ffprobe PGS notices or allow-listed warnings. Every branch updates
    /// _previousPgsNotice, so only advice that directly follows a PGS diagnostic gets tagged.
    /// </summary>
    private string FormatForAudit(string raw, string? source)
    {
        if (source is null)
        {
            _previousPgsNotice = false;
            return raw;
        }
        string body;
        if (string.Equals(source, "ffprobe", StringComparison.Ordinal) && FfmpegMediaValidator.IsPgsSubtitleDiagnostic(raw))
        {
            body = FfmpegDiagnosticLabels.AnnotateOutsideTestScope(raw);
            _previousPgsNotice = true;
        }
        else if (string.Equals(source, "ffprobe", StringComparison.Ordinal) && _previousPgsNotice
            && FfmpegMediaValidator.IsPgsProbeSizeAdvice(raw))
        {
            body = LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_FormatForAudit_OutsideTestScope_Text, true) + raw;
            _previousPgsNotice = false;
        }
        else
        {
            body = FfmpegDiagnosticLabels.AnnotateAllowListedWarning(raw);
            _previousPgsNotice = false;
        }
        return source + ": " + body;
    }

    /// <summary>
    /// Reuses any existing entry for the key, adding a repeat only when the entry has no family,
    /// since families count their own repeats. When the tail is full it evicts the oldest non-error
    /// entry, or the oldest entry if all are errors. An evicted family-less entry adds one plus its
    /// repeats to _untrackedLines; a family-backed one is still counted through its family.
    /// </summary>
    private TailSample RetainTail(string key, string sample, Family? family)
    {
        if (_tail.FirstOrDefault(entry => entry.Key == key) is { } existing)
        {
            if (family is null) existing.AddRepeats(1);
            return existing;
        }
        if (_tail.Count == MaximumTailFamilies)
        {
            var evictableIndex = _tail.FindIndex(item => !item.IsError);
            if (evictableIndex < 0)
            {
                evictableIndex = 0;
            }
            var evicted = _tail[evictableIndex];
            // Keeps a later repeat notice from crediting an entry that has left the tail.
            if (ReferenceEquals(_previousOverflowTail, evicted))
            {
                _previousOverflowTail = null;
            }
            if (evicted.Family is null)
            {
                _untrackedLines = SaturatingAdd(_untrackedLines, SaturatingAdd(1, evicted.AdditionalCount));
            }
            _tail.RemoveAt(evictableIndex);
        }
        var exemplar = new TailSample(key, sample, family);
        _tail.Add(exemplar);
        return exemplar;
    }

    /// <summary>
    /// Only the first call builds the output; later calls return the same text and do not rethrow
    /// the observer failure.
    /// </summary>
    internal string Finish()
    {
        if (_finished) { return _captured.ToString(); }
        _finished = true;
        // Deferred samples are appended without a budget check; the two head limits already keep
        // them inside the total.
        foreach (var pending in _pendingHead)
        {
            Append(pending.Sample);
            pending.Family.SampleLogged = true;
        }
        // Example: a full streaming head (6144) plus a full deferred head (3072) leaves 10240 -
        // 9216 - 450 = 574 bytes for summaries and tail samples.
        var headerBudget = DiagnosticBudgetBytes - _writtenBytes - MarkerReserveBytes;
        var headers = new List<string>();
        var omittedFamilies = new List<string>();
        var omittedHeaders = 0;
        // Summaries are scheduled in priority order; one that no longer fits is skipped and
        // counted in omittedHeaders, while smaller later ones may still fit.
        if (_suppressedUploadAdvice > 0
            && !TrySchedule(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_SuppressedRepetitiveFfmpegSample_summary, true),
                    _suppressedUploadAdvice),
                headers,
                ref headerBudget)) { omittedHeaders++; }
        if (_unattributedNativeRepeats > 0
            && !TrySchedule(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_UnattributedNativeFfmpegRepeat_summary, true),
                    _unattributedNativeRepeats),
                headers,
                ref headerBudget)) { omittedHeaders++; }
        // Families with the most repeats are summarized first; families never repeated get no
        // summary.
        foreach (var family in _families.Values.OrderByDescending(item => item.AdditionalCount))
        {
            if (family.AdditionalCount == 0) continue;
            var item = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text, true),
                family.AdditionalCount) + (family.DifferentContexts ? LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_DifferentDecoderAddresses_Text, true) : "") + ": " + family.Example
                + (family.LatestValues is null ? "" : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_Last_Text, true),
                    family.LatestValues));
            item = Sample(item);
            if (!TrySchedule(item, headers, ref headerBudget)) omittedHeaders++;
        }
        // Family-less tail entries have no family summary, so their repeats are summarized here.
        foreach (var entry in _tail.Where(item => item.Family is null && item.AdditionalCount > 0)
                     .OrderByDescending(item => item.AdditionalCount))
        {
            if (!TrySchedule(Sample(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_RepeatedDiagnosticAdditionalOccurrence_Text_Variant2, true),
                    entry.AdditionalCount, entry.Sample)), headers, ref headerBudget)) omittedHeaders++;
        }
        var selected = new List<TailSample>();
        // Error-level samples are tried first, newest to oldest, then the rest; any sample that
        // fits the remaining budget is kept, so a large one can lose to smaller later ones.
        foreach (var item in _tail.Where(item => item.IsError).Reverse().Concat(_tail.Where(item => !item.IsError).Reverse()))
        {
            if (LineBytes(item.Sample) <= headerBudget) { headerBudget -= LineBytes(item.Sample); selected.Add(item); if (item.Family is not null) item.Family.InTail = true; }
        }
        // Kept tail samples are written in their original tail order, after the marker.
        foreach (var item in _tail.Where(selected.Contains))
            omittedFamilies.Add(item.Sample);
        // Counts families whose sample appears nowhere: not in either head and not chosen from the
        // tail.
        var omittedRepeatedFamilies = _families.Values.Count(item => !item.SampleLogged && !item.InTail);
        var omittedRepeatedLines = _untrackedLines;
        foreach (var entry in _tail.Where(entry => entry.Family is null && !selected.Contains(entry)))
            omittedRepeatedLines = SaturatingAdd(omittedRepeatedLines, SaturatingAdd(1, entry.AdditionalCount));
        var hasOmissions = omittedRepeatedFamilies > 0 || omittedRepeatedLines > 0
            || omittedHeaders > 0 || _oversizedSamples > 0;
        // Summary lines were budgeted with the reserve held back, so they are written before the
        // marker.
        foreach (var line in headers) Append(line);
        if (hasOmissions)
        {
            var marker = LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_DiagnosticLogCondensed10_Text, true) + string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_TrackedDiagnosticFamiliesNot_Text, true), omittedRepeatedFamilies)
                + string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_UntrackedDiagnosticLineS_Text, true), omittedRepeatedLines)
                + string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_RepeatSummariesOmitted_Text, true), omittedHeaders)
                + string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_OversizedLineSampleS_Text, true),
                    _oversizedSamples);
            // The marker may use the reserved bytes and is dropped if it still does not fit.
            AppendIfFits(marker);
        }
        // Tail samples were budgeted before the marker was built and are appended without a
        // further check.
        foreach (var gap in omittedFamilies) Append(gap);
        // Raised only after the output is assembled; the caller receives the observer's exception
        // as the inner exception.
        if (_rawObserverFailure is not null)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Media_FfmpegStderrCollector_Finish_RawFfmpegHealthAssessment_Text, true), _rawObserverFailure);
        return _captured.ToString();
    }
    private static bool TrySchedule(string line, List<string> items, ref int budget)
    {
        var bytes = LineBytes(line);
        if (bytes > budget) return false;
        items.Add(line); budget -= bytes; return true;
    }
    private string Sample(string line)
    {
        // Example: a 600-byte line is cut to at most 477 bytes and gets the 3-byte ellipsis, so a
        // sample never exceeds 480 bytes.
        if (Encoding.UTF8.GetByteCount(line) <= MaximumSampleBytes) return line;
        _oversizedSamples = SaturatingAdd(_oversizedSamples, 1);
        return TrimToUtf8Bytes(line, MaximumSampleBytes - Encoding.UTF8.GetByteCount("…")) + "…";
    }
    /// <summary>
    /// Counts the platform newline, one or two bytes, matching what AppendLine adds.
    /// </summary>
    private static int LineBytes(string text) => Encoding.UTF8.GetByteCount(text + Environment.NewLine);
    /// <summary>
    /// Clamps at long.MaxValue instead of wrapping; every caller passes a non-negative b.
    /// </summary>
    private static long SaturatingAdd(long a, long b) => a > long.MaxValue - b ? long.MaxValue : a + b;
    private static bool IsSampleUploadAdvice(string line)
        => line.Contains("If you want to help, upload a sample of this file to https://streams.videolan.org/upload/", StringComparison.Ordinal)
        && line.Contains("contact the ffmpeg-devel mailing list.", StringComparison.Ordinal);
    /// <summary>
    /// Checks against the full budget, so it can use the bytes withheld as MarkerReserveBytes.
    /// </summary>
    private void AppendIfFits(string line) { if (LineBytes(line) <= DiagnosticBudgetBytes - _writtenBytes) Append(line); }
    public void Dispose() => Finish();
    /// <summary>
    /// Exceptions from the output sink are swallowed and capture continues; the bytes are counted
    /// either way.
    /// </summary>
    private void Append(string line)
    {
        _writtenBytes += LineBytes(line); _captured.AppendLine(line);
        try { _logOutput?.Invoke(line); } catch { }
    }
    /// <summary>
    /// Starts at min(length, budget) chars, since each char takes at least one UTF-8 byte, then
    /// shrinks until the prefix fits and drops a trailing high surrogate so no surrogate pair is
    /// split.
    /// </summary>
    private static string TrimToUtf8Bytes(string value, int budget)
    {
        if (budget <= 0) return string.Empty;
        if (Encoding.UTF8.GetByteCount(value) <= budget) return value;
        var count = Math.Min(value.Length, budget);
        while (count > 0 && Encoding.UTF8.GetByteCount(value.AsSpan(0, count)) > budget) count--;
        if (count > 0 && char.IsHighSurrogate(value[count - 1])) count--;
        return value[..count];
    }
    /// <summary>
    /// One normalized diagnostic: its first sample, the address seen first, and the count of
    /// occurrences beyond the first.
    /// </summary>
    private sealed class Family(string example, string address, string? latestValues)
    {
        public readonly string Example = example;
        public readonly string Address = address;
        public string? LatestValues = latestValues;
        public long AdditionalCount;
        public bool DifferentContexts;
        public bool SampleLogged;
        public bool InTail;
        public void AddRepeats(long count) => AdditionalCount = SaturatingAdd(AdditionalCount, count);
    }
    private sealed record PendingSample(string Sample, Family Family);
    /// <summary>
    /// Overflow entry; IsError is fixed from the sample text at creation and drives both eviction
    /// and the order Finish uses.
    /// </summary>
    private sealed class TailSample(string key, string sample, Family? family)
    {
        public readonly string Key = key;
        public readonly string Sample = sample;
        public readonly Family? Family = family;
        public readonly bool IsError = sample.Contains("[error]", StringComparison.Ordinal)
            || sample.Contains("[fatal]", StringComparison.Ordinal) || sample.Contains("[panic]", StringComparison.Ordinal);
        public long AdditionalCount;
        public void AddRepeats(long count) => AdditionalCount = SaturatingAdd(AdditionalCount, count);
    }
}
