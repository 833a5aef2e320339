using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App;

/// <summary>
/// Keeps the checksums calculated in one checksum-tools window for each file version (path, size
/// and UTC modification time), so asking again for the same unchanged file reuses them instead of
/// reading the file again.
/// </summary>
public sealed class AdHocVerificationSessionCache
{
    private readonly Dictionary<AdHocFileVersion, Dictionary<FileDigestAlgorithm, FileDigestValue>> _values = [];

    /// <summary>
    /// Only a successful read is kept; its digests are added to those already known for the version.
    /// </summary>
    public void Store(AdHocFileVersion version, AdHocVerificationResult result)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(result);
        if (result.State is AdHocVerificationState.Cancelled or AdHocVerificationState.UnableToVerify || result.CalculatedChecksums.Count == 0)
            return;
        var key = version.Normalize();
        if (!_values.TryGetValue(key, out var digests))
            _values[key] = digests = [];
        foreach (var value in result.CalculatedChecksums)
            digests[value.Algorithm] = value;
    }

    /// <summary>
    /// Succeeds only when every requested algorithm, and the expected checksum's algorithm, is
    /// already known for this exact file version.
    /// </summary>
    public bool TryCreateResult(
        AdHocFileVersion version,
        IReadOnlyList<FileDigestAlgorithm> algorithms,
        FileDigestValue? expected,
        out AdHocVerificationResult result)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(algorithms);
        result = null!;
        var wanted = algorithms.Concat(expected is null ? [] : [expected.Algorithm]).Distinct().ToArray();
        var key = version.Normalize();
        if (wanted.Length == 0 || !_values.TryGetValue(key, out var digests) || wanted.Any(algorithm => !digests.ContainsKey(algorithm)))
            return false;
        result = AdHocVerificationService.Evaluate(
            key.FilePath,
            key.Size,
            wanted.Select(algorithm => digests[algorithm]).ToArray(),
            expected,
            TimeSpan.Zero,
            HashResultState.Success,
            true,
            OperationNoticeText.Render(OperationReason.Checksums_AdHocVerificationService_TryCreateResult_ReusedValuesCalculatedEarlier_Text)) with { ReusedChecksums = true };
        return true;
    }
}
