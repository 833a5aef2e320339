/*
 * Splits a job summary into display rows, one per line. A line with a colon after its first
 * character becomes a label ending in that colon plus a value. Every other line becomes an
 * unlabeled row.
 */
using System;
using System.Collections.Generic;

namespace ArchiveWitness.App.Views;

internal sealed record JobSummaryDisplayRow(string? Label, string Value);

internal static class JobSummaryDisplayFormatter
{
    public static IReadOnlyList<JobSummaryDisplayRow> Parse(string summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Normalizing CRLF first stops a stray carriage return from ending up in values. Empty
        // input yields one unlabeled empty row.
        var lines = summary.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var rows = new List<JobSummaryDisplayRow>(lines.Length);
        foreach (var line in lines)
        {
            var separator = line.IndexOf(':');
            // A colon at index 0, or no colon at all, leaves the line unlabeled.
            if (separator > 0)
            {
                // The label keeps the colon, and the value has its leading whitespace trimmed. For
                // example, "Status:   Completed" becomes ("Status:", "Completed").
                rows.Add(new JobSummaryDisplayRow(line[..(separator + 1)], line[(separator + 1)..].TrimStart()));
            }
            else
            {
                // Unlabeled lines keep their indentation.
                rows.Add(new JobSummaryDisplayRow(null, line));
            }
        }

        return rows;
    }
}
