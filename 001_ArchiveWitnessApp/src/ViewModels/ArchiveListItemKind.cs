using ArchiveWitness.App.Billing;
using ArchiveWitness.Core.Data;
using ArchiveWitness.Core.Models;
using ArchiveWitness.Core.Paths;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Storage;

namespace ArchiveWitness.App.ViewModels;

/// <summary>
/// AllArchives and AcceptedDeletions are list entries that are not a single archive.
/// </summary>
public enum ArchiveListItemKind
{
    AllArchives,
    Archive,
    AcceptedDeletions
}
