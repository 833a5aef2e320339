/*
 * The three answers to a checksum-evidence choice: cancel, use available checks, or read every
 * file again.
 */
using Avalonia.Controls;

namespace ArchiveWitness.App.Services;

public enum ChecksumEvidenceChoice
{
    Cancel,
    UseAvailableChecks,
    ReadEveryFileAgain
}
