/*
 * Sources for a manifest's time, with Automatic as the zero default.
 */
namespace ArchiveWitness.Core.Services;

public enum ManifestTimeSource
{
    Automatic = 0,
    StatedInFile = 1,
    Filename = 2,
    Modified = 3,
    Created = 4,
    Custom = 5,
}
