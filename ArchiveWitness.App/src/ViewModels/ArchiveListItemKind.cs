/*
 * Distinguishes list entries: the all-archives entry, one archive, or accepted deletions.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public enum ArchiveListItemKind
{
    AllArchives,
    Archive,
    AcceptedDeletions
}
