/*
 * Job result categories with explicit values 0 to 11, so the numbers stay fixed if members are
 * reordered.
 */
namespace ArchiveWitness.Core.Services;

public enum JobResultCategory
{
    Completed = 0,
    Findings = 1,
    Warnings = 2,
    Errors = 3,
    Skipped = 4,
    New = 5,
    Changed = 6,
    Missing = 7,
    Unchanged = 8,
    RemovedObservations = 9,
    StillMissing = 10,
    NewlyMissing = 11,
}
