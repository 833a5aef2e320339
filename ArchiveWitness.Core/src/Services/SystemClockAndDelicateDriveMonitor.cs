using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveWitness.Core.Services;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>Describes why repeated media-like failures or a lost device warrant warning the user.</summary>
/// <param name="Reason">The short hardware or operating-system condition that justified the announcement.</param>
/// <param name="MediaLikeFailures">The number of media-like failures inside the current rolling sample.</param>
/// <param name="AttemptedFilesInWindow">The number of results currently held in the rolling sample.</param>
/// <param name="DeviceDisconnected">Whether the operating system reported loss of the storage device.</param>
public sealed record DelicateDriveEscalation(
    string Reason,
    int MediaLikeFailures,
    int AttemptedFilesInWindow,
    bool DeviceDisconnected)
{
    /// <summary>Builds the user-facing message for this escalation.</summary>
    /// <param name="affectedPath">The file whose failure triggered the escalation.</param>
    /// <returns>A user-facing message.</returns>
    public string BuildUserMessage(string affectedPath)
    {
        return string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_BuildUserMessage_LastAffectedFile_Text), Reason, affectedPath)
               + LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_BuildUserMessage_ArchiveWitnessRetainedEvery_Text)
               + LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_BuildUserMessage_ArchiveWitnessCanIdentify_Text)
               + LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_BuildUserMessage_ForImportantDataConsider_Text);
    }
}

/// <summary>
/// Counts recognized media-like failures in a bounded, process-local sample that is not persisted.
/// </summary>
public sealed class DelicateDriveFailureMonitor
{
    /// <summary>
    /// Only the latest ten results are kept, and three media-like failures among them trigger an
    /// escalation. Both counts also appear in the escalation for the message.
    /// </summary>
    public const int WindowSize = 10;
    public const int FailureThreshold = 3;

    private readonly Queue<bool> _recentMediaLikeFailures = new();

    /// <summary>Evaluates the newest result in the process-local media-failure sample.</summary>
    /// <param name="result">The byte-access result to add to the rolling sample.</param>
    /// <returns>An escalation when the device is lost or three-in-ten media evidence occurs; otherwise <see langword="null" />.</returns>
    public DelicateDriveEscalation? Observe(HashResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A lost device escalates on this result alone, whatever the failure count. It is also
        // counted as media-like, because IsMediaLikeFailure lists "device_disconnected".
        var deviceDisconnected = string.Equals(result.ErrorKind, "device_disconnected", StringComparison.Ordinal);
        var mediaLike = IsMediaLikeFailure(result);

        // Every result is queued, successes included, so the sample covers recent attempts and not
        // just recent failures. Trimming after the enqueue caps the sample at WindowSize.
        _recentMediaLikeFailures.Enqueue(mediaLike);
        while (_recentMediaLikeFailures.Count > WindowSize) _recentMediaLikeFailures.Dequeue();
        var mediaLikeFailures = _recentMediaLikeFailures.Count(value => value);

        if (deviceDisconnected)
        {
            return new DelicateDriveEscalation(
                LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_Observe_TheStorageDeviceReported_Text),
                mediaLikeFailures,
                _recentMediaLikeFailures.Count,
                true);
        }

        // Requiring the current result to be media-like stops a success from re-raising the
        // escalation while three old failures are still in the window.
        if (mediaLike && mediaLikeFailures >= FailureThreshold)
        {
            return new DelicateDriveEscalation(
                string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_DelicateDriveReadPolicy_Observe_ArchiveWitnessEncounteredMedia_Text), mediaLikeFailures, _recentMediaLikeFailures.Count),
                mediaLikeFailures,
                _recentMediaLikeFailures.Count,
                false);
        }

        return null;
    }

    private static bool IsMediaLikeFailure(HashResult result)
    {
        // Changes during the read, cancellation, missing files and permission errors say nothing
        // about the medium, so they never count, whatever ErrorKind holds.
        if (result.IsSuccess || result.State is HashResultState.ChangedDuringRead or HashResultState.Cancelled or HashResultState.Missing or HashResultState.PermissionDenied)
        {
            return false;
        }
        return result.ErrorKind is "unreadable" or "media_io_error" or "device_disconnected" or "stalled" or "open_timed_out" or "timed_out"
               || ((result.State is HashResultState.Unreadable or HashResultState.TimedOut) && !string.Equals(result.ErrorKind, "transient_access_conflict", StringComparison.Ordinal));
    }
}
