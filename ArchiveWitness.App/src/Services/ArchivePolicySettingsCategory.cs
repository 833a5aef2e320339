/*
 * Names five groups of archive policy settings, from checksums to open write access.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

public enum ArchivePolicySettingsCategory
{
    Checksums,
    FileScope,
    ContentReads,
    StartupRefresh,
    OpenWriteAccess
}
