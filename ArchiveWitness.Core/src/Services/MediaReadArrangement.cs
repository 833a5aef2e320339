/*
 * Ways to arrange media reads: a separate pass, shared hashing, or inherited.
 */
namespace ArchiveWitness.Core.Services;

public enum MediaReadArrangement
{
    SeparateFilePass = 0,
    SharedWithStoredByteHash = 1,
    InheritedByArchiveSync = 2,
}
