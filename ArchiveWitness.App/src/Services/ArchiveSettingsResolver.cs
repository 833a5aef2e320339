using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

public sealed class ArchiveSettingsResolver
{
    private readonly ICatalogStore _catalogStore;
    private readonly Func<ApplicationSettings> _getApplicationSettings;

    public ArchiveSettingsResolver(
        ICatalogStore catalogStore,
        Func<ApplicationSettings> getApplicationSettings)
    {
        _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));
        _getApplicationSettings = getApplicationSettings ??
            throw new ArgumentNullException(nameof(getApplicationSettings));
    }

    /// <summary>
    /// Resolves the archive's open-for-write preference against the application
    /// default. Synchronous over a single ApplicationSettings read.
    /// </summary>
    public ArchiveOpenWritePreference ResolveOpenWriteAccess(Guid archiveId)
    {
        var settings = _getApplicationSettings();
        // A missing override dictionary or entry both mean inherit, giving null rather than false.
        bool? explicitState = settings.ArchiveOpenWriteOverrides is not null &&
            settings.ArchiveOpenWriteOverrides.TryGetValue(archiveId, out var overridden)
                ? overridden
                : null;

        // Keeping both the override and the global value on the resolved
        // value lets an item say "Use application default (On)" without
        // asking the settings object a second time.
        return new ArchiveOpenWritePreference(
            explicitState ?? settings.DefaultOpenWriteEnabled,
            explicitState,
            settings.DefaultOpenWriteEnabled);
    }

    /// <summary>
    /// Snapshots the archives that inherit the global digest policy and the default
    /// algorithms, so a caller's per-file loop reads the settings only once.
    /// </summary>
    public DigestPolicySearchContext CreateDigestPolicySearchContext()
    {
        var settings = _getApplicationSettings();
        return new DigestPolicySearchContext(
            settings.ArchivesUsingGlobalDigestPolicy ?? [],
            settings.DefaultHashAlgorithms ?? [FileDigestAlgorithm.Sha256]);
    }

    public Task<EffectiveArchiveSettings> ResolveAsync(
        ArchiveCatalog archive,
        bool forceReadGently = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(archive);
        // Read once on the caller's thread so the background work uses one consistent snapshot.
        var settings = _getApplicationSettings().Normalize();
        return Task.Run(async () =>
        {
            var explicitDigestPolicy = settings.DefaultDigestPolicy;
            // Both per-archive policy stores are optional, so an alternate
            // store need not invent an empty implementation of either.
            if (_catalogStore is IFileDigestStore digestStore)
            {
                explicitDigestPolicy = await digestStore
                    .GetArchiveHashPolicyAsync(archive.Id, cancellationToken)
                    .ConfigureAwait(false) ?? settings.DefaultDigestPolicy;
            }
            // The inherit flag wins over any stored policy, but the stored one is still returned
            // as ExplicitDigestPolicy.
            var digestPolicy = settings.UsesGlobalDigestPolicy(archive.Id)
                ? settings.DefaultDigestPolicy
                : explicitDigestPolicy;

            // With no IFileScopeStore, or no stored value, every archive
            // uses FileScopePolicy.Default.
            var fileScopePolicy = FileScopePolicy.Default;
            if (_catalogStore is IFileScopeStore fileScopeStore)
            {
                fileScopePolicy = await fileScopeStore
                    .GetArchiveFileScopePolicyAsync(archive.Id, cancellationToken)
                    .ConfigureAwait(false) ?? FileScopePolicy.Default;
            }
            var scopePolicy = settings.UsesGlobalFileScopePolicy(archive.Id)
                ? settings.DefaultFileScopePolicy
                : fileScopePolicy;

            // forceReadGently can only switch gentle reading on, never off; ExplicitReadGently
            // stays the archive's own flag.
            var readGently = settings.UsesGlobalReadPolicy(archive.Id)
                ? settings.DefaultReadGently
                : archive.ReadGently;
            var effectiveReadGently = forceReadGently || readGently;
            var normalizedDigestPolicy = digestPolicy.Normalize();
            var allAlgorithms = normalizedDigestPolicy.AllAlgorithms.ToArray();
            // Gentle reading is settled before the hashing options are built because those options
            // depend on it.
            var hashing = settings.GetHashingOptions(effectiveReadGently) with
            {
                // The default policy leaves the algorithm list unset; any
                // other policy lists every algorithm it selects.
                Algorithms = IsDefaultDigestPolicy(normalizedDigestPolicy)
                    ? null
                    : allAlgorithms,
                PrimaryAlgorithm = normalizedDigestPolicy.Primary
            };
            return new EffectiveArchiveSettings(
                normalizedDigestPolicy, scopePolicy.Normalize(), effectiveReadGently, hashing,
                explicitDigestPolicy.Normalize(), fileScopePolicy.Normalize(), archive.ReadGently);
        }, cancellationToken);
    }

    /// <summary>
    /// Only SHA-256 primary, no secondaries and Preferred mode count as default; any other
    /// combination makes the resolver list its algorithms explicitly.
    /// </summary>
    private static bool IsDefaultDigestPolicy(DigestAlgorithmPolicy policy) =>
        policy.Primary == FileDigestAlgorithm.Sha256 &&
        policy.Secondary.Count == 0 &&
        policy.PreferenceMode == DigestPreferenceMode.Automatic;
}
