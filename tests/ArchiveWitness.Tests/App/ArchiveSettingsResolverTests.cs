using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

public sealed class ArchiveSettingsResolverTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-settings-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // would then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task ResolveAsync_UsesTheArchivesOwnDigestPolicyUnlessItFollowsTheGlobalOne()
    {
        var catalog = new LocationAwareCatalogStore(Path.Combine(_root, "ArchiveWitness.db"));
        await catalog.InitializeAsync(CancellationToken.None);
        var archive = new ArchiveCatalog(Guid.CreateVersion7(), "Music", _root, null, true, DateTimeOffset.UtcNow, null);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);
        await catalog.SetArchiveHashPolicyAsync(
            archive.Id, new DigestAlgorithmPolicy(FileDigestAlgorithm.Sha256, [FileDigestAlgorithm.Blake3]), DateTimeOffset.UtcNow, CancellationToken.None);
        var settings = ApplicationSettings.Defaults;
        var resolver = new ArchiveSettingsResolver(catalog, () => settings);

        var own = await resolver.ResolveAsync(archive, false, CancellationToken.None);
        // The resolver reads settings through the closure, so this reassignment is what the second
        // call sees.
        settings = settings with { ArchivesUsingGlobalDigestPolicy = [archive.Id] };
        var global = await resolver.ResolveAsync(archive, true, CancellationToken.None);

        // A policy beyond the default lists every algorithm for the hasher; the default leaves it to
        // the hasher's own SHA-256.
        Assert.Equal([FileDigestAlgorithm.Sha256, FileDigestAlgorithm.Blake3], own.Hashing.Algorithms!.Order());
        Assert.False(own.ReadGently);
        Assert.Equal([FileDigestAlgorithm.Sha256], global.DigestPolicy.AllAlgorithms);
        Assert.Null(global.Hashing.Algorithms);
        // Following the global policy changes only the effective policy; the archive's own stored
        // policy still comes back as the explicit one.
        Assert.Equal(own.ExplicitDigestPolicy.AllAlgorithms, global.ExplicitDigestPolicy.AllAlgorithms);
        Assert.True(global.ReadGently);
    }
}
