/*
 * Builds the editable row used to show one prefix mapping in the comparison workbench. It is a
 * three-column grid: source and target text editors bound to the row item, and a fixed column with
 * move-up, move-down and remove buttons. Edits and button presses go to the window's handlers,
 * MappingField_LostFocus and the three click handlers.
 */
namespace ArchiveWitness.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.Themes;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    /// <summary>
    /// Builds one mapping row with no DataContext of its own; the bindings resolve against the
    /// inherited row item, which must expose SourcePrefix, TargetPrefix and IsSpecificMapping.
    /// </summary>
    private Control BuildMappingRow()
    {
        // The two star columns share equally what is left after the margins, the 110-pixel button
        // column and two 8-pixel gaps: a 600-pixel row leaves 600 - 16 - 16 - 110 = 458, so each
        // editor gets 229 pixels.
        var row = new Grid
        {
            Margin = new Thickness(8, 4, 8, 4),
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(110, GridUnitType.Pixel),
            },
            ColumnSpacing = 8,
        };

        var sourceEditor = CreateMappingEditor(
            "SourcePrefix",
            Comparison_Workbench.PhotosFileJpgOrPhotos_PlaceholderText,
            Comparison_Workbench.PlainPathsMatchExactlyEndWith_Tooltip);
        // The source editor has no Grid.SetColumn call, so it falls into column 0.
        row.Children.Add(sourceEditor);

        var targetEditor = CreateMappingEditor(
            "TargetPrefix",
            Comparison_Workbench.ImagesFileJpgOrImages_PlaceholderText,
            Comparison_Workbench.PairExactFilesWithExactFiles_Tooltip);
        Grid.SetColumn(targetEditor, 1);
        row.Children.Add(targetEditor);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Three 34-pixel buttons plus two 4-pixel gaps come to exactly 110 pixels, the width of
        // this column.
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);

        var moveUp = CreateMappingButton(
            AppIconKind.MoveUp,
            Comparison_Workbench.MoveThisMappingEarlierTheWhole_Tooltip,
            MoveMappingUp_Click);
        // Both move buttons follow the same IsSpecificMapping flag (a root fallback row cannot move), so reordering is turned on or off for
        // the whole row at once.
        moveUp.Bind(InputElement.IsEnabledProperty, new Binding("IsSpecificMapping"));
        buttons.Children.Add(moveUp);

        var moveDown = CreateMappingButton(
            AppIconKind.MoveDown,
            Comparison_Workbench.MoveThisMappingLaterTheWhole_Tooltip,
            MoveMappingDown_Click);
        moveDown.Bind(InputElement.IsEnabledProperty, new Binding("IsSpecificMapping"));
        buttons.Children.Add(moveDown);

        var remove = CreateMappingButton(
            AppIconKind.Remove,
            Comparison_Workbench.RemoveThisMappingTheLastRemaining_Tooltip,
            RemoveMapping_Click);
        // The remove button has no IsEnabled binding, so it stays enabled on every row, including
        // rows where the move buttons are off.
        buttons.Children.Add(remove);

        return row;
    }

    private TextBox CreateMappingEditor(string path, string placeholder, string tooltip)
    {
        var editor = new TextBox();
        editor.Bind(TextBox.TextProperty, new Binding(path));
        editor.Classes.Add("mapping-editor");
        // With both Bubble and Direct strategies, the handler runs whether LostFocus is raised on
        // the TextBox itself or bubbles up from an element inside it.
        editor.AddHandler(InputElement.LostFocusEvent, MappingField_LostFocus, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        editor.Watermark = placeholder;
        ToolTip.SetTip(editor, tooltip);
        return editor;
    }

    /// <summary>
    /// Each caller supplies the icon, tooltip and click handler, so all three row buttons share the
    /// same classes, width and routing setup.
    /// </summary>
    private static Button CreateMappingButton(AppIconKind icon, string tooltip, System.EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button();
        button.Classes.Add("toolbar");
        button.Classes.Add("icon-button");
        button.Width = 34;
        button.AddHandler(Button.ClickEvent, onClick, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        ToolTip.SetTip(button, tooltip);
        button.Content = new AppIcon { Kind = icon };
        return button;
    }
}
