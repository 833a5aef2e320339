/*
 * Immutable requests that hand a sync or folder-removal job to the code that processes it; each
 * carries its target catalog or catalogs, an asynchronous stream of rows or paths, and an
 * AfterCompletion callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed record SyncSelectionRequest(
    PeerArchiveLink Link,
    ArchiveCatalog Left,
    ArchiveCatalog Right,
    IAsyncEnumerable<ComparisonPageRow> Selection,
    string Scope,
    Func<Task> AfterCompletion);

public sealed record FolderRemovalRequest(
    ArchiveCatalog Archive,
    string Folder,
    bool EntireFolder,
    IAsyncEnumerable<string> MatchingPaths,
    Func<Task> AfterCompletion);
