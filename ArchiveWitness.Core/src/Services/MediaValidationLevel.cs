/*
 * Two validation depths, probe or full decode, with Probe as the default.
 */
namespace ArchiveWitness.Core.Services;

public enum MediaValidationLevel
{
    Probe = 0,
    FullDecode = 1,
}
