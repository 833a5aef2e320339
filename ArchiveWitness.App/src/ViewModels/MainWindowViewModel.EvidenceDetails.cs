/*
 * Builds plain-text reports for the selected file row: its location details, its checksum evidence
 * and its media-test history. Each report is shown through _interaction.ShowTextDocumentAsync as
 * lines joined with Environment.NewLine. The three commands return without showing anything when
 * no row is selected. The checksum and media commands also return early when _catalogStore does
 * not implement the store interface they need. FormatDetailField pads "label:" to a 20-character
 * column, and FormatDetailParagraph wraps long values under the same indent. The media report
 * loads the history, passes it to the row, orders it newest first and expands each entry, choosing
 * its meaning and warning text by matching substrings of the tool diagnostic.
 */
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Text;
using Avalonia.Media;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// The CommunityToolkit source generator exposes this method as
    /// ShowSelectedLocationDetailsCommand, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task ShowSelectedLocationDetailsAsync()
    {
        // With no selection the command ends quietly and shows no empty dialog.
        if (SelectedFile is null)
        {
            return;
        }

        // Reading the selection once into a local means every field in the report comes from the
        // same row.
        FileRowViewModel file = SelectedFile;
        // Capacity 8 matches the fixed part of the report: heading, blank line and six fields. The
        // presence switch falls back to the enum name for any state without a localized label.
        var lines = new List<string>(8)
        {
            Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_LocationDetails_Text,
            string.Empty,
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Status_Text, file.LocationStatus),
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Archive_Text, file.ArchiveName),
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Path_Text, QuoteAbsolutePath(file.FullPath)),
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_SavedLocation_Text, file.Record.IsExpectedLocation ? Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Yes_Text : Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_No_Text),
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Presence_Text, file.Record.PresenceState switch
            {
                PresenceState.Present => Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Present_Text,
                PresenceState.Missing => Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Missing_Text,
                PresenceState.AcceptedMissing => Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_RemovalAccepted_Text,
                _ => file.Record.PresenceState.ToString()
            }),
            FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_FileTreatment_Text, file.Protection)
        };
        // Move review lines give absolute paths: ArchiveRoot is combined with MoveFrom and MoveTo,
        // then QuoteAbsolutePath resolves the result. If MoveFrom or MoveTo is itself rooted,
        // Path.Combine returns it unchanged and ArchiveRoot is ignored.
        if (file.CanReviewMove)
        {
            lines.Add(string.Empty);
            lines.Add(file.LocationReviewTitle);
            lines.Add(FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_PreviouslyExpected_Text, QuoteAbsolutePath(Path.Combine(file.ArchiveRoot, file.MoveFrom))));
            lines.Add(FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_FoundAt_Text, QuoteAbsolutePath(Path.Combine(file.ArchiveRoot, file.MoveTo))));
            lines.Add(FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Evidence_Text, file.MoveEvidence));
        }

        // The duplicate section is separated by a blank line and appears only when the row reports
        // a relationship.
        if (file.HasDuplicateRelationship)
        {
            lines.Add(string.Empty);
            lines.Add(FormatDetailField(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_Duplicate_Text, file.DuplicateRelationship));
        }

        // The window title reuses the same text as the report's first line.
        await _interaction.ShowTextDocumentAsync(Main_FileInspector.Settings_ShowSelectedLocationDetailsAsync_LocationDetails_Text, string.Join(Environment.NewLine, lines));
    }

    [RelayCommand]
    private async Task ShowSelectedDigestEvidenceAsync()
    {
        // The type pattern doubles as the feature check: a catalog store without digest support
        // makes this command a no-op.
        if (SelectedFile is null || _catalogStore is not IFileDigestStore digestStore)
        {
            return;
        }

        FileRowViewModel file = SelectedFile;
        // The two lookups run one after another by file.Id. CancellationToken.None means they
        // cannot be cancelled from here.
        IReadOnlyList<FileDigestReference> references = await digestStore.GetFileDigestReferencesAsync(file.Id, CancellationToken.None);
        IReadOnlyList<FileDigestObservation> observations = await digestStore.GetFileDigestObservationsAsync(file.Id, CancellationToken.None);
        var lines = new List<string>(3)
        {
            string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_ChecksumEvidenceFor_Text, QuoteAbsolutePath(file.FullPath)),
            string.Empty,
            Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_SavedChecksums_Text
        };
        // Only references whose SupersededAtUtc is null count as current, so superseded saved
        // checksums are not listed at all.
        FileDigestReference[] current = references.Where(static reference => reference.SupersededAtUtc is null).ToArray();
        // An empty current set prints the "none" line, and the loop below then adds nothing.
        if (current.Length == 0)
        {
            lines.Add(Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_None_Text);
        }

        foreach (FileDigestReference reference in current)
        {
            // Each saved reference uses its algorithm name as the label column, a fixed
            // saved-reference kind, and ApprovedAtUtc under the accepted label.
            lines.Add(FormatDetailField(FormatAlgorithm(reference.Algorithm), FormatDigestEvidence(reference.Digest, Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_SavedReference_Text, reference.Source, reference.Provenance, Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_Accepted_Text, reference.ApprovedAtUtc)));
        }

        lines.Add(string.Empty);
        lines.Add(Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_CalculatedOrImportedChecksum_Text);
        // Unlike the saved references, every observation is listed, including older ones.
        if (observations.Count == 0)
        {
            lines.Add(Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_None_Text);
        }

        foreach (FileDigestObservation observation in observations)
        {
            // IsCurrent chooses the current or earlier kind text, and ObservedAtUtc is shown under
            // the observed label.
            lines.Add(FormatDetailField(FormatAlgorithm(observation.Algorithm), FormatDigestEvidence(observation.Digest, observation.IsCurrent ? Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_Current_Text : Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_Earlier_Text, observation.Source, observation.Provenance, Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_Observed_Text, observation.ObservedAtUtc)));
        }

        await _interaction.ShowTextDocumentAsync(Main_FileInspector.Settings_ShowSelectedDigestEvidenceAsync_ChecksumEvidence_Text, string.Join(Environment.NewLine, lines));
    }

    [RelayCommand]
    private async Task ShowSelectedMediaEvidenceAsync()
    {
        // As with checksums, a store that cannot supply media evidence turns the command into a
        // no-op.
        if (SelectedFile is null || _catalogStore is not IMediaEvidenceStore evidenceStore)
        {
            return;
        }

        FileRowViewModel file = SelectedFile;
        // The history is fetched fresh each time the command runs.
        IReadOnlyList<MediaValidationEvidence> history = await evidenceStore.GetMediaValidationHistoryAsync(file.Id, CancellationToken.None);
        // Passing the history to the row happens before NeedsMediaRetest and MediaStatusDetails
        // are read below.
        file.SetMediaHistory(history);
        var lines = new List<string>(2)
        {
            string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_ShowSelectedMediaEvidenceAsync_MediaTestDetailsFor_Text, QuoteAbsolutePath(file.FullPath)),
            string.Empty
        };
        // With an empty history only the "no media test" message is added, and
        // FormatMediaEvidenceHistory contributes no lines.
        if (history.Count == 0)
        {
            lines.Add(Main_FileInspector.Settings_ShowSelectedMediaEvidenceAsync_NoMediaTestHas_Text);
        }
        else if (file.NeedsMediaRetest)
        {
            // The retest notice appears only when history exists. It is followed by the row's
            // status details indented two spaces and a blank line before the history.
            lines.Add(FormatDetailField(Main_FileInspector.Settings_ShowSelectedMediaEvidenceAsync_CurrentStatus_Text, Main_FileInspector.Settings_ShowSelectedMediaEvidenceAsync_RetestNeeded_Text));
            lines.Add($"  {file.MediaStatusDetails}");
            lines.Add(string.Empty);
        }

        lines.AddRange(FormatMediaEvidenceHistory(history));

        await _interaction.ShowTextDocumentAsync(Main_FileInspector.Settings_ShowSelectedMediaEvidenceAsync_MediaTestDetails_Text, string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Left-aligns "label:" in a 20-character field. For example, "Status:" is 7 characters, so 13
    /// spaces follow before the value. A label of 20 or more characters is not truncated, and the
    /// value then follows it with no gap.
    /// </summary>
    internal static string FormatDetailField(string label, string value)
        => $"{label + ":",-20}{value}";

    /// <summary>
    /// Greedy word wrap that keeps each line's value part within valueWidth where words allow. The
    /// first line carries the padded label, and later lines carry 20 spaces, so continuations line
    /// up with FormatDetailField values.
    /// </summary>
    internal static IReadOnlyList<string> FormatDetailParagraph(string label, string value, int valueWidth = 92)
    {
#pragma warning disable CA1510
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(value);
#pragma warning restore CA1510
        // Widths under 20 are rejected. The default of 92 gives lines of up to 112 characters,
        // including the prefix.
        if (valueWidth < 20) throw new ArgumentOutOfRangeException(nameof(valueWidth));
        string firstPrefix = $"{label + ":",-20}";
        string continuationPrefix = new(' ', 20);
        var lines = new List<string>();
        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces. Tabs and
        // line breaks stay inside words.
        string[] words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string current = string.Empty;
        foreach (string word in words)
        {
            // The current.Length > 0 guard always places the first word on a line, so a word
            // longer than valueWidth sits alone unbroken. Example with width 20: "alpha beta
            // gamma" is 16 characters, and adding " delta" would make 22, so that line is flushed
            // and "delta" starts the next.
            if (current.Length > 0 && current.Length + 1 + word.Length > valueWidth)
            {
                lines.Add((lines.Count == 0 ? firstPrefix : continuationPrefix) + current);
                current = word;
            }
            else
            {
                current = current.Length == 0 ? word : current + " " + word;
            }
        }

        // The final flush always runs, so an empty value still yields one line holding just the
        // label prefix.
        lines.Add((lines.Count == 0 ? firstPrefix : continuationPrefix) + current);
        return lines;
    }

    // Keep this presentation-only: it explains the stored media decision without
    // reinterpreting archive state or claiming any authority beyond that decision.
    internal static IReadOnlyList<string> FormatMediaEvidenceDetails(MediaValidationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The completed time is derived as StartedAtUtc plus Duration, not read from a separate
        // stored end time.
        var lines = new List<string>(3)
        {
            FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Started_Text, FormatMediaEvidenceTime(result.StartedAtUtc)),
            FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Completed_Text, FormatMediaEvidenceTime(result.StartedAtUtc + result.Duration)),
            FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Result_Text, FormatMediaState(result.State))
        };
        // The meaning text is wrapped under its label because the chosen sentences can exceed one
        // line.
        lines.AddRange(FormatDetailParagraph(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Meaning_Text, DescribeMediaMeaning(result)));
        lines.Add(string.Empty);
        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Format_Text, FormatMediaFormat(result.Format)));
        // The streams line shows completed and requested stream counts, in that order, as
        // arguments to the localized format.
        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Streams_Text, string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_OfCompleted_Text, result.CompletedStreamCount, result.RequestedStreamCount)));
        // DescribeMediaWarning returns null unless the state is Warning, so this section appears
        // only for warning results.
        string? warning = DescribeMediaWarning(result);
        if (!string.IsNullOrWhiteSpace(warning))
        {
            lines.Add(string.Empty);
            lines.AddRange(FormatDetailParagraph(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Warning_Text, warning));
        }

        lines.Add(string.Empty);
        lines.Add(Main_FileInspector.Settings_FormatMediaEvidenceDetails_TechnicalDetails_Text);
        // The raw diagnostic goes under the technical-details heading, after the plain-language
        // meaning and warning.
        lines.AddRange(FormatMediaDiagnosticDetails(result.Diagnostic));
        if (!string.IsNullOrWhiteSpace(result.JobLogFilePath))
        {
            lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_JobLogPath_Text, result.JobLogFilePath));
        }

        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Tool_Text, FormatRecordedMediaTool(result)));
        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Test_Text, $"{FormatMediaValidationLevel(result.Level)} • {DescribeMediaReadArrangement(result.ReadArrangement)}"));
        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_Policy_Text, string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_V_Text, result.PolicyId, result.PolicyVersion)));
        lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_TestTime_Text, FormatMediaTestDuration(result.Duration)));
        // When a source digest is bound, the checksum line shows its algorithm, digest, size and
        // last write time. Otherwise it shows "none".
        if (result.SourceDigest is { } sourceDigest)
        {
            lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_ChecksumBinding_Text, string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_BytesModified_Text, FormatAlgorithm(sourceDigest.Algorithm), sourceDigest.Digest, sourceDigest.FileSize, sourceDigest.LastWriteTimeUtc)));
        }
        else
        {
            lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_ChecksumBinding_Text, Main_FileInspector.Settings_FormatMediaEvidenceDetails_None_Text));
        }
        if (result.SourceFile is { } sourceFile)
        {
            lines.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaEvidenceDetails_FileObservation_Text, string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_BytesModified_Text_Variant2, sourceFile.FileSize, sourceFile.LastWriteTimeUtc)));
            // The change-detection note appears only when the file was observed without a bound
            // checksum.
            if (result.SourceDigest is null)
            {
                lines.AddRange(FormatDetailParagraph(Main_FileInspector.Settings_FormatMediaEvidenceDetails_ChangeDetection_Text, Main_FileInspector.Settings_FormatMediaEvidenceDetails_WithoutAChecksumA_Text));
            }
        }

        // A null Streams collection is treated as empty.
        foreach (MediaStreamValidation stream in result.Streams ?? [])
        {
            // Audio shows sample rate and channels, with "?" for missing values. Video shows
            // width×height. Any other kind gets the not-requested text.
            var detail = stream.Kind switch
            {
                MediaStreamKind.Audio => string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_HzChannelS_Text, stream.SampleRate?.ToString() ?? "?", stream.Channels?.ToString() ?? "?", stream.SampleFormat ?? Main_FileInspector.Settings_FormatMediaEvidenceDetails_UnknownSampleFormat_Text),
                MediaStreamKind.Video => $"{stream.Width?.ToString() ?? "?"}×{stream.Height?.ToString() ?? "?"}",
                _ => Main_FileInspector.Settings_FormatMediaEvidenceDetails_NotRequestedByThe_Text
            };
            // The stream status has three outcomes. A requested stream that reached its end is
            // complete, a requested one that did not is not complete, and an unrequested one is
            // marked not requested.
            lines.Add(FormatDetailField(string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaEvidenceDetails_Stream_Text, stream.StreamIndex), $"{stream.Kind} / {stream.Codec ?? Main_FileInspector.Settings_FormatMediaEvidenceDetails_UnknownCodec_Text} • {detail} • {(stream.Requested ? stream.ReachedEndOfStream ? Main_FileInspector.Settings_FormatMediaEvidenceDetails_Complete_Text : Main_FileInspector.Settings_FormatMediaEvidenceDetails_NotComplete_Text : Main_FileInspector.Settings_FormatMediaEvidenceDetails_NotRequested_Text)}"));
        }

        return lines;
    }

    internal static IReadOnlyList<string> FormatMediaEvidenceHistory(IReadOnlyList<MediaValidationEvidence> history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // Sorts newest first by start time, and equal start times fall back to descending Id. For
        // example, two runs started at the same instant with Ids 4 and 7 list 7 first.
        MediaValidationEvidence[] newestFirst = history
            .OrderByDescending(static item => item.Result.StartedAtUtc)
            .ThenByDescending(static item => item.Id)
            .ToArray();
        var lines = new List<string>();
        for (int index = 0; index < newestFirst.Length; index++)
        {
            // A blank line separates entries, but none comes before the first.
            if (index > 0)
            {
                lines.Add(string.Empty);
            }

            // The "newest" qualifier goes only on the first entry, and only when more than one
            // exists. A single test gets an empty qualifier.
            string qualifier = index == 0 && newestFirst.Length > 1 ? Main_FileInspector.Settings_FormatMediaEvidenceHistory_Newest_Text : string.Empty;
            // The heading receives the one-based position, the total count and the qualifier. With
            // three entries, the first gets 1, 3 and the newest text.
            string heading = string.Format(
                CultureInfo.CurrentCulture,
                Main_FileInspector.Settings_FormatMediaEvidenceHistory_MediaTestOf_heading,
                index + 1,
                newestFirst.Length,
                qualifier);
            lines.Add(heading);
            // The underline uses box-drawing characters and matches the heading's length, so it
            // tracks the localized text.
            lines.Add(new string('─', heading.Length));
            lines.AddRange(FormatMediaEvidenceDetails(newestFirst[index].Result));
        }

        return lines;
    }

    /// <summary>
    /// Path.GetFullPath resolves relative paths against the process's current directory and throws
    /// on null or empty input. Embedded quote characters are not escaped.
    /// </summary>
    internal static string QuoteAbsolutePath(string path) => "\"" + Path.GetFullPath(path) + "\"";

    internal static string FormatMediaTestDuration(TimeSpan duration)
    {
        // Negative durations also land here because their TotalSeconds is below 1, and Math.Max
        // shows them as 0 ms.
        if (duration.TotalSeconds < 1)
        {
            return string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatMediaTestDuration_Ms_Text, Math.Max(0, duration.TotalMilliseconds));
        }

        if (duration.TotalMinutes < 1)
        {
            // Durations under a minute show up to three decimals in the current culture, for
            // example 12.3456 seconds becomes "12.346 s".
            return $"{duration.TotalSeconds:0.###} s";
        }

        return DisplayFormatting.Duration(duration);
    }

    /// <summary>
    /// Arms are tried in order, so for Warning results the FLAC integrity finding wins over the
    /// mapping-type text. That text in turn wins over an incomplete FLAC check, and the plain
    /// Warning arm catches the rest.
    /// </summary>
    private static string DescribeMediaMeaning(MediaValidationResult result) => result.State switch
    {
        MediaState.Valid => Main_FileInspector.Settings_DescribeMediaMeaning_TheFilePassedAll_Text,
        MediaState.Warning when IsFlacResult(result) && HasFlacIntegrityFinding(result.Diagnostic) => Main_FileInspector.Settings_DescribeMediaMeaning_TheFileDecodedTo_Text,
        MediaState.Warning when result.Diagnostic?.Contains("Mapping type 6d766343", StringComparison.OrdinalIgnoreCase) == true => Main_FileInspector.Settings_DescribeMediaMeaning_AllRequestedAudioVideo_Text,
        MediaState.Warning when IsFlacResult(result) && HasIncompleteFlacIntegrityCheck(result.Diagnostic) => Main_FileInspector.Settings_DescribeMediaMeaning_TheFileDecodedTo_Text_Variant2,
        MediaState.Warning => Main_FileInspector.Settings_DescribeMediaMeaning_TheFileDecodedTo_Text_Variant3,
        MediaState.Failed => Main_FileInspector.Settings_DescribeMediaMeaning_TheFileCouldNot_Text,
        MediaState.Invalid => Main_FileInspector.Settings_DescribeMediaMeaning_ArchiveWitnessCouldNot_Text,
        MediaState.Unsupported => Main_FileInspector.Settings_DescribeMediaMeaning_TheTestDidNot_Text,
        MediaState.Incomplete => Main_FileInspector.Settings_DescribeMediaMeaning_TheTestingToolFailed_Text,
        MediaState.TimedOut => Main_FileInspector.Settings_DescribeMediaMeaning_TheTestDidNot_Text_Variant2,
        _ => Main_FileInspector.Settings_DescribeMediaMeaning_NoCompleteMediaTest_Text
    };

    private static string? DescribeMediaWarning(MediaValidationResult result)
    {
        if (result.State != MediaState.Warning)
        {
            return null;
        }

        // A null diagnostic is treated as empty, so no pattern matches and the generic
        // tool-reported text is returned.
        string diagnostic = result.Diagnostic ?? string.Empty;
        bool crcErrors = diagnostic.Contains("CRC error", StringComparison.OrdinalIgnoreCase);
        bool decodeMismatch = diagnostic.Contains("did not match STREAMINFO", StringComparison.OrdinalIgnoreCase);
        // The combined CRC and STREAMINFO-mismatch case is tested first. Otherwise the
        // single-condition checks below would hide it.
        if (crcErrors && decodeMismatch)
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_AFlacFrameReported_Text;
        }

        if (decodeMismatch)
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_TheDecodedAudioDoes_Text;
        }

        if (crcErrors)
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_AFlacFrameReported_Text_Variant2;
        }

        // Each later check is reached only when no earlier pattern matched. Matching is
        // case-insensitive, so the first matching phrase in this order decides the text.
        if (diagnostic.Contains("does not contain an embedded MD5", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_TheFlacFrameCheck_Text;
        }

        if (diagnostic.Contains("could not read its STREAMINFO", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_ArchiveWitnessCouldNot_Text;
        }

        if (diagnostic.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_TheAdditionalFlacIntegrity_Text;
        }

        if (diagnostic.Contains("could not run", StringComparison.OrdinalIgnoreCase)
            || diagnostic.Contains("did not complete successfully", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_TheAdditionalFlacIntegrity_Text_Variant2;
        }

        if (diagnostic.Contains("Mapping type 6d766343", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_FfmpegEncounteredMatroskaMvc_Text;
        }

        if (diagnostic.Contains("timescale not set", StringComparison.OrdinalIgnoreCase))
        {
            return Main_FileInspector.Settings_DescribeMediaWarning_AtLeastOneMedia_Text;
        }

        // Any warning whose diagnostic matches none of the known phrases gets this generic
        // sentence.
        return Main_FileInspector.Settings_DescribeMediaWarning_TheTestingToolReported_Text;
    }
}
