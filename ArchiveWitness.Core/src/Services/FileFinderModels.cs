/*
 * Defines the request and result records for finding catalog files by checksum, where Normalize
 * returns a checked and tidied copy of a request.
 */
namespace ArchiveWitness.Core.Services;

public sealed record FileFinderRequest(
    Guid ArchiveId,
    string SourceRelativePath,
    IReadOnlyList<FileDigestValue> Checksums,
    long? SourceSize = null,
    int Limit = 100)
{
    /// <summary>
    /// Returns a copy and leaves this record unchanged. An empty archive id throws, and a null
    /// checksum list becomes empty. Each checksum is normalized before Distinct, so duplicates
    /// collapse under the value's own equality. A negative size becomes null, and Limit is clamped,
    /// so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public FileFinderRequest Normalize()
    {
        if (ArchiveId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_FileFinderService_Normalize_ATargetArchiveIs_Text, false), nameof(ArchiveId));

        var path = OrderedPathMappingPolicy.NormalizeRelativePath(SourceRelativePath);
        var checksums = (Checksums ?? [])
            .Select(value => value.Normalize())
            .Distinct()
            .ToArray();

        return this with
        {
            SourceRelativePath = path,
            Checksums = checksums,
            SourceSize = SourceSize is >= 0 ? SourceSize : null,
            Limit = Math.Clamp(Limit, 1, 500)
        };
    }
}

public sealed record FileFinderCatalogFile(
    Guid FileId,
    Guid ArchiveId,
    string RelativePath,
    long Size,
    ArchiveWitness.Core.Domain.LocationRole LocationRole,
    FileScopeTreatment ScopeTreatment,
    ArchiveWitness.Core.Domain.PresenceState PresenceState);

public sealed record FileFinderChecksumMatch(
    FileFinderCatalogFile File,
    FileDigestValue Checksum,
    FileFinderEvidenceStrength Strength,
    DateTimeOffset? EvidenceAtUtc);
