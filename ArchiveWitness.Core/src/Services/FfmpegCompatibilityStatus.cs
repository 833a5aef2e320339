/*
 * Marks whether an FFmpeg build is certified or incompatible.
 */
namespace ArchiveWitness.Core.Services;

public enum FfmpegCompatibilityStatus
{
    Incompatible,
    Certified
}
