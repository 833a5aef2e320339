/*
 * Immutable records hold one peer's catalog view of a file and of a duplicate relationship between
 * two files. The file record computes its checks from its stored states, and each check builds on
 * the one before it: presence, then current content evidence, then verified accepted content.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record PeerCatalogFileSnapshot(
    Guid FileId,
    Guid ArchiveId,
    string RelativePath,
    LocationRole LocationRole,
    FileScopeTreatment ScopeTreatment,
    PresenceState PresenceState,
    ChecksumState ChecksumState,
    VerificationRequirement VerificationRequirement,
    DateTimeOffset? LastVerifiedAtUtc,
    IReadOnlyDictionary<FileDigestAlgorithm, string> CurrentDigests,
    IReadOnlyDictionary<FileDigestAlgorithm, string> ActiveReferences,
    ArchiveSyncCurrentFileState? CurrentState = null,
    IReadOnlyList<string>? AcceptedPreviousPaths = null)
{
    public bool IsPresent => PresenceState == PresenceState.Present;
    public bool CanReadContent() => IsPresent && ScopeTreatment == FileScopeTreatment.Protected;
    /// <summary>
    /// An empty digest dictionary counts as no evidence, even when the file is present and current.
    /// </summary>
    public bool HasCurrentContentEvidence =>
        IsPresent &&
        VerificationRequirement == VerificationRequirement.Current &&
        CurrentDigests.Count > 0;
    /// <summary>
    /// Passes only if at least one active reference equals the current digest for its algorithm,
    /// ignoring case, and no reference contradicts one. References whose algorithm has no current
    /// digest are skipped. Example: references {SHA256:ab, MD5:cd} with current {SHA256:AB} pass,
    /// while current {SHA256:AB, MD5:ff} fails.
    /// </summary>
    public bool HasVerifiedAcceptedContent =>
        LocationRole == LocationRole.Expected &&
        ScopeTreatment == default &&
        ChecksumState == ChecksumState.Match &&
        HasCurrentContentEvidence &&
        ActiveReferences.Any(reference => CurrentDigests.TryGetValue(reference.Key, out var current) &&
            string.Equals(current, reference.Value, StringComparison.OrdinalIgnoreCase)) &&
        ActiveReferences.All(reference => !CurrentDigests.TryGetValue(reference.Key, out var current) ||
            string.Equals(current, reference.Value, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Either condition alone is enough, whatever the scope treatment or location role.
    /// </summary>
    public bool NeedsRestoration =>
        PresenceState == PresenceState.Missing ||
        ChecksumState == ChecksumState.Mismatch;
}

public sealed record PeerDuplicateRelationshipSnapshot(
    Guid TargetFileId,
    Guid SourceFileId,
    Guid SourceArchiveId,
    string? SourceArchiveName,
    string SourceRelativePath,
    FileDigestAlgorithm Algorithm,
    string AuthorizedDigest,
    string SourceCurrentDigest,
    PresenceState SourcePresenceState,
    VerificationRequirement SourceVerificationRequirement,
    DateTimeOffset? SourceLastVerifiedAtUtc);
