/*
 * Job result categories are folded into display buckets, with StillMissing and NewlyMissing
 * counted as Missing. Non-zero totals come out in a fixed order as a one-line summary.
 * FormatDetail shortens a message that ends with a list of calculated digests to just the
 * algorithm names. JobFileResult holds one per-file outcome and can rebuild its recorded path.
 */
namespace ArchiveWitness.Core.Services;

public static class JobResultPresentation
{
    /// <summary>
    /// This fixes the display order and labels; a category with no entry here never reaches
    /// GetBuckets output.
    /// </summary>
    private static readonly (JobResultCategory Category, string Label)[] Order =
    [
        (JobResultCategory.Errors, "Errors"),
        (JobResultCategory.Findings, LegacyOperationText.Template(OperationReason.Jobs_JobResultContracts_Order_NeedsReview_Text)),
        (JobResultCategory.Warnings, "Warnings"),
        (JobResultCategory.New, "New"),
        (JobResultCategory.Changed, "Changed"),
        (JobResultCategory.Missing, "Missing"),
        (JobResultCategory.RemovedObservations, LegacyOperationText.Template(OperationReason.Jobs_JobResultContracts_Order_RemovedObservations_Text)),
        (JobResultCategory.Skipped, "Skipped"),
        (JobResultCategory.Unchanged, "Unchanged"),
        (JobResultCategory.Completed, "Completed")
    ];

    /// <summary>
    /// StillMissing and NewlyMissing are counted under Missing; every other category maps to
    /// itself.
    /// </summary>
    public static JobResultCategory GetCategory(JobResultCategory category)
        => category is JobResultCategory.StillMissing or JobResultCategory.NewlyMissing
            ? JobResultCategory.Missing
            : category;

    /// <summary>
    /// This is the reverse of GetCategory: for Missing it yields Missing, StillMissing and
    /// NewlyMissing in enum order, and for any other category just that category.
    /// </summary>
    public static IReadOnlyList<JobResultCategory> GetSourceCategories(JobResultCategory category)
        => Enum.GetValues<JobResultCategory>()
            .Where(source => source == category || GetCategory(source) == category)
            .ToArray();

    public static IReadOnlyList<JobResultBucket> GetBuckets(IReadOnlyDictionary<JobResultCategory, long> counts)
    {
        var totals = new Dictionary<JobResultCategory, long>();
        foreach (var (category, count) in counts)
        {
            var presentation = GetCategory(category);
            // Summing is checked, so an overflow throws instead of wrapping; StillMissing 3 plus
            // NewlyMissing 1 gives Missing 4.
            totals[presentation] = checked(totals.GetValueOrDefault(presentation) + count);
        }

        // Buckets follow Order rather than input order, and only totals above zero are kept.
        return Order
            .Where(bucket => totals.GetValueOrDefault(bucket.Category) > 0)
            .Select(bucket => new JobResultBucket(bucket.Category, bucket.Label, totals[bucket.Category]))
            .ToArray();
    }

    /// <summary>
    /// Returns empty when no count is positive; otherwise Errors 2 and NewlyMissing 1 give "Errors:
    /// 2; Missing: 1."
    /// </summary>
    public static string FormatSummary(IReadOnlyDictionary<JobResultCategory, long> counts)
        => !counts.Values.Any(count => count > 0)
            ? string.Empty
            : string.Join(
                  "; ",
                  GetBuckets(counts).Select(bucket => bucket.Text)) + ".";

    /// <summary>
    /// Any text that fails to parse as a well-formed digest list is returned unchanged, so this
    /// never loses an unexpected message.
    /// </summary>
    public static string FormatDetail(string? message)
    {
        if (message is null)
            return LegacyOperationText.Template(OperationReason.Jobs_JobResultContracts_FormatDetail_NoAdditionalDetail_Text);

        var marker = LegacyOperationText.Template(OperationReason.Jobs_JobResultContracts_FormatDetail_Calculated_marker);
        var markerIndex = message.LastIndexOf(marker, StringComparison.Ordinal);
        // The last marker is used, and the message must end with a period, which the slice below
        // drops.
        if (markerIndex < 0 || !message.EndsWith('.'))
            return message;

        var suffix = message[(markerIndex + marker.Length)..^1];
        var values = suffix.Split(", ");
        var canonicalValues = new List<string>(values.Length);
        foreach (var value in values)
        {
            var separator = value.IndexOf(' ');
            // A value with no space, or one starting with a space, cannot be split into algorithm
            // and digest.
            if (separator <= 0)
                return message;

            var algorithm = value[..separator];
            var digest = value.AsSpan(separator + 1);
            // Lengths are hex character counts of each digest; an unknown algorithm maps to 0 and
            // aborts.
            var digestSize = algorithm switch
            {
                "BLAKE3" or "SHA-256" => 64,
                "SHA-512" => 128,
                "SHA-1" => 40,
                "MD5" => 32,
                _ => 0
            };
            if (digestSize == 0 || digest.Length != digestSize)
                return message;
            foreach (var character in digest)
            {
                if (!Uri.IsHexDigit(character))
                    return message;
            }
            // Only the algorithm name is kept, so "SHA-256 <64 hex>, MD5 <32 hex>." becomes
            // "SHA-256, MD5."
            canonicalValues.Add(algorithm);
        }

        return message[..markerIndex] + marker + string.Join(", ", canonicalValues) + ".";
    }
}

public sealed record JobResultBucket(JobResultCategory Category, string Label, long Count)
{
    /// <summary>
    /// N0 groups digits by the current culture, such as 1234 as "1,234" under en-US.
    /// </summary>
    public string Text => $"{Label}: {Count:N0}";
}

public sealed record JobFileResult(
    JobResultCategory Category,
    string? ItemKey,
    Guid? ArchiveId,
    Guid? FileId,
    string? RelativePath,
    string? Message,
    string? ArchiveRoot = null)
{
    /// <summary>
    /// Trailing separators on the root are trimmed and one is added back, as a backslash if the
    /// root has any and a slash otherwise. Root "C:\data\" with "a/b.txt" gives "C:\data\a/b.txt".
    /// </summary>
    public string? RecordedPath => RelativePath is null
        ? null
        : ArchiveRoot is null
            ? RelativePath
            : ArchiveRoot.TrimEnd('/', '\\') + (ArchiveRoot.Contains('\\') ? "\\" : "/") + RelativePath;
}
