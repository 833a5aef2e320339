/*
 * Names the phases of an archive scan, from Discovering to Cataloging.
 */
namespace ArchiveWitness.Core.Services;

public enum ArchiveScanPhase
{
    Discovering,
    Hashing,
    Finalizing,
    ValidatingMedia,
    Cataloging
}
