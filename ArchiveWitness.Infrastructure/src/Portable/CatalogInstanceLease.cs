using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Portable;

/// <summary>
/// Lets one process at a time work on a catalogue. The holder keeps "&lt;database&gt;.lock" open
/// with no sharing until it is disposed, and describes itself in "&lt;database&gt;.lease" (catalogue,
/// process id, start time) so that a refused caller can say who holds it.
/// </summary>
public sealed class CatalogInstanceLease : IDisposable
{
    private FileStream? _lock;
    private readonly string _descriptionPath;

    private CatalogInstanceLease(FileStream lockStream, string descriptionPath)
    {
        _lock = lockStream;
        _descriptionPath = descriptionPath;
    }

    /// <summary>
    /// Returns null when another holder has the catalogue.
    /// </summary>
    public static CatalogInstanceLease? TryAcquire(string databasePath) =>
        TryAcquire(databasePath, out var lease, out _) ? lease : null;

    public static bool TryAcquire(
        string databasePath,
        [NotNullWhen(true)] out CatalogInstanceLease? lease,
        [NotNullWhen(false)] out string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var fullPath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var descriptionPath = fullPath + ".lease";
        FileStream lockStream;
        try
        {
            lockStream = new FileStream(fullPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            lease = null;
            error = ReadDescription(descriptionPath);
            return false;
        }

        var description = string.Join(
            Environment.NewLine,
            LegacyOperationText.Template(OperationReason.Startup_CatalogInstanceLease_TryAcquire_ArchiveWitnessCatalogLease_Text),
            LegacyOperationText.Format(new OperationNotice(OperationReason.Startup_CatalogInstanceLease_TryAcquire_Catalog_Text, fullPath)),
            LegacyOperationText.Format(new OperationNotice(OperationReason.Startup_CatalogInstanceLease_TryAcquire_Pid_Text, Environment.ProcessId)),
            LegacyOperationText.Format(new OperationNotice(OperationReason.Startup_CatalogInstanceLease_TryAcquire_StartedUtc_Text, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture))));
        try
        {
            File.WriteAllText(descriptionPath, description);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The description only helps a refused caller; the lock alone is the lease.
            Debug.WriteLine(exception);
        }

        lease = new CatalogInstanceLease(lockStream, descriptionPath);
        error = null;
        return true;
    }

    public void Dispose()
    {
        var lockStream = Interlocked.Exchange(ref _lock, null);
        if (lockStream is null)
            return;
        try
        {
            File.Delete(_descriptionPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Debug.WriteLine(exception);
        }

        lockStream.Dispose();
    }

    private static string ReadDescription(string descriptionPath)
    {
        try
        {
            return Environment.NewLine + File.ReadAllText(descriptionPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Environment.NewLine + LegacyOperationText.Template(OperationReason.Startup_CatalogInstanceLease_TryAcquire_ArchiveWitnessCatalogLease_Text);
        }
    }
}
