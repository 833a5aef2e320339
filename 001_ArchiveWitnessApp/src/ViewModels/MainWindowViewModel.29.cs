using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ArchiveWitness.Core.Data;
using ArchiveWitness.Core.Hashing;
using ArchiveWitness.Core.Models;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Hashing;
using ArchiveWitness.Infrastructure.Native;
using ArchiveWitness.App.Services;
using SpoolExport = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolExport;
using SpoolImport = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolImportSession;
using Transfer = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolExportTransfer;
using Storage = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolStorage;
using SpoolStorageSnapshot = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolStorageSnapshot;
using SpoolManifest = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolManifest;
using SpoolManifestCodec = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolManifestCodec;
using SpoolManifestState = ArchiveWitness.Infrastructure.Spool.FileScopedJobSpoolManifestState;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// ResourceKeys lists what this job holds while it runs; AfterResourceReleaseAsync runs only
    /// once those keys are released.
    /// </summary>
    private sealed record QueuedArchiveOperation(
        IReadOnlySet<string> ResourceKeys,
        JobRowViewModel Job,
        string StartMessage,
        Func<JobRowViewModel, CancellationToken, Task> ExecuteAsync,
        bool ShowFailureDialog = false,
        Func<Task>? AfterResourceReleaseAsync = null);

    /// <summary>
    /// Index is keyed with the identity comparer, so each kind and case-folded key maps to one
    /// definition.
    /// </summary>
    private sealed record PreparedResourceClaimSet(
        ResourceClaimDefinition[] Definitions,
        Dictionary<(ResourceKind Kind, string ResourceKey), ResourceClaimDefinition> Index);

    /// <summary>
    /// Keys differ only in case are the same resource here, so two claims on "A" and "a" of one
    /// kind collide in any set or index built with this comparer.
    /// </summary>
    private sealed class ResourceClaimDefinitionIdentityComparer
        : IEqualityComparer<(ResourceKind Kind, string ResourceKey)>
    {
        public static ResourceClaimDefinitionIdentityComparer Instance { get; } = new();

        public bool Equals((ResourceKind Kind, string ResourceKey) x, (ResourceKind Kind, string ResourceKey) y)
        {
            return x.Kind == y.Kind
                   && string.Equals(x.ResourceKey, y.ResourceKey, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((ResourceKind Kind, string ResourceKey) value)
        {
            // The hash must use the same case-insensitive rule as Equals, or equal keys could land
            // in different buckets and both be kept.
            return HashCode.Combine(
                value.Kind,
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.ResourceKey));
        }
    }

    /// <summary>
    /// Keeps the previous effective and explicit policy and the global flag so the change can be
    /// undone.
    /// </summary>
    private sealed record FileScopePolicyJobTarget(
        Guid ArchiveId,
        string ArchiveName,
        FileScopePolicy PreviousEffectivePolicy,
        FileScopePolicy? PreviousExplicitPolicy,
        bool PreviousUsesGlobal,
        bool StoreDesiredAsExplicit,
        bool RestoreExplicitPolicy);
}
