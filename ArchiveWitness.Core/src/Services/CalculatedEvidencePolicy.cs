/*
 * Picks the newest single calculated read of a file that covers every requested algorithm and
 * matches the file's current size and write time. It returns that read's timestamp and digests, or
 * null.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record CompleteCalculatedEvidence(DateTimeOffset ObservedAtUtc, FileDigestValue[] Digests);

public static class CalculatedEvidencePolicy
{
    public static CompleteCalculatedEvidence? FindCompleteRead(
        FileIntegrityRecord file,
        IEnumerable<FileDigestObservation> observations,
        IEnumerable<FileDigestAlgorithm> algorithms)
    {
        var required = algorithms.Distinct().ToArray();
        // Asking for no algorithms gives null, and so does any file whose requirement is not
        // Current.
        if (required.Length == 0 || file.VerificationRequirement != VerificationRequirement.Current)
        {
            return null;
        }

        // Reads are grouped by exact ObservedAtUtc and tried newest first, so digests from
        // different reads are never mixed; if the newest read covers one of two required
        // algorithms, an older complete read is used instead.
        foreach (var group in observations
                     .Where(value =>
                         value.IsCurrent &&
                         value.Provenance == DigestEvidenceProvenance.Calculated &&
                         value.FileSize == file.Size &&
                         value.LastWriteTimeUtc == file.LastWriteTimeUtc)
                     .GroupBy(value => value.ObservedAtUtc)
                     .OrderByDescending(group => group.Key))
        {
            // A repeated algorithm within one read keeps its first observation.
            var byAlgorithm = group
                .GroupBy(value => value.Algorithm)
                .ToDictionary(value => value.Key, value => value.First());
            if (!required.All(byAlgorithm.ContainsKey))
            {
                continue;
            }

            return new CompleteCalculatedEvidence(
                group.Key,
                required
                    .Select(algorithm => new FileDigestValue(algorithm, byAlgorithm[algorithm].Digest).Normalize())
                    .ToArray());
        }

        return null;
    }
}
