/*
 * Declares the immutable records and enums that describe a media validation run: the request, the
 * validating tools' versions, and per-stream results.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ArchiveWitness.Core.Services;

public enum MediaValidationLevel
{
    Normal,
    Quick
}

/// <summary>
/// Only Path, Level and Timeout must be given; the policy id, version 2 and both null callbacks are
/// defaults.
/// </summary>
public sealed record MediaValidationRequest(
    string Path,
    MediaValidationLevel Level,
    TimeSpan Timeout,
    MediaSourceDigestBinding? SourceDigest = null,
    string PolicyId = "ffmpeg-audio-video-streams",
    int PolicyVersion = 2,
    Action<string>? LiveOutput = null,
    Action<string>? LiveProgress = null);

public sealed record MediaValidatorInfo(
    string Name,
    string FfmpegVersion,
    string FfprobeVersion,
    string ToolSource,
    FfmpegCompatibilityStatus CompatibilityStatus = FfmpegCompatibilityStatus.Certified,
    string? CompatibilityDiagnostic = null,
    string? FfmpegRelease = null,
    string? FfprobeRelease = null)
{
    /// <summary>
    /// Ordinal comparison, so case differences count; "6.1" and "6.1" give "6.1", while "6.1" and
    /// "6.0" give "6.1; 6.0".
    /// </summary>
    public string Version => string.Equals(FfmpegVersion, FfprobeVersion, StringComparison.Ordinal)
        ? FfmpegVersion
        : $"{FfmpegVersion}; {FfprobeVersion}";
}

public enum MediaStreamKind
{
    Unknown,
    Audio,
    Video,
    Subtitle,
    Attachment,
    Data
}

/// <summary>
/// Audio and video detail fields are nullable and default to null when not supplied.
/// </summary>
public sealed record MediaStreamValidation(
    int StreamIndex,
    MediaStreamKind Kind,
    string Codec,
    bool Requested,
    bool ReachedEndOfStream,
    int? SampleRate = null,
    int? Channels = null,
    string? ChannelLayout = null,
    string? SampleFormat = null,
    int? Width = null,
    int? Height = null,
    bool IsAttachedPicture = false);
