/*
 * Opens the platform file manager at a path, and defines small immutable records for dialog and
 * incomplete-job prompt results. Reveal selects an existing file with explorer.exe /select on
 * Windows or open -R on macOS, and otherwise opens the file's folder. For a directory or a missing
 * path, it walks up the parents to the nearest existing folder and opens that. Its return value
 * tells whether the exact path existed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace ArchiveWitness.App.Services;

public sealed record ContentReadConfirmationResult(bool PrimarySelected, bool UseRecoveryMode);

public static class FileManagerNavigation
{
    public static bool Reveal(string path)
    {
        var exactExists = File.Exists(path) || Directory.Exists(path);
        // A directory also makes exactExists true, so this branch handles files only, and
        // directories fall through to the folder-opening code below.
        if (exactExists && !Directory.Exists(path))
        {
            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", string.Format(System.Globalization.CultureInfo.CurrentCulture, "/select,\"{0}\"", path))
                {
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo("open");
                startInfo.ArgumentList.Add("-R");
                startInfo.ArgumentList.Add(path);
                System.Diagnostics.Process.Start(startInfo);
            }
            else
            {
                // Other systems get no select-in-folder command here, so the containing folder
                // opens instead.
                OpenFolder(Path.GetDirectoryName(path));
            }

            return true;
        }

        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        // Path.GetDirectoryName returns null at a root, which ends the loop; for example,
        // /a/b/c.txt with only /a present opens /a.
        while (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);

        if (folder is null)
            throw new DirectoryNotFoundException(Text.Shared_Controls.Reveal_NeitherThisLocationNor_Text);

        OpenFolder(folder);
        // True for an existing directory, and false when only an ancestor was opened.
        return exactExists;
    }

    private static void OpenFolder(string? folder)
    {
        if (OperatingSystem.IsWindows())
        {
            // With UseShellExecute the folder path itself is launched and the shell opens it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder!)
            {
                UseShellExecute = true
            });
            return;
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo(
            OperatingSystem.IsMacOS() ? "open" : "xdg-open");
        startInfo.ArgumentList.Add(folder!);
        System.Diagnostics.Process.Start(startInfo);
    }
}

public sealed record IncompleteJobPromptItem(
    Guid JobId,
    string Name,
    string Progress,
    string CurrentMessage);

public sealed record IncompleteJobPromptResult(
    bool ApplyChoices,
    IReadOnlySet<Guid> SelectedJobIds)
{
    /// <summary>
    /// A single shared instance whose ApplyChoices is false and whose selection is empty.
    /// </summary>
    public static IncompleteJobPromptResult Deferred { get; } =
        new(false, new HashSet<Guid>());
}
