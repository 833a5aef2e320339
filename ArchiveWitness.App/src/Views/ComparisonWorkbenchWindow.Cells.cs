/*
 * Builds the controls for the comparison workbench: a right-click handler on the peer folder tree,
 * column cells for the comparison table, a file-manager reveal handler and a template for the file
 * details panel. The cells bind to their row's data context by path. Handlers read the shared
 * _model field when they run, so each one checks it for null first. The context handler checks it
 * again after awaiting, because the window may have moved to another model in the meantime.
 */
using System;
using ArchiveWitness.App;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Themes;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using ArchiveWitness.App.Text;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    private async void OnPeerPaneContextRequested(object? source, ContextRequestedEventArgs args)
    {
        var model = _model;
        // Nothing happens while the model is busy, or when the event source is not a Control.
        if (model is null || model.IsBusy
            || args.Source is not Control sourceControl) return;
        // The click can land on a child inside a tree item, so the code walks up the visual tree
        // to the nearest TreeViewItem.
        var target = sourceControl as TreeViewItem
            ?? sourceControl.GetVisualAncestors().OfType<TreeViewItem>().FirstOrDefault();
        // Placeholder nodes and items that are not folders open no menu, and the event is left
        // unhandled for other handlers.
        if (target?.DataContext is not SyncFolderNode node || node.IsPlaceholder) return;
        args.Handled = true;
        model.SelectedFolder = node;
        // Waiting for the selection to finish loading means the actions act on the newly selected
        // folder.
        await model.FolderSelectionTask;
        // During the await, the window may have swapped its model or the user may have picked
        // another folder; the menu opens only if neither has changed.
        if (ReferenceEquals(model, _model) && ReferenceEquals(node, model.SelectedFolder))
            ShowFolderActions(sourceControl);
    }

    private void OpenColumnFilter(RoutedEventArgs args, ComparisonColumn identity, TableColumnHeader header)
    {
        // The event is marked handled before the source check, so it stops routing even when the
        // source is not a Button.
        args.Handled = true;
        if (args.Source is Button button)
            ShowFilter(button, identity, header);
    }

    private Control CreateComparisonCell(ComparisonColumn identity, string bindingPath)
    {
        if (identity == ComparisonColumn.Action)
        {
            var choice = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(3, 1),
                Padding = new Thickness(6, 2),
            };
            choice.Classes.Add("table-editor");
            choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("SyncActionChoices"));
            choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSyncAction") { Mode = BindingMode.TwoWay });
            // An item's container is disabled only when the item is a ComparisonActionChoice with
            // IsAvailable false; items of any other type stay enabled.
            choice.ContainerPrepared += (_, args) =>
                args.Container.IsEnabled = !(choice.Items[args.Index] is ComparisonActionChoice { IsAvailable: false });
            choice.Bind(ToolTip.TipProperty, new Binding("SyncExplanation"));
            return choice;
        }

        var text = new TextBlock
        {
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        if (identity is ComparisonColumn.LeftPath or ComparisonColumn.RightPath)
        {
            // Path cells build their tooltip from the row's left or right side object, not from
            // the displayed text, so they can show the full path.
            text.Bind(ToolTip.TipProperty, new Binding(identity == ComparisonColumn.LeftPath
                ? Comparison_ArchiveSync.BuildColumns_RowLeft_Text
                : Comparison_ArchiveSync.BuildColumns_RowRight_Text)
            {
                Converter = new FuncValueConverter<PeerComparisonSide, ToolTip>(side =>
                {
                    var path = side is null ? null : _model?.GetFileFullPath(side);
                    // A zero-width space after each slash or backslash gives the wrapping tooltip
                    // break points, so "a/b" becomes "a/" + U+200B + "b".
                    var tip = new ToolTip
                    {
                        Content = new TextBlock
                        {
                            Text = path?.Replace("\\", "\\\u200B", StringComparison.Ordinal).Replace("/", "/\u200B", StringComparison.Ordinal),
                            TextWrapping = TextWrapping.Wrap,
                        }
                    };
                    SizeFilePathTip(text, tip);
                    return tip;
                })
            });
            // The tip is sized again each time it opens, so it follows the cell as it is at that
            // moment.
            ToolTip.AddToolTipOpeningHandler(text, (_, _) =>
            {
                if (ToolTip.GetTip(text) is ToolTip tip)
                    SizeFilePathTip(text, tip);
            });
        }
        else text.Bind(ToolTip.TipProperty, new Binding(bindingPath));

        // The comparison column wraps its text in a badge whose tone comes from Row.Status through
        // the converter.
        if (identity == ComparisonColumn.Comparison)
        {
            text.FontWeight = FontWeight.SemiBold;
            var badge = new Border
            {
                Margin = new Thickness(3, 2),
                Padding = new Thickness(0, 2),
                Child = text,
            };
            badge.Classes.Add("status-badge");
            badge.Bind(StatusAppearance.ToneProperty, new Binding("Row.Status") { Converter = new PeerComparisonStatusToneConverter() });
            return badge;
        }
        return text;
    }

    /// <summary>
    /// Reveal runs on a worker thread so it does not block the UI; any exception is reported
    /// through the model, and nothing is shown when there is no model.
    /// </summary>
    private EventHandler<RoutedEventArgs> RevealCommand(string path) => async (_, _) =>
    {
        try { await Task.Run(() => FileManagerNavigation.Reveal(path)); }
        catch (Exception exception)
        { if (_model is not null) await _model.ShowNavigationErrorAsync(exception.Message); }
    };

    private IDataTemplate CellTemplate()
    {
        return new FuncDataTemplate<ComparisonFileDetails>((_, _) =>
        {
            // The title, the file name and the evidence text are all selectable. The name shows
            // its full-path tooltip only when FullPath is not null or empty.
            var title = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(ComparisonFileDetails.Heading)),
            };
            title.Classes.Add("section-title");

            var summary = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(ComparisonFileDetails.Name)),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                [!ToolTip.ServiceEnabledProperty] = new Binding(nameof(ComparisonFileDetails.FullPath)) { Converter = StringConverters.IsNotNullOrEmpty },
            };
            ToolTip.SetTip(summary, new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(ComparisonFileDetails.FullPath)),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600,
            });

            var requirement = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(ComparisonFileDetails.Evidence)),
                TextWrapping = TextWrapping.Wrap,
            };
            requirement.Classes.Add("muted");

            return new StackPanel
            {
                Spacing = 4,
                Children = { title, summary, requirement }
            };
        });
    }
}
