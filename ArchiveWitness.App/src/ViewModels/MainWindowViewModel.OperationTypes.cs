/*
 * Holds private records and a comparer that the view model uses for queued archive work. A queued
 * operation pairs a job row with its resource keys and the delegate that runs it. Resource claims
 * are matched by kind and by key, ignoring case.
 */
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// ExecuteAsync receives the job row and a cancellation token. ShowFailureDialog defaults to
    /// false, and AfterResourceReleaseAsync is null unless a caller supplies it.
    /// </summary>
    private sealed record QueuedArchiveOperation(
        IReadOnlySet<string> ResourceKeys,
        JobRowViewModel Job,
        string StartMessage,
        Func<JobRowViewModel, CancellationToken, Task> ExecuteAsync,
        bool ShowFailureDialog = false,
        Func<Task>? AfterResourceReleaseAsync = null);

    /// <summary>
    /// The durable facts of a queued job, kept beside its row and persisted with its snapshot.
    /// </summary>
    private sealed record DurableOperationMetadata(
        string Kind,
        int DefinitionVersion,
        string DefinitionJson,
        IReadOnlyList<Guid> ArchiveIds,
        IReadOnlyList<string> ResourceKeys,
        OperationFacts Changes,
        OperationFacts DependsOn,
        string StartMessage,
        bool ShowFailureDialog)
    {
        /// <summary>
        /// The archives whose files the job writes, which need file changes enabled: the target of
        /// a clone or peer restore, and every archive of a removal, sync copy or desired-version
        /// change.
        /// </summary>
        public IReadOnlyList<Guid> WriteTargets => Kind switch
        {
            CloneOperationKind => ArchiveIds.Count > 1 ? [ArchiveIds[1]] : [],
            "archive.transactional-restore" => ArchiveIds.Count > 0 ? [ArchiveIds[0]] : [],
            RemovalOperationKind or SyncCopyOperationKind or PeerDesiredVersionOperationKind => ArchiveIds,
            _ => []
        };
    }

    /// <summary>
    /// Keeps the claim definitions as an array and also in a dictionary keyed by kind and resource
    /// key, so a claim can be looked up directly.
    /// </summary>
    private sealed record PreparedResourceClaimSet(
        ResourceClaimDefinition[] Definitions,
        Dictionary<(ResourceKind Kind, string ResourceKey), ResourceClaimDefinition> Index);

    private sealed class ResourceClaimDefinitionIdentityComparer
        : IEqualityComparer<(ResourceKind Kind, string ResourceKey)>
    {
        /// <summary>
        /// The comparer keeps no state, so one shared instance serves every caller.
        /// </summary>
        public static ResourceClaimDefinitionIdentityComparer Instance { get; } = new();

        public bool Equals((ResourceKind Kind, string ResourceKey) x, (ResourceKind Kind, string ResourceKey) y)
        {
            // Kinds must match exactly while keys ignore case, so (same kind, "Archive/A") equals
            // (same kind, "archive/a").
            return x.Kind == y.Kind
                   && string.Equals(x.ResourceKey, y.ResourceKey, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((ResourceKind Kind, string ResourceKey) value)
        {
            // The key is hashed with the same case-insensitive comparer, so any two pairs that
            // Equals treats as equal get the same hash code.
            return HashCode.Combine(
                value.Kind,
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.ResourceKey));
        }
    }

    /// <summary>
    /// PreviousExplicitPolicy may be null, kept separately from PreviousEffectivePolicy and
    /// PreviousUsesGlobal.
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
