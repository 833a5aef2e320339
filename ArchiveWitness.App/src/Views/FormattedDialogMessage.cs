/*
 * Turns a plain-text message into dialog controls one line at a time, appending them to the panel
 * in order. Lines wrapped in double asterisks become headings, lines wrapped in backticks become
 * code blocks, and every other line becomes wrapping body text.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace ArchiveWitness.App.Views;

internal static class FormattedDialogMessage
{
    public static void Append(Panel panel, string message)
    {
        foreach (var line in message.Replace("\r\n", "\n", System.StringComparison.Ordinal).Split('\n'))
        {
            // The four-character minimum keeps the [2..^2] slice valid, since a three-character
            // "***" would otherwise throw.
            var isHeading = line.Length >= 4 && line.StartsWith("**", System.StringComparison.Ordinal) && line.EndsWith("**", System.StringComparison.Ordinal);
            // The code check runs before the heading branch, so a backtick-wrapped line always
            // becomes a code block.
            var isCode = line.Length >= 2 && line.StartsWith('`') && line.EndsWith('`');
            var text = isHeading ? line[2..^2] : line;
            if (isCode)
            {
                panel.Children.Add(new Border
                {
                    Classes = { "dialog-code" },
                    Child = new TextBlock { Text = line[1..^1], Classes = { "dialog-code-text" } }
                });
                continue;
            }

            panel.Children.Add(new TextBlock
            {
                Text = text.Length == 0 ? " " : text,
                Classes = { isHeading ? "dialog-heading" : "dialog-copy" },
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
        }
    }
}
