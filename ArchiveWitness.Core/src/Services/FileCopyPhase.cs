/*
 * Names the phases of copying a file, from source check to staged verification.
 */
namespace ArchiveWitness.Core.Services;

public enum FileCopyPhase
{
    CheckingSource,
    Copying,
    VerifyingCopy,
    ConfirmingSource,
    VerifyingStagedCopy
}
