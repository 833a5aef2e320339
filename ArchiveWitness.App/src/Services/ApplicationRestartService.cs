using System.Diagnostics;

namespace ArchiveWitness.App.Services;

/// <summary>
/// Restarts the desktop program: TryRestart shuts this copy down, and once its catalogue lease is
/// released at exit, StartReplacementIfRequested starts a new copy of the same program without the
/// original launch arguments.
/// </summary>
public sealed class ApplicationRestartService(Action shutdown) : IApplicationRestartService
{
    private bool _restartRequested;

    public bool TryRestart()
    {
        if (ReplacementStartInfo() is null)
            return false;
        _restartRequested = true;
        shutdown();
        return true;
    }

    /// <summary>Called at exit, after the catalogue lease is released.</summary>
    public void StartReplacementIfRequested()
    {
        if (!_restartRequested || ReplacementStartInfo() is not { } start)
            return;
        _restartRequested = false;
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Trace.WriteLine(exception);
        }
    }

    /// <summary>
    /// The program's own executable, or the dotnet host with the program's assembly when it was
    /// started through dotnet.
    /// </summary>
    private static ProcessStartInfo? ReplacementStartInfo()
    {
        var host = Environment.ProcessPath;
        if (string.IsNullOrEmpty(host) || !File.Exists(host))
            return null;
        var start = new ProcessStartInfo(host) { UseShellExecute = false };
        if (string.Equals(Path.GetFileNameWithoutExtension(host), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assembly = Environment.GetCommandLineArgs().FirstOrDefault();
            if (string.IsNullOrEmpty(assembly) || !File.Exists(assembly))
                return null;
            start.ArgumentList.Add(assembly);
        }
        return start;
    }
}
