namespace ArchiveWitness.Core.Services;

/// <summary>
/// The digest algorithms an archive records: one primary and any secondary algorithms, with the
/// primary either chosen automatically from the selection or fixed by hand.
/// </summary>
public sealed record DigestAlgorithmPolicy(
    FileDigestAlgorithm Primary,
    IReadOnlyList<FileDigestAlgorithm> Secondary,
    DigestPreferenceMode PreferenceMode = DigestPreferenceMode.Automatic)
{
    /// <summary>
    /// The automatic preference, most preferred first: the order in which the program lists the
    /// algorithms (algorithm choices, checksum columns), so automatic mode picks the first one the
    /// archive provides.
    /// </summary>
    private static readonly FileDigestAlgorithm[] AutomaticPreferenceOrder =
    [
        FileDigestAlgorithm.Blake3,
        FileDigestAlgorithm.Sha256,
        FileDigestAlgorithm.Sha512,
        FileDigestAlgorithm.Sha1,
        FileDigestAlgorithm.Md5
    ];

    /// <summary>
    /// SHA-256 alone, chosen automatically.
    /// </summary>
    public static DigestAlgorithmPolicy Default { get; } = new(FileDigestAlgorithm.Sha256, Array.Empty<FileDigestAlgorithm>());

    /// <summary>
    /// The primary first, then the secondary algorithms in their given order, each once.
    /// </summary>
    public IReadOnlyList<FileDigestAlgorithm> AllAlgorithms =>
        (Secondary ?? Array.Empty<FileDigestAlgorithm>()).Prepend(Primary).Distinct().ToArray();

    /// <summary>
    /// Lower ranks are preferred; an undefined value ranks after every defined algorithm.
    /// </summary>
    public static int AutomaticPreferenceRank(FileDigestAlgorithm algorithm)
    {
        var rank = Array.IndexOf(AutomaticPreferenceOrder, algorithm);
        return rank < 0 ? AutomaticPreferenceOrder.Length : rank;
    }

    /// <summary>
    /// The most preferred of the given algorithms; SHA-256 when none is given.
    /// </summary>
    public static FileDigestAlgorithm ResolveAutomaticPreference(IEnumerable<FileDigestAlgorithm> algorithms)
    {
        ArgumentNullException.ThrowIfNull(algorithms);
        return algorithms
            .Where(Enum.IsDefined)
            .OrderBy(AutomaticPreferenceRank)
            .Select(static algorithm => (FileDigestAlgorithm?)algorithm)
            .FirstOrDefault() ?? FileDigestAlgorithm.Sha256;
    }

    /// <summary>
    /// Drops undefined and repeated algorithms. In automatic mode the primary becomes the most
    /// preferred selected algorithm; in manual mode the chosen primary is kept. Secondary
    /// algorithms never repeat the primary and are listed in preference order.
    /// </summary>
    public DigestAlgorithmPolicy Normalize()
    {
        var mode = Enum.IsDefined(PreferenceMode) ? PreferenceMode : DigestPreferenceMode.Automatic;
        var selected = (Secondary ?? Array.Empty<FileDigestAlgorithm>())
            .Prepend(Primary)
            .Where(Enum.IsDefined)
            .Distinct()
            .ToArray();
        var primary = mode == DigestPreferenceMode.Manual && Enum.IsDefined(Primary)
            ? Primary
            : ResolveAutomaticPreference(selected);
        return new DigestAlgorithmPolicy(
            primary,
            selected.Where(algorithm => algorithm != primary).OrderBy(AutomaticPreferenceRank).ToArray(),
            mode);
    }

    public bool Equals(DigestAlgorithmPolicy? other) =>
        other is not null &&
        Primary == other.Primary &&
        PreferenceMode == other.PreferenceMode &&
        AllAlgorithms.SequenceEqual(other.AllAlgorithms);

    public override int GetHashCode() =>
        AllAlgorithms.Aggregate(HashCode.Combine(Primary, PreferenceMode), static (hash, algorithm) => HashCode.Combine(hash, algorithm));
}
