using System.Reflection;
using System.Security.Cryptography;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Licensing;

/// <summary>
/// The issuer's public keys, read from PEM resources embedded in an assembly under a name prefix;
/// the rest of a resource name, less ".pem", is the key id. Only public keys are ever held here.
/// </summary>
public sealed class LicensingPublicKeyRing
{
    private readonly IReadOnlyDictionary<string, byte[]> _keys;

    private LicensingPublicKeyRing(IReadOnlyDictionary<string, byte[]> keys) => _keys = keys;

    public static LicensingPublicKeyRing LoadEmbedded(Assembly assembly, string prefix)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrEmpty(prefix);
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var keyId = name[prefix.Length..];
            if (keyId.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
                keyId = keyId[..^4];
            try
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                using var key = ECDsa.Create();
                key.ImportFromPem(reader.ReadToEnd());
                keys[keyId] = key.ExportSubjectPublicKeyInfo();
            }
            catch (Exception exception) when (exception is ArgumentException or CryptographicException)
            {
                throw new InvalidDataException(
                    LegacyOperationText.Format(new OperationNotice(
                        OperationReason.Licensing_LicensingPublicKeyRing_LoadEmbedded_EmbeddedLicensingKeyCould_Text,
                        name)),
                    exception);
            }
        }

        return new LicensingPublicKeyRing(keys);
    }

    /// <summary>
    /// Returns a new verifying key for the id, which the caller disposes, or null for an unknown id.
    /// </summary>
    internal ECDsa? CreateKey(string keyId)
    {
        if (!_keys.TryGetValue(keyId, out var subjectPublicKeyInfo))
            return null;
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        return key;
    }
}
