/*
 * Carries a confirmed removal of an archive folder, with its mode and file, byte and directory
 * totals, plus per-path entries.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Services;

public sealed record ArchiveRemovalDefinition(
    ArchiveCatalog Archive,
    string Folder,
    bool EntireFolder,
    ArchiveDeleteMode Mode,
    DateTimeOffset ConfirmedAtUtc,
    long Files,
    long Bytes,
    long Directories);

public sealed record ArchiveRemovalEntry(
    string RelativePath,
    bool IsDirectory,
    long Size);
