/*
 * Records that carry archive policy settings and changes to them. The state record holds each
 * setting in several layers. A factory builds a state in which every layer starts from the same
 * defaults. The change records pair a state with a category, or with flags saying which policies
 * changed.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

/// <summary>
/// Positionally, each setting has a current value, a use-global flag, an explicit value and a
/// global value. The open-write group has defaults (off, following global), so callers that omit it
/// still compile.
/// </summary>
public sealed record ArchivePolicySettingsState(
    DigestAlgorithmPolicy DigestPolicy,
    FileScopePolicy FileScopePolicy,
    bool ReadGently,
    bool StartupRefreshEnabled,
    bool UseGlobalDigestPolicy,
    bool UseGlobalFileScopePolicy,
    bool UseGlobalReadPolicy,
    bool UseGlobalStartupRefresh,
    DigestAlgorithmPolicy ExplicitDigestPolicy,
    FileScopePolicy ExplicitFileScopePolicy,
    bool ExplicitReadGently,
    bool ExplicitStartupRefreshEnabled,
    DigestAlgorithmPolicy GlobalDigestPolicy,
    FileScopePolicy GlobalFileScopePolicy,
    bool GlobalReadGently,
    bool GlobalStartupRefreshEnabled,
    bool OpenWriteEnabled = false,
    bool UseGlobalOpenWrite = true,
    bool ExplicitOpenWriteEnabled = false,
    bool GlobalOpenWriteEnabled = false)
{
    public static ArchivePolicySettingsState CreateFromDefaults(
        DigestAlgorithmPolicy digestPolicy,
        FileScopePolicy fileScopePolicy,
        bool readGently,
        bool startupRefreshEnabled,
        bool useGlobalDefaults,
        bool openWriteEnabled = false)
    {
        // Normalizing first means the one normalized instance fills the current, explicit and
        // global slots; a null argument throws before anything is built.
        digestPolicy = (digestPolicy ?? throw new ArgumentNullException(nameof(digestPolicy))).Normalize();
        fileScopePolicy = (fileScopePolicy ?? throw new ArgumentNullException(nameof(fileScopePolicy))).Normalize();

        // The single useGlobalDefaults flag fills all five use-global flags, so passing false
        // marks every setting explicit while its explicit and global values still match.
        return new ArchivePolicySettingsState(
            digestPolicy,
            fileScopePolicy,
            readGently,
            startupRefreshEnabled,
            useGlobalDefaults,
            useGlobalDefaults,
            useGlobalDefaults,
            useGlobalDefaults,
            digestPolicy,
            fileScopePolicy,
            readGently,
            startupRefreshEnabled,
            digestPolicy,
            fileScopePolicy,
            readGently,
            startupRefreshEnabled,
            openWriteEnabled,
            useGlobalDefaults,
            openWriteEnabled,
            openWriteEnabled);
    }
}

public sealed record ArchivePolicySettingsChange(
    ArchivePolicySettingsCategory Category,
    ArchivePolicySettingsState State);

public sealed record DeferredArchivePolicySettingsChange(
    ArchivePolicySettingsState State,
    bool DigestChanged,
    bool FileScopeChanged);
