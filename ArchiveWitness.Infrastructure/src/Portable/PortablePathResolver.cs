using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Portable;

/// <summary>
/// A portable copy keeps its data in a folder beside the program; an installed copy keeps it in the
/// user's local application data. Development builds use a folder of their own, so they never touch
/// production data. ARCHIVE_WITNESS_DATA_DIR, which job logs also fall back to, names the data
/// folder outright when it is set.
/// </summary>
public sealed class PortablePathResolver
{
    public PortablePaths Resolve(ApplicationDeploymentMode deploymentMode, ApplicationDataIdentity dataIdentity)
    {
        if (Environment.GetEnvironmentVariable("ARCHIVE_WITNESS_DATA_DIR") is { } dataDirectory &&
            !string.IsNullOrWhiteSpace(dataDirectory))
            return new PortablePaths(Path.GetFullPath(dataDirectory));

        // The folder name is read in the invariant culture, so a change of display language never
        // moves the data.
        var folderName = LegacyOperationText.Template(
            dataIdentity == ApplicationDataIdentity.Development
                ? OperationReason.Startup_PortablePathResolver_Resolve_DevArchiveWitnessData_Text
                : OperationReason.Startup_PortablePathResolver_Resolve_ArchiveWitnessData_Text,
            invariant: true);
        if (deploymentMode == ApplicationDeploymentMode.Portable)
            return new PortablePaths(Path.Combine(AppContext.BaseDirectory, folderName));

        var localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            throw new IOException(LegacyOperationText.Template(
                OperationReason.Startup_PortablePathResolver_Resolve_TheWindowsUserProfile_Text));
        }

        return new PortablePaths(Path.Combine(localApplicationData, folderName));
    }

    public void EnsureDirectories(PortablePaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        Directory.CreateDirectory(paths.DataRoot);
        Directory.CreateDirectory(paths.LogDirectory);
    }
}
