/*
 * Interface density choice, where Comfortable is the zero default value.
 */
namespace ArchiveWitness.Core.Services;

public enum InterfaceDensity
{
    Comfortable = 0,
    Compact = 1,
}
