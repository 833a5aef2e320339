namespace ArchiveWitness.Core;

/// <summary>
/// The line layouts of checksum manifests that <see cref="DigestFormatDetector"/> tells apart.
/// </summary>
public enum DigestFormat
{
    Unknown,
    /// <summary>"digest  path" or "digest *path", as sha256sum and md5sum write.</summary>
    CoreutilsFormat,
    /// <summary>"ALGO (path) = digest".</summary>
    BsdFormat,
    /// <summary>"BLAKE3 (path) = digest", or b3sum's "digest  path".</summary>
    BlakeFormat,
    /// <summary>"path CRC32" simple file verification lines.</summary>
    Sfv
}

public enum HashAlgorithmType
{
    MD5,
    SHA1,
    SHA256,
    SHA512,
    BLAKE3
}

/// <summary>
/// One manifest line as <see cref="ManifestEntryParser"/> reads it: the algorithm, the digest text
/// and the path it names.
/// </summary>
public sealed record ParsedManifestEntry(HashAlgorithmType Algorithm, string Digest, string Path);
