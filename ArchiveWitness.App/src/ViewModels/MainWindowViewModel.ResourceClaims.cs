/*
 * Turns job intent into sorted, de-duplicated resource claim definitions that are queued as
 * leases. Operation facts are first mapped to resource effects, then expanded into archive-level,
 * per-file, duplicate-group or relative-path claims. Every builder funnels its claims through
 * NormalizeClaimDefinitions, so claims that share a kind and key merge into one and the output
 * order is stable. Scan claims take the per-file route only when hashing is on and there are at
 * most 10,000 present, content-protected candidates. Persisted jobs are rebuilt from their JSON
 * definition where possible, and otherwise fall back to archive-level claims built from their
 * stored archive IDs and change mask.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Normalizes claim identities before queueing: empty claims are dropped, keys
    /// are trimmed, and claims with the same identity merge into one.
    /// </summary>
    private static ResourceClaimDefinition[] NormalizeClaimDefinitions(
        IEnumerable<ResourceClaimDefinition> claims) =>
        claims
            .Where(static claim => claim.Effects != ResourceEffect.None &&
                                   !string.IsNullOrWhiteSpace(claim.ResourceKey))
            .Select(static claim => claim with { ResourceKey = claim.ResourceKey.Trim() })
            .GroupBy(
                static claim => (claim.ResourceKind, claim.ResourceKey),
                ResourceClaimDefinitionIdentityComparer.Instance)
            .Select(static group => new ResourceClaimDefinition(
                group.Key.Item1,
                group.Key.ResourceKey,
                group.Aggregate(ResourceEffect.None, static (effects, claim) =>
                    effects | claim.Effects),
                group.Select(static claim => claim.DisplayName)
                     .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))))
            .OrderBy(static claim => claim.ResourceKind)
            .ThenBy(static claim => claim.ResourceKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Pairs the claim array with an identity lookup keyed by (kind, key). Pass normalize false
    /// only when the caller already holds normalized claims; otherwise the raw sequence is used as
    /// given.
    /// </summary>
    private static PreparedResourceClaimSet PrepareResourceClaimSet(
        IEnumerable<ResourceClaimDefinition> claims,
        bool normalize = true)
    {
        var claimArray = normalize
            ? NormalizeClaimDefinitions(claims)
            : claims.ToArray();
        // The dictionary uses the same identity comparer as the grouping in
        // NormalizeClaimDefinitions, so lookups match the identities that normalization merged.
        var claimsByIdentity = new Dictionary<(ResourceKind ResourceKind, string ResourceKey), ResourceClaimDefinition>(
            ResourceClaimDefinitionIdentityComparer.Instance);
        // The indexer overwrites rather than throws. With un-normalized input that holds duplicate
        // identities, the later claim wins in the lookup, while both stay in the array.
        foreach (var claim in claimArray)
            claimsByIdentity[(claim.ResourceKind, claim.ResourceKey)] = claim;
        return new(claimArray, claimsByIdentity);
    }

    /// <summary>
    /// Tests each fact flag on its own and ORs in the matching effects, so combined facts build up.
    /// For example, References | MediaResults gives a result that includes UpdateCalculatedChecksum
    /// and UpdateMediaValidation.
    /// </summary>
    private static ResourceEffect ToResourceEffects(OperationFacts facts)
    {
        var effects = ResourceEffect.None;
        if ((facts & (OperationFacts.None |
                      OperationFacts.PhysicalPaths)) != 0)
            effects |= ResourceEffect.None;
        if ((facts & OperationFacts.References) != 0)
            effects |= ResourceEffect.None | ResourceEffect.UpdateCalculatedChecksum;
        if ((facts & OperationFacts.PhysicalPaths) != 0)
            effects |= ResourceEffect.UpdateMetadata | ResourceEffect.None;
        if ((facts & OperationFacts.ContentHashes) != 0)
            effects |= ResourceEffect.UpdateDuplicateRelationships;
        if ((facts & OperationFacts.ContentHashes) != 0)
            effects |= ResourceEffect.None;
        if ((facts & OperationFacts.References) != 0)
            effects |= ResourceEffect.None;
        if ((facts & OperationFacts.References) != 0)
            effects |= ResourceEffect.None;
        if ((facts & OperationFacts.MediaResults) != 0)
            effects |= ResourceEffect.UpdateMediaValidation;
        return effects;
    }

    /// <summary>
    /// Builds archive-level claims for jobs that have no finer-grained targets. An empty archive
    /// list yields an empty array.
    /// </summary>
    private static ResourceClaimDefinition[] CreateArchiveClaimDefinitions(
        IEnumerable<Guid> archiveIds,
        OperationFacts changes)
    {
        var effects = ToResourceEffects(changes);
        var claims = new List<ResourceClaimDefinition>();
        // Distinct stops a repeated archive ID from producing repeated claims before normalization
        // runs.
        foreach (var archiveId in archiveIds.Distinct())
        {
            // The inventory claim and the reference-set claim share this key but differ in kind,
            // so normalization keeps them apart.
            var key = ResourceClaimKeys.Archive(archiveId);
            var archiveEffects = effects & ~ResourceEffect.None;
            if (archiveEffects != ResourceEffect.None)
            {
                // The display name comes from a localized format string with the archive ID filled
                // in, using the current culture.
                claims.Add(new(
                    ResourceKind.ArchiveInventory,
                    key,
                    archiveEffects,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Jobs.ResourceClaims_CreateArchiveClaimDefinitions_Archive_Text,
                        archiveId)));
            }
            if ((effects & ResourceEffect.None) != 0)
            {
                claims.Add(new(
                    ResourceKind.ArchiveReferenceSet,
                    key,
                    ResourceEffect.None,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Jobs.ResourceClaims_CreateArchiveClaimDefinitions_ArchiveReferenceSet_Text,
                        archiveId)));
            }
        }
        // Normalization merges and sorts the inventory and reference-set claims of every archive
        // into one ordered array.
        return NormalizeClaimDefinitions(claims);
    }

    /// <summary>
    /// Emits one File claim per distinct record ID, named by its relative path. The duplicate-group
    /// and relative-path claims are added only when their flags are set.
    /// </summary>
    private static ResourceClaimDefinition[] CreateFileClaimDefinitions(
        IEnumerable<FileIntegrityRecord> files,
        ResourceEffect effects,
        bool includeDuplicateGroups = false,
        bool includePaths = false)
    {
        var claims = new List<ResourceClaimDefinition>();
        // DistinctBy keeps the first record for each ID, so a file listed twice contributes its
        // claims once.
        foreach (var file in files.DistinctBy(static record => record.Id))
        {
            claims.Add(new(
                ResourceKind.File,
                ResourceClaimKeys.File(file.Id),
                effects,
                file.RelativePath));
            // Files without a current digest get no duplicate-group claim even when
            // includeDuplicateGroups is true.
            if (includeDuplicateGroups && file.CurrentDigest is { } digest)
            {
                // The key is built from the archive ID and an "Algorithm:Value" string. Files in
                // one archive with the same digest therefore pass identical inputs, and
                // normalization merges their claims into one shared group claim.
                claims.Add(new(
                    ResourceKind.DuplicateGroup,
                    ResourceClaimKeys.DuplicateGroup(
                        file.ArchiveId,
                        $"{digest.Algorithm}:{digest.Value}"),
                    ResourceEffect.UpdateDuplicateRelationships |
                        (effects & ResourceEffect.None),
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Jobs.ResourceClaims_CreateFileClaimDefinitions_DuplicateGroup_Text,
                        digest.Value[..Math.Min(12, digest.Value.Length)])));
            }
            // The path claim carries only the part of the file's effects that survives the mask
            // below, which includes UpdateCalculatedChecksum and UpdateLocation.
            if (includePaths)
            {
                claims.Add(new(
                    ResourceKind.RelativePath,
                    ResourceClaimKeys.RelativePath(file.ArchiveId, file.RelativePath),
                    effects & (ResourceEffect.None |
                               ResourceEffect.None |
                               ResourceEffect.UpdateCalculatedChecksum |
                               ResourceEffect.None |
                               ResourceEffect.UpdateLocation),
                    file.RelativePath));
            }
        }
        // Normalizing here merges the duplicate-group claims that several files produced for the
        // same digest.
        return NormalizeClaimDefinitions(claims);
    }

    /// <summary>
    /// Resolves local scan intent into lease grants. Scans without hashing stay
    /// archive-only. With hashing enabled, when the candidate count is small enough
    /// (&lt;= 10,000 files), each candidate acquires its
    /// <see cref="ResourceKind.File"/> lease and its shared
    /// <see cref="ResourceKind.DuplicateGroup"/> lease; larger candidate sets stay
    /// archive-only to avoid unbounded durable row growth.
    /// </summary>
    private async Task<ResourceClaimDefinition[]> CreateArchiveScanClaimDefinitionsAsync(
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        CancellationToken cancellationToken = default)
    {
        // A scan without hashing reads no file content, so only archive-level claims derived from
        // the scan's change facts are needed.
        if (!options.HashFiles)
        {
            return CreateArchiveClaimDefinitions(
                new[] { archive.Id },
                GetArchiveScanChanges(options));
        }

        // Only these scopes restrict the scan to listed files. Other scopes ignore IncludedFileIds
        // and consider the whole archive.
        var requiresNarrowClaims = options.ContentReadScope is
            ArchiveContentReadScope.FlaggedFilesWithReferenceChecksum or
            ArchiveContentReadScope.AllFilesWithReferenceChecksum or
            ArchiveContentReadScope.SelectedFiles or
            ArchiveContentReadScope.SelectedFiles;

        // ToHashSet drops repeated IDs. A null IncludedFileIds stays null, and the code then loads
        // every file of the archive.
        var includedFileIds = requiresNarrowClaims
            ? options.IncludedFileIds?.ToHashSet()
            : null;

        // The targeted lookup by ID is used only when the store implements
        // ITargetedFileCatalogStore. Any other store falls back to loading all files of the
        // archive.
        var archiveFiles = includedFileIds is not null && _catalogStore is ITargetedFileCatalogStore targetedFileStore
            ? await targetedFileStore.GetFilesAsync(
                includedFileIds,
                cancellationToken)
            : await _catalogStore.GetFilesForArchiveAsync(
                archive.Id,
                cancellationToken);
        // Files that are not present cannot be read by the scan, so they produce no claims.
        archiveFiles = archiveFiles
            .Where(file => file.PresenceState == PresenceState.Present)
            .ToArray();

        // Collect the digest algorithms already referenced per file for the scopes
        // that compare against stored digests.
        var referenceAlgorithms = new Dictionary<Guid, HashSet<FileDigestAlgorithm>>();
        if (options.ContentReadScope is ArchiveContentReadScope.AllFilesWithReferenceChecksum or
            ArchiveContentReadScope.AcceptCurrentVersions or
            ArchiveContentReadScope.SelectedFiles &&
            _catalogStore is IFileDigestStore digestReferenceStore)
        {
            foreach (var reference in await digestReferenceStore.GetActiveArchiveDigestReferencesAsync(
                         archive.Id,
                         cancellationToken))
            {
                if (!referenceAlgorithms.TryGetValue(reference.FileId, out var existing))
                {
                    existing = new HashSet<FileDigestAlgorithm>();
                    referenceAlgorithms.Add(reference.FileId, existing);
                }
                existing.Add(reference.Algorithm);
            }
        }

        var configuredAlgorithms = (options.Hashing.Algorithms ?? [options.Hashing.PrimaryAlgorithm])
            .Prepend(options.Hashing.PrimaryAlgorithm)
            .Distinct()
            .ToArray();

        // Row and duplicate-group leases cover every present, content-protected file the scan may
        // read.
        var claimFiles = archiveFiles
            .Where(file => file.IsContentProtected &&
                           file.PresenceState == PresenceState.Present)
            .ToArray();

        // These change facts drive the effects on whichever claims are returned below, with
        // UpdatePresence always added.
        var changes = GetArchiveScanChanges(options);

        // Above 10,000 candidates, a single ArchiveInventory claim replaces the per-file claims.
        // At exactly 10,000, per-file and duplicate-group claims are still emitted.
        if (claimFiles.Length > 10_000)
        {
            // The archive-wide claim is named with the archive's name rather than its ID.
            return
            [
                new(
                    ResourceKind.ArchiveInventory,
                    ResourceClaimKeys.Archive(archive.Id),
                    ToResourceEffects(changes) | ResourceEffect.UpdatePresence,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Jobs.ResourceClaims_CreateArchiveScanClaimDefinitionsAsync_Archive_Text,
                        archive.Name)),
            ];
        }

        // With no protected, present candidates, this returns an empty array, so the hashed scan
        // queues no claims at all.
        return CreateFileClaimDefinitions(
            claimFiles,
            ToResourceEffects(changes) | ResourceEffect.UpdatePresence,
            includeDuplicateGroups: true,
            includePaths: false);
    }

    /// <summary>
    /// Rebuilds the claims of a persisted job from its kind and definition JSON. When a recognized
    /// kind cannot be rebuilt, because the JSON is malformed, the definition is null, or its
    /// archive or target is missing, control falls through to the archive-level claims at the end.
    /// </summary>
    private async Task<ResourceClaimDefinition[]> ReconstructClaimDefinitionsAsync(
        PersistentJobRecord record,
        CancellationToken cancellationToken)
    {
        if (string.Equals(record.Kind, "archive.content-scan", StringComparison.Ordinal))
        {
            try
            {
                var definition = JsonSerializer.Deserialize<ArchiveContentJobDefinition>(
                    record.DefinitionJson);
                var archives = await _catalogStore.GetArchivesAsync(cancellationToken);
                // A null definition makes this comparison against a null ArchiveId, so no archive
                // matches and the fallback is used.
                var archive = archives.FirstOrDefault(candidate =>
                    candidate.Id == definition?.ArchiveId);
                // For narrow scopes whose definition lacks member IDs, the file IDs come from the
                // job's durable items. Otherwise the definition's IDs are used, and a null value
                // there means the whole archive.
                if (definition is not null && archive is not null)
                {
                    // Definitions without member IDs fall back to the durable job items.
                    var saved = definition.IncludedFileIds is null &&
                                definition.Scope is ArchiveContentReadScope.FlaggedFilesWithReferenceChecksum or
                                    ArchiveContentReadScope.AllFilesWithReferenceChecksum or
                                    ArchiveContentReadScope.SelectedFiles ?
                        await GetDurableJobItemFileIdsAsync(record.Id, cancellationToken) :
                        definition.IncludedFileIds;
                    // HashFiles is forced on, so a rebuilt content scan always takes the hashed,
                    // possibly per-file path. A missing FileScopePolicy becomes the default.
                    var options = new ArchiveScanOptions(
                        definition.Hashing,
                        HashFiles: true,
                        definition.SkipFilesWhoseMetadataIsUnchanged,
                        definition.ApproveSuccessfulReads,
                        definition.Scope,
                        definition.RecoveryMode,
                        saved,
                        definition.FileScopePolicy ?? FileScopePolicy.Default);
                    return await CreateArchiveScanClaimDefinitionsAsync(
                        archive,
                        options,
                        cancellationToken);
                }
            }
            catch (JsonException)
            {
                // A malformed legacy payload retains its archive-level recovery lease.
            }
        }

        if (string.Equals(record.Kind, "media.validation", StringComparison.Ordinal))
        {
            try
            {
                var definition = JsonSerializer.Deserialize<MediaValidationJobDefinition>(
                    record.DefinitionJson);
                if (definition is not null)
                {
                    // An empty FileIds list defers to the durable job items. If both are empty, no
                    // records match and an empty claim array is returned instead of the
                    // archive-level fallback.
                    var fileIds = definition.FileIds.Count > 0
                        ? definition.FileIds.ToHashSet()
                        : (await GetDurableJobItemFileIdsAsync(record.Id, cancellationToken)).ToHashSet();
                    var records = new List<FileIntegrityRecord>();
                    // Files are loaded per archive of the job and filtered by ID, so IDs outside
                    // those archives produce no claims.
                    foreach (var archiveId in record.ArchiveIds)
                    {
                        var files = await _catalogStore.GetFilesForArchiveAsync(
                            archiveId,
                            cancellationToken);
                        records.AddRange(files.Where(file => fileIds.Contains(file.Id)));
                    }
                    // Media validation claims cover only the file rows, with no duplicate-group or
                    // path claims.
                    return CreateFileClaimDefinitions(
                        records,
                        ResourceEffect.UpdateMediaValidation | ResourceEffect.UpdatePresence,
                        includeDuplicateGroups: false,
                        includePaths: false);
                }
            }
            catch (JsonException)
            {
                // A malformed legacy payload retains its archive-level media lease.
            }
        }
        if (string.Equals(record.Kind, PeerDesiredVersionOperationKind, StringComparison.Ordinal))
        {
            try
            {
                var definition = JsonSerializer.Deserialize<PeerDesiredVersionRequest>(
                    record.DefinitionJson);
                // The target file is looked up only for a readable definition. A missing file
                // falls through to the archive-level fallback.
                var target = definition is null
                    ? null
                    : await _catalogStore.GetFileAsync(definition.TargetFileId, cancellationToken);
                if (target is not null)
                    return CreatePeerDesiredVersionClaims(target);
            }
            catch (JsonException)
            {
                // Unreadable legacy input retains its archive-level conservative lease.
            }
        }
        // This is the fallback for unknown kinds and for definitions that could not be rebuilt.
        // The stored ChangesMask is reinterpreted as OperationFacts.
        return CreateArchiveClaimDefinitions(record.ArchiveIds, (OperationFacts)record.ChangesMask);
    }
    private async Task<Guid[]> GetDurableJobItemFileIdsAsync(
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        // Without a job store, this returns an empty array rather than null. Content-scan callers
        // therefore pass an empty selection instead of "no selection".
        return _jobStore is null
            ? Array.Empty<Guid>()
            : (await _jobStore.GetJobItemFileIdsAsync(jobId, cancellationToken)).ToArray();
    }
}
