/*
 * Wraps a restore candidate for a picker, building a file row from its file, archive name and
 * archive root, and a label joining the archive name and native-form relative path, with a
 * review-required suffix when the candidate cannot be restored.
 */
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed class ArchiveRestoreCandidateChoice
{
    public ArchiveRestoreCandidateChoice(ArchiveRestoreCandidate candidate)
    {
        Candidate = candidate;
        Row = new FileRowViewModel(
            candidate.File,
            candidate.Archive.Name,
            candidate.Archive.RootPath);
    }

    public ArchiveRestoreCandidate Candidate { get; }
    public FileRowViewModel Row { get; }
    public string FullPath => Row.FullPath;
    public string Label =>
        Candidate.Archive.Name + " — " +
        DisplayFormatting.NativePath(Candidate.File.RelativePath) +
        (Candidate.CanRestore
            ? string.Empty
            : Main_LocationActions.Restoration_Label_ReviewRequired_Text);
}
