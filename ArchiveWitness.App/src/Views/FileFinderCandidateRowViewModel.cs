/*
 * Presents a file finder candidate as a list row: its relative path, a scaled size string and its
 * notice rendered as text, each read from the candidate on every access.
 */
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;
using System;
using System.Globalization;

namespace ArchiveWitness.App.Views;

public sealed class FileFinderCandidateRowViewModel
{
    public FileFinderCandidateRowViewModel(FileFinderCandidate candidate)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
    }

    public FileFinderCandidate Candidate { get; }
    public string RelativePath => Candidate.File.RelativePath;
    public string SizeText => FormatSize(Candidate.File.Size);
    public string Explanation => OperationNoticeText.Render(Candidate.Notice);

    private static string FormatSize(long bytes)
    {
        var units = new[]
        {
            Tools_FileFinder.FormatSize_B_Text, Tools_FileFinder.FormatSize_Kib_Text, Tools_FileFinder.FormatSize_Mib_Text,
            Tools_FileFinder.FormatSize_Gib_Text, Tools_FileFinder.FormatSize_Tib_Text
        };
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached, so 1536 bytes
        // gives 1.5 at index 1; anything larger stays in the last unit.
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        // Sizes under 1024 bytes print the exact integer count rather than a one-decimal value.
        return unit == 0
            ? string.Format(CultureInfo.CurrentCulture, Tools_FileFinder.FormatSize_B_Text_Variant2, bytes)
            : $"{value:N1} {units[unit]}";
    }
}
