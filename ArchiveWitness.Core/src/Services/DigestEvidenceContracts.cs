/*
 * Holds file digests and the records built around them. FileDigestValue.Normalize trims,
 * lowercases and checks a hex digest against its algorithm's length, then returns a copy.
 * Observations tie a digest to the file size and last-write time it was computed from, references
 * carry approval and optional supersession times, and display values can pair a digest with an
 * accepted reference digest.
 */
using System;
using System.Linq;

namespace ArchiveWitness.Core.Services;

/// <summary>Carries a digest and names its algorithm in the same value.</summary>
public sealed record FileDigestValue(FileDigestAlgorithm Algorithm, string Value)
{
    public FileDigestValue Normalize()
    {
        // A null Value throws before any length check. Trimming first lets surrounding whitespace
        // pass.
        var normalized = Value?.Trim().ToLowerInvariant()
            ?? throw new ArgumentNullException(nameof(Value));
        // The expected length is one hex character per four bits, so SHA-256 gives 256 / 4 = 64.
        // An unlisted enum value throws.
        var length = Algorithm switch
        {
            FileDigestAlgorithm.Md5 => 32,
            FileDigestAlgorithm.Sha1 => 40,
            FileDigestAlgorithm.Sha256 => 64,
            FileDigestAlgorithm.Sha512 => 128,
            FileDigestAlgorithm.Blake3 => 64,
            _ => throw new ArgumentOutOfRangeException(nameof(Algorithm), Algorithm, LegacyOperationText.Template(OperationReason.Checksums_DigestEvidenceContracts_Normalize_UnknownDigestAlgorithm_Text))
        };

        // For example, a trimmed 40-character SHA-1 string passes only if every character is a hex
        // digit.
        if (normalized.Length != length || normalized.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new FormatException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Checksums_DigestEvidenceContracts_Normalize_RequiresExactlyHexadecimalCharacters_Text),
                Algorithm,
                length));
        }

        // The result is a new record with the same Algorithm. The original instance is left
        // unchanged.
        return this with { Value = normalized };
    }
}

/// <summary>Records one computed digest together with its disposable file-state coordinates.</summary>
public sealed record FileDigestObservation(
    Guid Id,
    Guid FileId,
    FileDigestAlgorithm Algorithm,
    string Digest,
    DigestEvidenceProvenance Provenance,
    string Source,
    DateTimeOffset ObservedAtUtc,
    long FileSize,
    DateTimeOffset LastWriteTimeUtc,
    bool IsCurrent);

/// <summary>Records the persistent source of truth for a file checksum.</summary>
public sealed record FileDigestReference(
    Guid Id,
    Guid FileId,
    FileDigestAlgorithm Algorithm,
    string Digest,
    DigestEvidenceProvenance Provenance,
    string Source,
    DateTimeOffset ApprovedAtUtc,
    DateTimeOffset? SupersededAtUtc);

/// <summary>Represents a checksum emitted for user visibility.</summary>
public sealed record FileDigestDisplayValue(
    Guid FileId,
    FileDigestAlgorithm Algorithm,
    string Digest,
    bool IsCurrentObservation,
    bool HasAcceptedReference = false,
    string? AcceptedReferenceDigest = null);
