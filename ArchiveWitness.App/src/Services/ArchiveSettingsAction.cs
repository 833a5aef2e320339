/*
 * Numbers are fixed explicitly, so a stored integer maps to the same action even if members are
 * reordered.
 */
namespace ArchiveWitness.App.Services;

public enum ArchiveSettingsAction
{
    Rename = 0,
    ReconnectRoot = 1,
    ImportManifest = 3,
    ExportManifests = 4,
    RemoveArchive = 5,
    CloneArchive = 6
}
