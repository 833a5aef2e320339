namespace ArchiveWitness.Core.Services;

/// <summary>
/// Declares one resource claim and the effect the claiming operation has on it.
/// </summary>
public sealed record ResourceClaimDefinition(
    ResourceKind ResourceKind,
    string ResourceKey,
    ResourceEffect Effects,
    string? DisplayName = null);

/// <summary>
/// Persisted ownership row.
/// </summary>
public sealed record PersistentResourceClaimRecord(
    Guid JobId,
    ResourceKind ResourceKind,
    string ResourceKey,
    ResourceEffect Effects,
    string DisplayName,
    DateTimeOffset CreatedAtUtc);

/// <summary>Canonical resource-key construction.</summary>
public static class ResourceClaimKeys
{
    /// <summary>
    /// File and archive keys share one format, so they are kept apart only by ResourceKind.
    /// </summary>
    public static string File(Guid fileId) => RequiredId(fileId, nameof(fileId));

    /// <summary>
    /// The checksum is trimmed and lower-cased, so "ABC " and "abc" name the same duplicate group
    /// within one archive.
    /// </summary>
    public static string DuplicateGroup(Guid archiveId, string checksum)
        => RequiredId(archiveId, nameof(archiveId)) + ':' + Required(checksum, nameof(checksum)).ToLowerInvariant();

    public static string Archive(Guid archiveId) => RequiredId(archiveId, nameof(archiveId));

    /// <summary>
    /// Keys are case-folded and use forward slashes with no leading slash, so "Docs\\A.txt" and
    /// "/docs/a.txt" under one archive both yield "&lt;archive-id&gt;:docs/a.txt".
    /// </summary>
    public static string RelativePath(Guid archiveId, string relativePath)
        => RequiredId(archiveId, nameof(archiveId)) + ':' +
           Required(relativePath, nameof(relativePath)).Replace('\\', '/').TrimStart('/').ToLowerInvariant();

    /// <summary>Returns a folder-tree key with a trailing slash.</summary>
    public static string Subtree(Guid archiveId, string folder)
        => RelativePath(archiveId, folder).TrimEnd('/') + '/';

    /// <summary>
    /// An empty Guid is rejected rather than formatted, so no key can ever be the all-zero
    /// identifier; "D" gives the hyphenated 36-character form.
    /// </summary>
    private static string RequiredId(Guid value, string parameterName)
        => value == Guid.Empty
            ? throw new ArgumentException(LegacyOperationText.Template(OperationReason.Jobs_ResourceClaimPolicy_RequiredId_ANonEmptyIdentifier_Text, false), parameterName)
            : value.ToString("D");

    private static string Required(string value, string parameterName)
    {
        // Null, empty or whitespace-only input throws before trimming, so a trimmed value is never
        // empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }
}

/// <summary>One live job resource relationship used for blocker explanations and fork policy.</summary>
public sealed record ResourceClaim(
    Guid JobId,
    string JobName,
    PersistentJobState JobState,
    ResourceKind ResourceKind,
    string ResourceKey,
    ResourceEffect Effects,
    string? DisplayName = null);

/// <summary>A resource an action observes as a selected input.</summary>
public sealed record ActionResourceDependency(
    ResourceKind ResourceKind,
    string ResourceKey,
    ResourceEffect InvalidatedBy,
    string FactDescription);

/// <summary>
/// The result of asking whether an action may start, with the blocking job and resource when it may not.
/// </summary>
public sealed record ActionAvailability(
    bool IsAllowed,
    Guid? BlockingJobId = null,
    string? BlockingJobName = null,
    ResourceKind? BlockingResourceKind = null,
    string? BlockingResource = null,
    ResourceEffect BlockingEffects = ResourceEffect.None,
    string? FactDescription = null,
    string? Explanation = null)
{
    /// <summary>
    /// One shared instance; every blocker field stays null or None.
    /// </summary>
    public static ActionAvailability Allowed { get; } = new(true);
}
