/*
 * Records for media validation: one validation outcome, the evidence entry that ties an outcome to
 * a file, and a job request naming the files and level to validate. The outcome's counters are
 * worked out from its optional per-stream list.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record MediaValidationResult(MediaState State, MediaValidationLevel Level, string Validator, DateTimeOffset StartedAtUtc, TimeSpan Duration, string Format,
    string Diagnostic, string? ValidatorVersion = null, string PolicyId = "legacy", int PolicyVersion = 1,
    MediaReadArrangement ReadArrangement = MediaReadArrangement.SeparateFilePass,
    MediaSourceDigestBinding? SourceDigest = null, IReadOnlyList<MediaStreamValidation>? Streams = null,
    MediaSourceFileObservation? SourceFile = null, string? JobLogFilePath = null)
{
    /// <summary>
    /// Warning also counts as valid: the media decoded, with warnings.
    /// </summary>
    public bool IsValid => State is MediaState.Valid or MediaState.Warning;
    public int RequestedStreamCount => Streams?.Count(stream => stream.Requested) ?? 0;
    /// <summary>
    /// Only streams that are both requested and at end of stream count, so an unrequested stream
    /// that finished never adds here.
    /// </summary>
    public int CompletedStreamCount => Streams?.Count(stream => stream.Requested && stream.ReachedEndOfStream) ?? 0;
    /// <summary>
    /// False when Streams is null or nothing was requested; with 3 requested and 2 at end, 3 != 2
    /// gives false.
    /// </summary>
    public bool AllRequestedStreamsReachedEnd => RequestedStreamCount > 0 && RequestedStreamCount == CompletedStreamCount;
}

public sealed record MediaValidationEvidence(Guid Id, Guid FileId, MediaValidationResult Result, long RecordedSequence = 0, Guid? InheritedFromValidationId = null);

/// <summary>
/// Policy defaults here are "ffmpeg-audio-video-streams" version 2, unlike the result's "legacy"
/// version 1 defaults.
/// </summary>
public sealed record MediaValidationJobDefinition(
    IReadOnlyList<Guid> FileIds,
    MediaValidationLevel Level,
    TimeSpan Timeout,
    bool DelicateDrive,
    string PolicyId = "ffmpeg-audio-video-streams",
    int PolicyVersion = 2);
