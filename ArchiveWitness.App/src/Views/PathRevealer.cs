using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Shows a file in the system file browser off the UI thread. Returns null when the file itself
/// was shown, otherwise the text that tells the user why not.
/// </summary>
internal static class PathRevealer
{
    public static async Task<string?> RevealAsync(string path)
    {
        try
        {
            return await Task.Run(() => FileManagerNavigation.Reveal(path))
                ? null
                : Main_FileTable.FileNavigation_RevealSelectedFileAsync_TheFileIsNot_Text;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            return exception.Message;
        }
    }
}
