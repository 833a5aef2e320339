/*
 * Holds the settings for one archive scan as an immutable record, with named presets for refresh,
 * initialization, hashing unexpected files and verification, plus recovery variants. The presets
 * differ in whether files are hashed, whether files with unchanged metadata are skipped, whether
 * successful reads are approved, and which content read scope applies. Derived presets such as
 * StartupRefresh use a `with` copy, so they keep every other setting of their base. Optional
 * parameters left out default to null or false.
 */
using ArchiveWitness.Core;

namespace ArchiveWitness.Core.Services;

public sealed record ArchiveScanOptions(
    HashingOptions Hashing,
    bool HashFiles,
    bool SkipFilesWhoseMetadataIsUnchanged,
    bool ApproveSuccessfulReads,
    ArchiveContentReadScope? ContentReadScope = null,
    bool RecoveryMode = false,
    IReadOnlyList<Guid>? IncludedFileIds = null,
    FileScopePolicy? FileScopePolicy = null,
    bool UseExplicitHashAlgorithms = false,
    IReadOnlyList<ChecksumManifestEntry>? ManifestCandidates = null,
    ArchiveInventoryChangeGuard? InventoryChangeGuard = null,
    string? DecisionEvidenceChoice = null,
    Guid? PresentationJobId = null,
    bool ReuseAcceptanceChecksums = false,
    bool RegistrationListing = false)
{
    /// <summary>
    /// Refresh reads no content: it neither hashes nor approves, and it leaves ContentReadScope
    /// null.
    /// </summary>
    public static ArchiveScanOptions Refresh { get; } = new(
        HashingOptions.Default,
        HashFiles: false,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: false);
    /// <summary>
    /// Only the startup inventory change guard differs from Refresh.
    /// </summary>
    public static ArchiveScanOptions StartupRefresh { get; } = Refresh with { InventoryChangeGuard = ArchiveInventoryChangeGuard.StartupDefault };
    /// <summary>
    /// InitializeArchive and RecoveryCreateReferences are the only presets that approve successful
    /// reads, both limited to expected files that lack a reference checksum.
    /// </summary>
    public static ArchiveScanOptions InitializeArchive { get; } = new(
        HashingOptions.Default,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: true,
        ArchiveContentReadScope.ExpectedFilesWithoutReferenceChecksum);
    public static ArchiveScanOptions HashUnexpectedFiles { get; } = new(
        HashingOptions.Default,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: false,
        ArchiveContentReadScope.ObservedFilesWithoutReferenceChecksum);
    public static ArchiveScanOptions VerifyFlagged { get; } = new(
        HashingOptions.Default,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: false,
        ArchiveContentReadScope.FlaggedFilesWithReferenceChecksum);
    /// <summary>
    /// VerifyAll and RecoveryVerifyAll are the only presets that do not skip files with unchanged
    /// metadata, so every file with a reference checksum is reread.
    /// </summary>
    public static ArchiveScanOptions VerifyAll { get; } = new(
        HashingOptions.Default,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: false,
        ApproveSuccessfulReads: false,
        ArchiveContentReadScope.AllFilesWithReferenceChecksum);
    /// <summary>
    /// Each recovery preset mirrors a normal one but uses DelicateDrive hashing and sets
    /// RecoveryMode.
    /// </summary>
    public static ArchiveScanOptions RecoveryCreateReferences { get; } = new(
        HashingOptions.DelicateDrive,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: true,
        ArchiveContentReadScope.ExpectedFilesWithoutReferenceChecksum,
        RecoveryMode: true);
    public static ArchiveScanOptions RecoveryHashUnexpectedFiles { get; } = new(
        HashingOptions.DelicateDrive,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: true,
        ApproveSuccessfulReads: false,
        ArchiveContentReadScope.ObservedFilesWithoutReferenceChecksum,
        RecoveryMode: true);
    public static ArchiveScanOptions RecoveryVerifyAll { get; } = new(
        HashingOptions.DelicateDrive,
        HashFiles: true,
        SkipFilesWhoseMetadataIsUnchanged: false,
        ApproveSuccessfulReads: false,
        ArchiveContentReadScope.AllFilesWithReferenceChecksum,
        RecoveryMode: true);
}
