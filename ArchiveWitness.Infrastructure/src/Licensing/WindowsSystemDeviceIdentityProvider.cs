using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Licensing;

/// <summary>
/// Binds a licence to this device. On Windows the binding comes from the TPM's endorsement public
/// key, else from the registry's MachineGuid; elsewhere from the system's machine id. The raw
/// identifier never leaves the device: only a SHA-256 derivation of it is used.
/// </summary>
public sealed class WindowsSystemDeviceIdentityProvider : IDeviceIdentityProvider
{
    private static readonly string[] MachineIdPaths = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    public DeviceIdentity GetCurrent()
    {
        if (OperatingSystem.IsWindows())
        {
            if (ReadTpmEndorsementKey() is { Length: > 0 } endorsementKey)
                return new DeviceIdentity(DeriveBinding(DeviceIdentitySource.Tpm, Convert.ToHexString(endorsementKey)), DeviceIdentitySource.Tpm);
            if (ReadMachineGuid() is { Length: > 0 } machineGuid)
                return new DeviceIdentity(DeriveBinding(DeviceIdentitySource.Registry, machineGuid), DeviceIdentitySource.Registry);
            throw new CryptographicException(LegacyOperationText.Template(
                OperationReason.Licensing_WindowsSystemDeviceIdentityProvider_GetCurrent_WindowsCouldNotProvide_Text));
        }

        foreach (var path in MachineIdPaths)
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } machineId)
                return new DeviceIdentity(DeriveBinding(DeviceIdentitySource.Unknown, machineId), DeviceIdentitySource.Unknown);
        }

        throw new PlatformNotSupportedException(LegacyOperationText.Template(
            OperationReason.Licensing_WindowsSystemDeviceIdentityProvider_GetCurrent_ArchiveWitnessDeviceLicensing_Text));
    }

    private static string DeriveBinding(DeviceIdentitySource source, string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new InvalidDataException(LegacyOperationText.Template(
                OperationReason.Licensing_WindowsSystemDeviceIdentityProvider_DeriveBinding_TheWindowsSystemIdentifier_Text));
        }

        var material = Encoding.UTF8.GetBytes($"ArchiveWitness.DeviceBinding.v1|{source}|{identifier.Trim().ToUpperInvariant()}");
        return Convert.ToHexStringLower(SHA256.HashData(material));
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    /// <summary>
    /// Reads the endorsement public key through the Platform Crypto Provider; null when the device
    /// has no usable TPM.
    /// </summary>
    private static byte[]? ReadTpmEndorsementKey()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        if (NCryptOpenStorageProvider(out var provider, "Microsoft Platform Crypto Provider", 0) != 0)
            return null;
        try
        {
            if (NCryptGetProperty(provider, "PCP_EKPUB", null, 0, out var size, 0) != 0 || size <= 0)
                return null;
            var buffer = new byte[size];
            return NCryptGetProperty(provider, "PCP_EKPUB", buffer, buffer.Length, out size, 0) == 0
                ? buffer[..size]
                : null;
        }
        finally
        {
            _ = NCryptFreeObject(provider);
        }
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out IntPtr provider, string providerName, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptGetProperty(IntPtr handle, string property, byte[]? output, int outputSize, out int resultSize, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr handle);
}
