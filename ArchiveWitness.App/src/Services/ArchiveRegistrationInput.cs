/*
 * Immutable record carrying an archive's name and digest policy, which are required, plus optional
 * policies, a gentle-read flag, global-policy flags and two nullable overrides.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

public sealed record ArchiveRegistrationInput(
    string Name,
    DigestAlgorithmPolicy DigestPolicy,
    ArchiveRegistrationPolicy? RegistrationPolicy = null,
    FileScopePolicy? FileScopePolicy = null,
    bool ReadGently = false,
    bool UseGlobalDigestPolicy = true,
    bool UseGlobalFileScopePolicy = true,
    bool UseGlobalReadPolicy = true,
    bool? StartupRefreshOverride = null,
    bool? OpenWriteOverride = null);
