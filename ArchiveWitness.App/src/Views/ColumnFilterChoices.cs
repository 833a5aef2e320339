using Avalonia.Controls;
using Avalonia.Layout;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

/// <summary>
/// The check list of a column filter: one box per choice, an optional search box that narrows the
/// visible boxes, and optional Select all / Select none buttons. The reader returns the ticked
/// values and refuses an empty selection, unless the list stands beside another filter of the
/// column (allowEmpty), where no box ticked means no restriction.
/// </summary>
internal static class ColumnFilterChoices
{
    public static (Control Panel, Func<IReadOnlyList<T>> Read) Create<T>(
        IReadOnlyList<(string Label, T Value)> options,
        IReadOnlyList<T>? selected,
        bool includeBulkActions = false,
        string? searchPlaceholder = null,
        bool allowEmpty = false)
    {
        var boxes = options
            .Select(option => (option.Value, Box: new CheckBox { Content = option.Label, IsChecked = selected?.Contains(option.Value) == true }))
            .ToArray();
        var list = new StackPanel { Spacing = 2 };
        foreach (var (_, box) in boxes)
            list.Children.Add(box);
        var panel = new StackPanel { Spacing = 6 };
        if (searchPlaceholder is not null)
        {
            var search = new TextBox { Watermark = searchPlaceholder };
            // Hidden boxes keep their state; the search only narrows what is shown.
            search.TextChanged += (_, _) =>
            {
                var text = search.Text?.Trim() ?? string.Empty;
                foreach (var (_, box) in boxes)
                    box.IsVisible = text.Length == 0 || (box.Content as string ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase);
            };
            panel.Children.Add(search);
        }
        if (includeBulkActions)
        {
            var all = new Button { Content = Shared_Controls.Create_SelectAll_Content };
            var none = new Button { Content = Shared_Controls.Create_SelectNone_Content };
            all.Classes.Add("toolbar");
            none.Classes.Add("toolbar");
            // Only the boxes the search shows are changed.
            all.Click += (_, _) => { foreach (var (_, box) in boxes) if (box.IsVisible) box.IsChecked = true; };
            none.Click += (_, _) => { foreach (var (_, box) in boxes) if (box.IsVisible) box.IsChecked = false; };
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { all, none } });
        }
        panel.Children.Add(new ScrollViewer { MaxHeight = 320, Content = list });

        IReadOnlyList<T> Read()
        {
            var values = boxes.Where(choice => choice.Box.IsChecked == true).Select(choice => choice.Value).ToArray();
            return values.Length > 0 || allowEmpty
                ? values
                : throw new InvalidOperationException(Shared_Controls.Create_SelectAtLeastOne_Text);
        }

        return (panel, Read);
    }

    public static string ExtensionLabel(string extension) => extension.Length == 0
        ? Shared_Controls.ExtensionLabel_NoExtension_Text
        : extension.StartsWith('.') ? extension : "." + extension;
}
