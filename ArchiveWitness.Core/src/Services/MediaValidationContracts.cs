namespace ArchiveWitness.Core.Services;

/// <summary>
/// A later filesystem observation of a media source, recorded as size and
/// last-write time.
/// </summary>
public sealed record MediaSourceFileObservation(long FileSize, DateTimeOffset LastWriteTimeUtc)
{
    public MediaSourceFileObservation Normalize()
    {
        // A negative size cannot come from a real file, so it is rejected before the time is
        // converted to UTC.
        if (FileSize < 0) { throw new ArgumentOutOfRangeException(nameof(FileSize)); }
        return this with { LastWriteTimeUtc = LastWriteTimeUtc.ToUniversalTime() };
    }
}

/// <summary>
/// Authority identity for a media source's source-digest association.
/// </summary>
public sealed record MediaSourceDigestBinding(Guid ObservationId, FileDigestAlgorithm Algorithm, string Digest, long FileSize, DateTimeOffset LastWriteTimeUtc)
{
    public MediaSourceDigestBinding Normalize()
    {
        // An empty observation id would tie the digest to no observation, so it is refused.
        if (ObservationId == Guid.Empty) { throw new ArgumentException(LegacyOperationText.Template(OperationReason.Media_MediaValidationContracts_Normalize_AMediaValidationSource_Text, false), nameof(ObservationId)); }
        if (FileSize < 0) { throw new ArgumentOutOfRangeException(nameof(FileSize)); }
        // The digest is normalized by its algorithm so equal digests compare equal regardless of
        // how they were written.
        var normalized = new FileDigestValue(Algorithm, Digest).Normalize();
        return this with { Digest = normalized.Value };
    }
}
