/*
 * Applies confirmed or observed changes to an archive's catalog record: renaming it, reconnecting
 * it to a new root and volume, filling in a missing volume identity, and changing its root state.
 * Every change follows one pattern. A version-7 GUID links an intent or observation audit entry
 * written before the upsert, a completed entry written after it, and a failed entry written if
 * either of those later steps throws. All entries go through RecordAsync, which leaves FileId
 * null. Because the first entry is awaited before the try block, a failure to write it propagates
 * with no catalog change and no failure entry.
 */
using System.IO;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed class ArchiveManagementService : IArchiveManagementService
{
  private readonly ICatalogStore _catalogStore;
  private readonly IArchiveWriteAuditStore _auditStore;

  public ArchiveManagementService(
    ICatalogStore catalogStore,
    IArchiveWriteAuditStore auditStore)
  {
    _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));
    _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
  }

  public async Task<ArchiveCatalog> RenameAsync(
    ArchiveCatalog archive,
    string newName,
    DateTimeOffset confirmedAtUtc,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(archive);
    ArgumentException.ThrowIfNullOrWhiteSpace(newName);

    // The whitespace check above guarantees the trimmed name is non-empty, so "  Photos " is
    // stored as "Photos".
    var normalizedName = newName.Trim();
    // The same time-ordered id goes into the intent, completed and failed entries, so one
    // operation's events can be correlated.
    var operationId = Guid.CreateVersion7();
    await RecordAsync(operationId, "archive.rename.intent", archive, confirmedAtUtc, new
    {
      archive.Id,
      PreviousName = archive.Name,
      NewName = normalizedName,
      archive.RootPath,
      archive.VolumeIdentity
    }, cancellationToken).ConfigureAwait(false);

    try
    {
      // The `with` expression copies the record, so the caller's `archive` still holds the old
      // values used in the failure payload.
      var updated = archive with
      {
        Name = normalizedName
      };
      await _catalogStore.UpsertArchiveAsync(updated, cancellationToken).ConfigureAwait(false);
      // If this write throws after the upsert succeeded, the catch still records a failed event
      // and rethrows, even though the catalog already holds the new name.
      await RecordAsync(operationId, "archive.rename.completed", updated, confirmedAtUtc, new
      {
        updated.Id,
        PreviousName = archive.Name,
        NewName = updated.Name,
        updated.RootPath,
        updated.VolumeIdentity
      }, cancellationToken).ConfigureAwait(false);
      return updated;
    }
    catch (Exception exception)
    {
      await TryRecordFailureAsync(operationId, "archive.rename.failed", archive, confirmedAtUtc,
        exception, cancellationToken).ConfigureAwait(false);
      // A bare `throw` rethrows the storage or audit exception with its stack trace intact.
      throw;
    }
  }

  public async Task<ArchiveCatalog> ReconnectAsync(
    ArchiveCatalog archive,
    string newRootPath,
    string newVolumeIdentity,
    DateTimeOffset confirmedAtUtc,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(archive);
    ArgumentException.ThrowIfNullOrWhiteSpace(newRootPath);
    // A relative path resolves against the process's current directory, so "backup" under a
    // working directory of C:\data becomes C:\data\backup.
    var fullPath = Path.GetFullPath(newRootPath);
    var operationId = Guid.CreateVersion7();

    await RecordAsync(operationId, "archive.reconnect.intent", archive, confirmedAtUtc, new
    {
      archive.Id,
      PreviousPath = archive.RootPath,
      NewPath = fullPath,
      PreviousVolumeIdentity = archive.VolumeIdentity,
      NewVolumeIdentity = newVolumeIdentity
    }, cancellationToken).ConfigureAwait(false);

    try
    {
      // A confirmed reconnect brings the archive online and marks it available. It stamps LastSeen
      // with the confirmation time and clears any earlier suggested root.
      var updated = archive with
      {
        RootPath = fullPath,
        VolumeIdentity = newVolumeIdentity,
        IsOnline = true,
        LastSeenAtUtc = confirmedAtUtc,
        RootState = ArchiveRootState.Available,
        SuggestedRootPath = null
      };
      await _catalogStore.UpsertArchiveAsync(updated, cancellationToken).ConfigureAwait(false);

      // PathChanged and VolumeConfirmed are written as true on every reconnect; the code does not
      // compare the old and new path.
      await RecordAsync(operationId, "archive.reconnect.completed", updated, confirmedAtUtc, new
      {
        updated.Id,
        PreviousPath = archive.RootPath,
        NewPath = updated.RootPath,
        PreviousVolumeIdentity = archive.VolumeIdentity,
        NewVolumeIdentity = updated.VolumeIdentity,
        PathChanged = true,
        VolumeConfirmed = true
      }, cancellationToken).ConfigureAwait(false);
      return updated;
    }
    catch (Exception exception)
    {
      await TryRecordFailureAsync(operationId, "archive.reconnect.failed", archive, confirmedAtUtc,
        exception, cancellationToken).ConfigureAwait(false);
      throw;
    }
  }

  public async Task<ArchiveCatalog> BackfillVolumeIdentityAsync(
    ArchiveCatalog archive,
    string volumeIdentity,
    DateTimeOffset observedAtUtc,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(archive);
    ArgumentException.ThrowIfNullOrWhiteSpace(volumeIdentity);
    // Only a missing identity is filled in. An archive that already has one is returned unchanged
    // with no audit entry, so repeated calls do nothing.
    if (!string.IsNullOrWhiteSpace(archive.VolumeIdentity))
      return archive;

    var operationId = Guid.CreateVersion7();
    await RecordAsync(operationId, "archive.volume_identity.observed", archive, observedAtUtc, new
    {
      archive.Id,
      archive.RootPath,
      VolumeIdentity = volumeIdentity,
      PathAndVolumeAgreed = true
    }, cancellationToken).ConfigureAwait(false);

    try
    {
      // Observing a matching volume is treated like a reconnect: the archive is marked online and
      // available, and any suggestion is cleared.
      var updated = archive with
      {
        VolumeIdentity = volumeIdentity,
        IsOnline = true,
        LastSeenAtUtc = observedAtUtc,
        RootState = ArchiveRootState.Available,
        SuggestedRootPath = null
      };
      await _catalogStore.UpsertArchiveAsync(updated, cancellationToken).ConfigureAwait(false);
      await RecordAsync(operationId, "archive.volume_identity.backfilled", updated,
        observedAtUtc, new
        {
          updated.Id,
          updated.RootPath,
          updated.VolumeIdentity,
          Online = true,
          Connected = true
        }, cancellationToken).ConfigureAwait(false);
      return updated;
    }
    catch (Exception exception)
    {
      await TryRecordFailureAsync(operationId, "archive.volume_identity.backfill_failed", archive,
        observedAtUtc, exception, cancellationToken).ConfigureAwait(false);
      throw;
    }
  }

  public async Task<ArchiveCatalog> SetRootStateAsync(
    ArchiveCatalog archive,
    ArchiveRootState state,
    string? suggestedRootPath,
    DateTimeOffset changedAtUtc,
    string reason,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(archive);
    ArgumentException.ThrowIfNullOrWhiteSpace(reason);
    // A blank suggestion becomes null, and any other value becomes a full path, so the comparison
    // below always sees the normalized form.
    var normalizedSuggestion = string.IsNullOrWhiteSpace(suggestedRootPath)
      ? null
      : Path.GetFullPath(suggestedRootPath);
    // Only Available counts as online; every other state stores IsOnline as false.
    var isOnline = state == ArchiveRootState.Available;
    // Nothing is written or audited when the state, the online flag and the suggestion already
    // match. Suggestions compare case-insensitively, so D:\Archive and d:\archive count as equal.
    if (archive.RootState == state &&
      archive.IsOnline == isOnline &&
      string.Equals(archive.SuggestedRootPath, normalizedSuggestion,
        StringComparison.OrdinalIgnoreCase))
    {
      return archive;
    }

    var operationId = Guid.CreateVersion7();
    await RecordAsync(operationId, "archive.root_state.intent", archive, changedAtUtc, new
    {
      archive.Id,
      PreviousState = archive.RootState.ToString(),
      NewState = state.ToString(),
      PreviousSuggestion = archive.SuggestedRootPath,
      NewSuggestion = normalizedSuggestion,
      Reason = reason
    }, cancellationToken).ConfigureAwait(false);

    try
    {
      var updated = archive with
      {
        RootState = state,
        SuggestedRootPath = normalizedSuggestion,
        IsOnline = isOnline,
        LastSeenAtUtc = isOnline ? changedAtUtc : archive.LastSeenAtUtc
      };
      await _catalogStore.UpsertArchiveAsync(updated, cancellationToken).ConfigureAwait(false);
      await RecordAsync(operationId, "archive.root_state.completed", updated, changedAtUtc,
        new
        {
          updated.Id,
          State = updated.RootState.ToString(),
          updated.SuggestedRootPath,
          Online = updated.IsOnline,
          Reason = reason
        }, cancellationToken).ConfigureAwait(false);
      return updated;
    }
    catch (Exception exception)
    {
      await TryRecordFailureAsync(operationId, "archive.root_state.failed", archive, changedAtUtc,
        exception, cancellationToken).ConfigureAwait(false);
      throw;
    }
  }

  private Task RecordAsync(
    Guid operationId,
    string eventType,
    ArchiveCatalog archive,
    DateTimeOffset occurredAtUtc,
    object payload,
    CancellationToken token) =>
    _auditStore.RecordAsync(new ArchiveWriteAuditEntry(
      operationId,
      eventType,
      archive.Id,
      FileId: null,
      occurredAtUtc,
      payload), token);

  /// <summary>
  /// The payload carries only the archive id and the exception message. Because any exception from
  /// this write is swallowed, the caller's rethrow always surfaces the original error, including
  /// when the token is already cancelled.
  /// </summary>
  private async Task TryRecordFailureAsync(
    Guid operationId,
    string eventType,
    ArchiveCatalog archive,
    DateTimeOffset occurredAtUtc,
    Exception exception,
    CancellationToken token)
  {
    try
    {
      await RecordAsync(operationId, eventType, archive, occurredAtUtc, new
      {
        archive.Id,
        Error = exception.Message
      }, token).ConfigureAwait(false);
    }
    catch
    {
      // Preserve the original storage failure.
    }
  }
}
