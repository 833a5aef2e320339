/*
 * Carries the inputs for a copy between two catalogs joined by a peer link: comparison rows
 * streamed asynchronously, a scope string and a task-returning callback.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed record SyncCopyRequest(
    PeerArchiveLink Link,
    ArchiveCatalog Left,
    ArchiveCatalog Right,
    IAsyncEnumerable<ComparisonPageRow> Selection,
    string Scope,
    Func<Task> AfterCompletion);
