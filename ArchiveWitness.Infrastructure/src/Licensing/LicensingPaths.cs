using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Licensing;

/// <summary>
/// A device licence belongs to the device and its user, not to a portable data folder, so it is
/// kept under the user's local application data.
/// </summary>
public static class LicensingPaths
{
    public static string ResolveDataDirectory()
    {
        var localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            throw new IOException(LegacyOperationText.Template(
                OperationReason.Licensing_LicensingPaths_ResolveDataDirectory_WindowsLocalApplicationData_Text));
        }

        return Path.Combine(localApplicationData, "ArchiveWitness", "Licensing");
    }
}
