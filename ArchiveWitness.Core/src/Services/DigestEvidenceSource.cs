/*
 * Tags an evidence source string with a job id and recovers it: ForJob formats the id and source
 * through a text template, and Split finds a "job <guid>" segment among the semicolon-separated
 * parts.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ArchiveWitness.Core.Services;

public static class DigestEvidenceSource
{
    public static string ForJob(string source, Guid? jobId)
        => jobId is { } id
            ? string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Checksums_DigestEvidenceSource_ForJob_Job_Text, false), id, source)
            : source;

    public static (Guid? JobId, string BaseSource) Split(string source)
    {
        var parts = source.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Only the first part with a parsable id is removed and the rest are rejoined with "; ",
        // so "import; job <guid>;;" gives the id and "import". With no such part, the trimmed
        // input is returned with its trailing semicolons removed.
        for (var index = 0; index < parts.Count; index++)
        {
            if (!parts[index].StartsWith("job ", StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(parts[index].AsSpan(4), out var jobId)) continue;

            parts.RemoveAt(index);
            return (jobId, string.Join("; ", parts));
        }

        return (null, source.Trim().TrimEnd(';'));
    }
}
