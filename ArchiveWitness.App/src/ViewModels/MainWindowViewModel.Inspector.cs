/*
 * Formats the file inspector's media-validation and digest-evidence text, and runs the inspector
 * and file-table commands that copy checksums or paths, reveal a file, and queue content checks.
 * Multi-line validator diagnostics become labelled detail fields, and the FLAC MD5-mismatch and
 * CRC-error lines get extra fields of their own. The copy commands read a digest or path from
 * `SelectedFile` or a given row and send it to the clipboard through `_interaction`. They then set
 * `StatusMessage`. Checking selected files filters the action selection, asks for confirmation,
 * and queues one selected-files scan per archive.
 */
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Media;
using ArchiveWitness.App.Text;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns an empty list for null or whitespace input; otherwise each non-blank line yields one
    /// field, or three for an MD5 mismatch, or two for a CRC error.
    /// </summary>
    private static IReadOnlyList<string> FormatMediaDiagnosticDetails(string diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
            return [];
        var fields = new List<string>();
        string? previousSource = null;
        // CRLF is turned into LF first, so both line-ending styles split into the same lines.
        var rawFields = diagnostic.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        foreach (var rawField in rawFields)
        {
            var trimmed = rawField.Trim();
            if (trimmed.Length == 0)
                continue;
            // The prefix returned for this line becomes the context for the next line's call. Only
            // the MD5 branch prepends it; the other branches show the bare trimmed line.
            var prefixed = FfmpegDiagnosticLabels.Prefix(trimmed, previousSource);
            previousSource = prefixed;
            // A mismatch line gives the full line, then the stored hash, then the decoded hash as
            // separate fields.
            if (TryExtractFlacMd5Mismatch(trimmed, out var storedAudioMd5, out var decodedAudioMd5))
            {
                fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_Validator_Text, prefixed + trimmed));
                fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_StoredAudioMd5_Text, storedAudioMd5));
                fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_DecodedAudioMd5_Text, decodedAudioMd5));
                continue;
            }

            // This is checked only after the MD5 test fails, so a line matching both is handled as
            // an MD5 mismatch.
            if (trimmed.Contains("CRC error", StringComparison.OrdinalIgnoreCase))
            {
                fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_Validator_Text, trimmed));
                // Only the first "] " counts: "[flac] frame CRC error" gives "frame CRC error" for
                // the second field. Without a bracket the whole line is repeated.
                var labelSeparator = trimmed.IndexOf("] ", StringComparison.Ordinal);
                fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_Ffmpeg_Text, labelSeparator >= 0 ? trimmed[(labelSeparator + 2)..] : trimmed));
                continue;
            }

            fields.Add(FormatDetailField(Main_FileInspector.Settings_FormatMediaDiagnosticDetails_Validator_Text, trimmed));
        }

        return fields;
    }

    /// <summary>
    /// The line must contain "did not match STREAMINFO", and "Stored " must come before "; decoded
    /// ", all case-insensitive. "MD5 did not match STREAMINFO. Stored aa11; decoded bb22." gives
    /// "aa11" and "bb22". The trailing period is removed by TrimEnd.
    /// </summary>
    private static bool TryExtractFlacMd5Mismatch(string diagnostic, out string storedMd5, out string decodedMd5)
    {
        storedMd5 = string.Empty;
        decodedMd5 = string.Empty;
        var storedStart = diagnostic.IndexOf("Stored ", StringComparison.OrdinalIgnoreCase);
        var decodedStart = diagnostic.IndexOf("; decoded ", StringComparison.OrdinalIgnoreCase);
        if (!diagnostic.Contains("did not match STREAMINFO", StringComparison.OrdinalIgnoreCase) ||
            storedStart < 0 || decodedStart <= storedStart)
            return false;
        storedStart += "Stored ".Length;
        storedMd5 = diagnostic[storedStart..decodedStart].Trim().TrimEnd('.');
        decodedStart += "; decoded ".Length;
        decodedMd5 = diagnostic[decodedStart..].Trim().TrimEnd('.');
        // A false result here can still leave one out value filled, so callers should ignore both
        // values when it returns false.
        return storedMd5.Length > 0 && decodedMd5.Length > 0;
    }

    /// <summary>
    /// Format is treated as a comma-separated list, so "ogg, flac" counts as FLAC because one
    /// trimmed entry equals "flac".
    /// </summary>
    private static bool IsFlacResult(MediaValidationResult result) =>
        !string.IsNullOrWhiteSpace(result.Format) &&
        result.Format.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(value => string.Equals(value, "flac", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the same two phrases that FormatMediaDiagnosticDetails splits into extra fields.
    /// </summary>
    private static bool HasFlacIntegrityFinding(string diagnostic) =>
        !string.IsNullOrWhiteSpace(diagnostic) &&
        (diagnostic.Contains("CRC error", StringComparison.OrdinalIgnoreCase) ||
         diagnostic.Contains("did not match STREAMINFO", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These phrases only mark the check as incomplete. None of them counts as an integrity finding
    /// in HasFlacIntegrityFinding.
    /// </summary>
    private static bool HasIncompleteFlacIntegrityCheck(string diagnostic) =>
        !string.IsNullOrWhiteSpace(diagnostic) &&
        (diagnostic.Contains("could not read its STREAMINFO", StringComparison.OrdinalIgnoreCase) ||
         diagnostic.Contains("does not contain an embedded MD5", StringComparison.OrdinalIgnoreCase) ||
         diagnostic.Contains("native CRC/MD5 verification pass could not", StringComparison.OrdinalIgnoreCase) ||
         diagnostic.Contains("native CRC/MD5 verification pass did not complete", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Always UTC with a literal suffix and invariant digits. FormatDigestEvidence instead shows
    /// local time.
    /// </summary>
    private static string FormatMediaEvidenceTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only an exact "flac" is localized. A list such as "ogg, flac" is shown unchanged, and null
    /// or blank shows the not-recognized text.
    /// </summary>
    private static string FormatMediaFormat(string? format) =>
        string.Equals(format, "flac", StringComparison.OrdinalIgnoreCase)
            ? Main_FileInspector.Settings_FormatMediaFormat_Flac_Text
            : string.IsNullOrWhiteSpace(format) ? Main_FileInspector.Settings_FormatMediaFormat_NotRecognized_Text : format;

    /// <summary>
    /// Only Normal has a localized label; every other level shows its enum name.
    /// </summary>
    private static string FormatMediaValidationLevel(MediaValidationLevel level) =>
        level == MediaValidationLevel.Normal
            ? Main_FileInspector.Settings_FormatMediaValidationLevel_FullDecode_Text
            : level.ToString();

    /// <summary>
    /// With no recorded version, only the validator name is formatted into the unavailable text.
    /// Otherwise each ';' segment is tried as an ffmpeg line, then as an ffprobe line. If no
    /// segment matches, the raw version string is appended instead.
    /// </summary>
    private static string FormatRecordedMediaTool(MediaValidationResult result)
    {
        var version = result.ValidatorVersion;
        if (string.IsNullOrWhiteSpace(version))
            return string.Format(CultureInfo.CurrentCulture, Main_FileInspector.Settings_FormatRecordedMediaTool_VersionUnavailable_Text, result.Validator);

        var releases = new List<string>();
        foreach (var segment in version.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var release = ExtractRecordedToolRelease(segment,
                Main_FileInspector.Settings_FormatRecordedMediaTool_Ffmpeg_Text)
                ?? ExtractRecordedToolRelease(segment,
                    Main_FileInspector.Settings_FormatRecordedMediaTool_Ffprobe_Text);
            if (release is not null)
                releases.Add(release);
        }

        return releases.Count == 0
            ? result.Validator + " • " + version
            : result.Validator + " • " + string.Join(" • ", releases);
    }

    /// <summary>
    /// The prefix comes from a localized template with the tool name inserted, and it is matched
    /// case-insensitively. For a segment of that prefix plus "X.Y built with ...", the result is
    /// toolName + " X.Y". Non-matching segments give null.
    /// </summary>
    private static string? ExtractRecordedToolRelease(string value, string toolName)
    {
        var prefix = string.Format(
            CultureInfo.CurrentCulture,
            Main_FileInspector.Settings_ExtractRecordedToolRelease_Version_prefix,
            toolName);
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var remainder = value[prefix.Length..].TrimStart();
        // The version ends at the first space or tab; with neither, the whole remainder is used.
        var versionEnd = remainder.IndexOfAny([' ', '\t']);
        var version = versionEnd < 0 ? remainder : remainder[..versionEnd];
        return toolName + " " + version;
    }

    /// <summary>
    /// Unmapped states fall back to the enum name, not an empty string.
    /// </summary>
    private static string FormatMediaState(MediaState state) => state switch
    {
        MediaState.NotChecked => Main_FileInspector.Settings_FormatMediaState_NotTested_Text,
        MediaState.Valid => Main_FileInspector.Settings_FormatMediaState_Passed_Text,
        MediaState.Warning => Main_FileInspector.Settings_FormatMediaState_Warning_Text,
        MediaState.Invalid => Main_FileInspector.Settings_FormatMediaState_InvalidMedia_Text,
        MediaState.Unsupported => Main_FileInspector.Settings_FormatMediaState_Unsupported_Text,
        MediaState.Failed => Main_FileInspector.Settings_FormatMediaState_TestFailed_Text,
        MediaState.TimedOut => Main_FileInspector.Settings_FormatMediaState_TimedOut_Text,
        MediaState.Incomplete => Main_FileInspector.Settings_FormatMediaState_Incomplete_Text,
        _ => state.ToString()
    };

    /// <summary>
    /// The SHA names are fixed literals, while MD5 and BLAKE3 come from resources.
    /// </summary>
    private static string FormatAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Sha256 => "SHA-256",
        FileDigestAlgorithm.Sha512 => "SHA-512",
        FileDigestAlgorithm.Sha1 => "SHA-1",
        FileDigestAlgorithm.Md5 => Main_FileInspector.Settings_FormatAlgorithm_Md5_Text,
        FileDigestAlgorithm.Blake3 => Main_FileInspector.Settings_FormatAlgorithm_Blake3_Text,
        _ => algorithm.ToString()
    };

    /// <summary>
    /// The source string can carry a job id; without one, the template without a job is used. The
    /// time is converted to local time here and then formatted by the resource string.
    /// </summary>
    internal static string FormatDigestEvidence(
        string digest,
        string status,
        string? source,
        DigestEvidenceProvenance provenance,
        string timeLabel,
        DateTimeOffset atUtc)
    {
        // The format arguments are, in order: digest, status, job id or null, time label, local
        // time, provenance text and displayed source. Both templates receive all seven.
        var (sourceJobId, displayedSource) = DigestEvidenceSource.Split(source);
        return string.Format(CultureInfo.CurrentCulture,
            sourceJobId is null ? Main_FileInspector.Settings_FormatDigestEvidence_Text : Main_FileInspector.Settings_FormatDigestEvidence_Job_Text,
            digest, status, sourceJobId?.ToString("D"), timeLabel, atUtc.ToLocalTime(),
            FormatEvidenceSource(provenance), displayedSource);
    }

    private static string FormatEvidenceSource(DigestEvidenceProvenance provenance) => provenance switch
    {
        DigestEvidenceProvenance.Calculated => Main_FileInspector.Settings_FormatEvidenceSource_CalculatedByArchiveWitness_Text,
        DigestEvidenceProvenance.Imported => Main_FileInspector.Settings_FormatEvidenceSource_ImportedFromAnotherSource_Text,
        DigestEvidenceProvenance.PeerAcceptedVersion => Main_FileInspector.Settings_FormatEvidenceSource_ChosenFromAPeer_Text,
        _ => provenance.ToString()
    };



    [RelayCommand]
    private async Task CopyApprovedHashAsync()
    {
        // Does nothing unless the reference digest and its Value are both non-null. The status
        // line is set only after the clipboard call finishes without throwing.
        if (SelectedFile?.ReferenceDigest is not { Value: { } value } digest)
            return;
        await _interaction.CopyTextAsync(value);
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Main_FileInspector.CopyApprovedHashAsync_SavedChecksumCopiedTo_StatusMessage, FormatAlgorithm(digest.Algorithm));
    }

    [RelayCommand]
    private async Task CopyCurrentHashAsync()
    {
        // Same flow as the saved-checksum copy, but reads the record's current digest.
        if (SelectedFile?.Record.CurrentDigest is not { Value: { } value } digest)
            return;
        await _interaction.CopyTextAsync(value);
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Main_FileInspector.CopyCurrentHashAsync_CalculatedCopiedToThe_StatusMessage, FormatAlgorithm(digest.Algorithm));
    }

    /// <summary>
    /// Public entry point for a specific row; a null row throws, while a blank digest for the
    /// algorithm returns silently with no status change.
    /// </summary>
    public async Task CopyFileDigestAsync(FileRowViewModel file, FileDigestAlgorithm algorithm)
    {
        ArgumentNullException.ThrowIfNull(file);
        var value = file.GetDisplayedDigest(algorithm);
        if (string.IsNullOrWhiteSpace(value))
            return;
        await _interaction.CopyTextAsync(value);
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Main_FileInspector.CopyFileDigestAsync_CopiedToTheClipboard_StatusMessage, FormatAlgorithm(algorithm), file.PrimaryPath);
    }

    /// <summary>
    /// Both flags are false when nothing is selected, and the two tooltips below switch text on
    /// these flags.
    /// </summary>
    public bool CanCopyApprovedHash => SelectedFile?.HasApprovedHash == true;

    public bool CanCopyCurrentHash => SelectedFile?.HasCurrentHash == true;

    public string ApprovedHashCopyTooltip => CanCopyApprovedHash
        ? Main_FileInspector.ApprovedHashCopyTooltip_CopyTheSavedChecksum_Text
        : Main_FileInspector.ApprovedHashCopyTooltip_NoSavedChecksumIs_Text;

    public string CurrentHashCopyTooltip => CanCopyCurrentHash
        ? Main_FileInspector.CurrentHashCopyTooltip_CopyTheMostRecently_Text
        : Main_FileInspector.CurrentHashCopyTooltip_NoCalculatedChecksumIs_Text;



    [RelayCommand]
    private Task CopySelectedFullPathAsync()
    {
        // Unlike the hash copies, the status is set before the clipboard task runs, and that task
        // is returned unawaited.
        if (SelectedFile is null)
            return Task.CompletedTask;
        StatusMessage = Main_FileTable.FileNavigation_CopySelectedFullPathAsync_QuotedFullFilePath_StatusMessage;
        return _interaction.CopyTextAsync(QuoteAbsolutePath(SelectedFile.FullPath));
    }

    [RelayCommand]
    private async Task RevealSelectedFileAsync()
    {
        // The selection is captured so that a change during the await does not alter which path is
        // named in the status.
        if (SelectedFile is not { } selected)
            return;
        try
        {
            // Task.Run keeps the file-manager call off the calling thread. A false result shows
            // the not-found text, and an exception opens a message dialog instead of propagating.
            var revealed = await Task.Run(() => FileManagerNavigation.Reveal(selected.FullPath));
            StatusMessage = revealed
                ? string.Format(CultureInfo.CurrentCulture, Main_FileTable.FileNavigation_RevealSelectedFileAsync_RevealedInTheSystem_Text, selected.PrimaryPath)
                : Main_FileTable.FileNavigation_RevealSelectedFileAsync_TheFileIsNot_Text;
        }
        catch (Exception exception)
        {
            await _interaction.ShowMessageAsync(Main_FileTable.FileNavigation_RevealSelectedFileAsync_LocationUnavailable_Text, exception.Message);
        }
    }


    /// <summary>
    /// The label sums the three selection counts and uses the singular form only for exactly one,
    /// so zero uses the plural label.
    /// </summary>
    public string CheckSelectedFilesButtonText => TablePresentation.ActionLabel(
        SelectionSnapshot.HashCount + SelectionSnapshot.CreateCount + SelectionSnapshot.VerifyCount == 1
            ? Main_FileChecks.SelectedHashing_CheckSelectedFilesButtonText_CheckFile_Text
            : Main_FileChecks.SelectedHashing_CheckSelectedFilesButtonText_CheckFiles_Text,
        SelectionSnapshot.HashCount + SelectionSnapshot.CreateCount + SelectionSnapshot.VerifyCount);

    [RelayCommand]
    private async Task CheckSelectedFilesAsync()
    {
        // An all-matching selection skips the filtering and confirmation below and goes straight
        // to ReadAllMatchingAsync.
        if (HasAllMatchingSelection)
        {
            await ReadAllMatchingAsync(false);
            return;
        }
        // Only present files in archives whose content is available are kept. The candidate filter
        // then narrows this further, and the wider set is passed for the skipped-scope note.
        var contentSelection = GetActionSelection().Where(file => IsArchiveContentAvailable(file.Record.ArchiveId)
            && file.Record.PresenceState == PresenceState.Present).ToArray();
        var candidates = contentSelection.Where(IsSelectedContentCandidate).ToArray();
        if (candidates.Length == 0)
            return;
        // One file is named by its path; several show the count and the summed byte size of all
        // candidates.
        var estimate = candidates.Length == 1
            ? string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedHashing_CheckSelectedFilesAsync_File_Text, candidates[0].PrimaryPath)
            : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedHashing_CheckSelectedFilesAsync_SelectedFiles_Text, candidates.Length, DisplayFormatting.Bytes(candidates.Sum(file => file.Record.Size)));
        var confirmation = await ConfirmSelectedChecksAsync(_interaction, candidates.Length, estimate,
            DescribeSkippedContentScope(contentSelection));
        // Cancelling returns before any archive is fetched or queued.
        if (!confirmation.PrimarySelected) return;
        // Queues one selected-files scan per archive, awaiting each in turn. The final status
        // counts all candidates across archives.
        foreach (var group in candidates.GroupBy(file => file.Record.ArchiveId))
        {
            var archive = await GetArchiveAsync(group.Key);
            await QueueSelectedChecksAsync(archive,
                group.Select(file => file.Id).ToArray(),
                confirmation.UseRecoveryMode,
                Main_FileChecks.SelectedHashing_CheckSelectedFilesAsync_CheckSelectedFiles_Text);
        }
        StatusMessage = string.Format(CultureInfo.CurrentCulture,
            Main_FileChecks.SelectedHashing_CheckSelectedFilesAsync_QueuedChecksForSelected_StatusMessage,
            candidates.Length);
    }

    private static Task<ContentReadConfirmationResult> ConfirmSelectedChecksAsync(
        IUserInteractionService interaction,
        long count,
        string target,
        string scopeNote = "")
    {
        // The singular title is used only when count is 1. The title is also passed as the confirm
        // button's text.
        var title = count == 1L
            ? Main_FileChecks.SelectedHashing_ConfirmSelectedChecksAsync_CheckFile_Text
            : Main_FileChecks.SelectedHashing_ConfirmSelectedChecksAsync_CheckFiles_Text;
        return interaction.ConfirmContentReadAsync(title, new UserDialogContent(
            string.Format(CultureInfo.CurrentCulture, Main_FileChecks.SelectedHashing_ConfirmSelectedChecksAsync_ReadTheFilesAnd_Text, target, scopeNote),
            Main_FileChecks.SelectedHashing_ConfirmSelectedChecksAsync_TheCurrentChecksumWill_Text), title,
            Main_FileChecks.SelectedHashing_ConfirmSelectedChecksAsync_Cancel_Text);
    }

    /// <summary>
    /// Builds scan options with default hashing, the CheckSelectedFiles scope, the recovery flag
    /// and the given ids. Any completion callback goes unchanged to RunArchiveOperationAsync.
    /// </summary>
    private Task QueueSelectedChecksAsync(
        ArchiveCatalog archive,
        IReadOnlyList<Guid> ids,
        bool recoveryMode,
        string operationName,
        Func<ArchiveScanSummary, Task>? afterCompletion = null) => RunArchiveOperationAsync(archive,
            new ArchiveScanOptions(HashingOptions.Default, true, false, false,
                ArchiveContentReadScope.CheckSelectedFiles, recoveryMode, ids), operationName, afterCompletion);
}
