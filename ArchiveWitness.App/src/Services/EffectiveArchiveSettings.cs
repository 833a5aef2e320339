/*
 * Holds the settings a scan actually applies, with the archive's own stored choices kept beside
 * them for display or editing.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

/// <summary>
/// ReadGently can be true when ExplicitReadGently is false, because a forced gentle read or the
/// global policy wins.
/// </summary>
public sealed record EffectiveArchiveSettings(
    DigestAlgorithmPolicy DigestPolicy,
    FileScopePolicy FileScopePolicy,
    bool ReadGently,
    HashingOptions Hashing,
    DigestAlgorithmPolicy ExplicitDigestPolicy,
    FileScopePolicy ExplicitFileScopePolicy,
    bool ExplicitReadGently);
