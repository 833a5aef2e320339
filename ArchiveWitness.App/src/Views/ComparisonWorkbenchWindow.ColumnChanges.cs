/*
 * Queues a workspace save whenever a grid column's width, display order or visibility changes.
 */
using ArchiveWitness.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    private void OnGridColumnPropertyChanged(object sender, Avalonia.AvaloniaPropertyChangedEventArgs args)
    {
        // Properties are matched by name, so any other column property change queues no save.
        if (args.Property.Name is nameof(DataGridColumn.Width) or nameof(DataGridColumn.DisplayIndex)
            or nameof(Control.IsVisible))
            QueueWorkspaceSave();
    }
}
