using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArchiveWitness.App;

/// <summary>
/// Lets a second launch hand its command-line arguments to the running copy that holds the
/// catalogue lease. The channel is a local named pipe whose name is derived from the catalogue
/// coordination folder, so only launches over the same data folder reach each other.
/// </summary>
public sealed class SingleInstanceActivationChannel : IDisposable
{
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _listener;

    private SingleInstanceActivationChannel(string pipeName)
    {
        _pipeName = pipeName;
        _listener = Task.Run(ListenAsync);
    }

    /// <summary>
    /// Raised on a pool thread with the arguments of each later launch.
    /// </summary>
    public event Action<IReadOnlyList<string>>? ArgumentsReceived;

    /// <summary>
    /// Starts listening for later launches; the caller must hold the catalogue lease.
    /// </summary>
    public static SingleInstanceActivationChannel Create(string coordinationDirectory) =>
        new(PipeName(coordinationDirectory));

    /// <summary>
    /// Sends the arguments to the running copy. Returns false when none is listening within the
    /// timeout or the send fails.
    /// </summary>
    public static bool TrySend(string coordinationDirectory, IReadOnlyList<string> arguments, int timeoutMilliseconds = 3000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName(coordinationDirectory), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMilliseconds);
            var payload = JsonSerializer.SerializeToUtf8Bytes(arguments.ToArray());
            client.Write(payload);
            client.Flush();
            return true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested)
            return;
        _stop.Cancel();
        try { _listener.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        _stop.Dispose();
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                await server.CopyToAsync(buffer, _stop.Token).ConfigureAwait(false);
                var arguments = JsonSerializer.Deserialize<string[]>(buffer.ToArray());
                if (arguments is not null)
                    ArgumentsReceived?.Invoke(arguments);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                // A broken or malformed message from one launch is dropped; the channel keeps
                // listening for the next.
            }
        }
    }

    /// <summary>
    /// The folder's full path, case-folded, hashed to a short name that every platform accepts.
    /// </summary>
    private static string PipeName(string coordinationDirectory)
    {
        var path = Path.GetFullPath(coordinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        return "ArchiveWitness-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..24];
    }
}
