/*
 * Turns a job log into display text. One method takes the last lines of the log as a new array,
 * and the other joins the leading lines of a list with the platform newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveWitness.App.Views;

internal static class JobLogDisplayFormatter
{
    public static IReadOnlyList<string> TakeTail(IReadOnlyList<string> logLines, int maximumLines)
    {
        ArgumentNullException.ThrowIfNull(logLines);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLines);
        // The start index is clamped at zero. For example, 100 lines with maximumLines 50 give
        // start 50 and copy indices 50 to 99, while 10 lines give start 0 and copy all ten.
        var start = Math.Max(0, logLines.Count - maximumLines);
        // Copying into a fresh array leaves the caller's list untouched. A maximumLines of 0
        // yields an empty array.
        var visible = new string[logLines.Count - start];
        for (var index = 0; index < visible.Length; index++)
        {
            visible[index] = logLines[start + index];
        }

        return visible;
    }

    public static string Format(IReadOnlyList<string> logLines, int visibleLogLines)
    {
        ArgumentNullException.ThrowIfNull(logLines);
        // This keeps the first lines, not the last. A negative count is treated as zero, which
        // gives an empty string.
        return string.Join(Environment.NewLine, logLines.Take(Math.Max(0, visibleLogLines)));
    }
}
