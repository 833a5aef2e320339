using Avalonia.Controls;

namespace ArchiveWitness.App.Views;

/// <summary>
/// The column chooser of a table: one check item per column, ticked while the column is shown.
/// </summary>
internal static class TableColumnMenu
{
    public static MenuFlyout Show(Control anchor, IEnumerable<DataGridColumn> columns, Func<DataGridColumn, string> title, Action<DataGridColumn, bool> setVisible)
    {
        var menu = new MenuFlyout();
        foreach (var column in columns)
        {
            var item = new MenuItem { Header = title(column), ToggleType = MenuItemToggleType.CheckBox, IsChecked = column.IsVisible };
            item.Click += (_, _) => setVisible(column, !column.IsVisible);
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
        return menu;
    }
}
