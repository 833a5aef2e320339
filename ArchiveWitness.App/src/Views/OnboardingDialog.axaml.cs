/*
 * Shows a fixed sequence of onboarding pages in an Avalonia window, one page at a time. The
 * constructor wires the Back and Next buttons to ShowPage, and ShowPage clamps the requested index
 * and refreshes every page-dependent control from the Pages table. The current index in _page is
 * the only state the handlers share. Pressing Next on the final page closes the window with a
 * result of true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace ArchiveWitness.App.Views;

public sealed partial class OnboardingDialog : Window
{
    /// <summary>
    /// Each tuple supplies one page's title, body text and collapsible details; the page count and
    /// the last-page checks all derive from Pages.Length, so adding an entry needs no other edits.
    /// </summary>
    private static readonly (string Title, string Body, string Details)[] Pages =
    {
        (
            "Evidence first, decisions second",
            "Archive Witness shows what it found without deciding that a change should be accepted. Reading a file, calculating a checksum, or testing media does not approve anything.\n\nWhen a decision can change a saved location or checksum, you will be asked first. Archive Witness is not a backup by itself.",
            "A refresh observes names, sizes, and dates. A content check calculates checksums. Media testing checks whether supported audio or video can be decoded. These are separate kinds of evidence. An accepted location or saved checksum changes only after an explicit decision."
        ),
        (
            "Expected and newly found files",
            "An expected location is a file path you have accepted as part of the archive. Only an expected file can be reported as missing.\n\nA newly found file stays unexpected until you accept its location. Archive Witness may suggest that it is a duplicate, move, or rename, but the suggestion does not make the decision for you.\n\nIf a folder cannot be read, Archive Witness reports that uncertainty. It does not claim that files inside are missing.",
            "Accepting a new location changes the expected file list. It does not approve the file's contents unless the same action clearly says that it will also save checksums."
        ),
        (
            "You control file reads and changes",
            "Refresh file list checks names, sizes, and dates. It does not open file contents. Check contents reads each selected file from beginning to end.\n\nTurn on Read gently for delicate or failing storage. It reads one file at a time and does not automatically retry a failed read.\n\nFile changes are off when Archive Witness starts. You must enable them for an archive, and then confirm each change separately.",
            "Completed work is saved if a read job is paused or interrupted. Archive Witness does not repair failing devices or recover sectors; make an image with a recovery tool first. Every requested file move, replacement, recycle, or deletion is rechecked, confirmed, and recorded."
        ),
        (
            "Choose your checksum settings",
            "Checksums identify file contents. You can use BLAKE3, SHA-256, or another supported algorithm, and choose which one Archive Witness displays first.\n\nNew archives start with your current defaults. Each archive can be changed later. Changing a default does not change existing archives or earlier evidence.",
            "A file passes when at least one calculated checksum matches a saved checksum and no calculated checksum disagrees. When that proves the same bytes, Archive Witness may save newly calculated values for the other configured algorithms as additional evidence. It calculates every configured value when that is needed for safety, including delicate-drive, network, changed-file, rotational, or unknown storage reads."
        )
    };

    private int _page;

    public OnboardingDialog()
    {
        // Must run before the handlers and ShowPage below, because it creates the named controls
        // they use.
        InitializeComponent();
        // On the first page this requests index -1, which ShowPage clamps back to 0; Back is also
        // disabled there.
        BackButton.Click += (_, _) => ShowPage(_page - 1);
        NextButton.Click += (_, _) =>
        {
            // With four pages, Next on index 3 closes the dialog with true instead of advancing.
            if (_page == Pages.Length - 1) Close(true);
            else ShowPage(_page + 1);
        };
        // Fills the controls with the first page before the window is shown.
        ShowPage(0);
    }

    private void ShowPage(int page)
    {
        // Clamping keeps the index within 0 to 3 for the four entries, so -1 becomes 0 and 5
        // becomes 3.
        _page = Math.Clamp(page, 0, Pages.Length - 1);
        PageTitle.Text = Pages[_page].Title;
        PageBody.Text = Pages[_page].Body;
        PageDetails.Text = Pages[_page].Details;
        // Collapsed on every page change so each page opens with only its body visible.
        PageDetailsExpander.IsExpanded = false;
        // For example, index 2 displays "3 of 4".
        PageNumber.Text = $"{_page + 1} of {Pages.Length}";
        BackButton.IsEnabled = _page > 0;
        NextButton.Content = _page == Pages.Length - 1 ? "Start using Archive Witness" : "Next";
    }
}
