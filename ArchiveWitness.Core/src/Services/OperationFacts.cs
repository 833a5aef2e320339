/*
 * Bit flags for operation facts; each member is a distinct power of two, so members combine with
 * bitwise OR.
 */
namespace ArchiveWitness.Core.Services;

[Flags]
public enum OperationFacts
{
    None = 0,
    ArchiveIdentity = 1,
    ArchiveRoot = 2,
    Inventory = 4,
    ContentHashes = 8,
    DuplicateFindings = 16,
    LocationFindings = 32,
    PhysicalPaths = 64,
    References = 128,
    MediaResults = 256,
}
