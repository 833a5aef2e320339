/*
 * Builds the folder-mapping status area in code: a status line, a block of count lines and a
 * loading indicator, stacked vertically. Every value and visibility flag comes from a binding by
 * property name, resolved against the data context the panel inherits where it is placed.
 */
namespace ArchiveWitness.App.Views
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Shapes;
    using global::Avalonia.Data;
    using global::Avalonia.Media;

    public sealed partial class ComparisonWorkbenchWindow : global::Avalonia.Controls.Window
    {
        /// <summary>
        /// Static and holds no state, so each call returns a separate panel.
        /// </summary>
        private static Control BuildFolderMappingStatusPanel()
        {
            StackPanel root = new StackPanel();
            root.Spacing = 3d;

            TextBlock statusText = new TextBlock();
            root.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("Text"));
            // Long status text is cut with an ellipsis, so the tooltip bound to StatusMessage
            // carries the full message.
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            statusText.Bind(ToolTip.TipProperty, new Binding("StatusMessage"));

            StackPanel countsPanel = new StackPanel();
            root.Children.Add(countsPanel);
            // Hiding this panel hides both count lines together.
            countsPanel.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasFolderMappingCount"));
            countsPanel.Spacing = 1d;

            TextBlock mappingCountText = new TextBlock();
            countsPanel.Children.Add(mappingCountText);
            mappingCountText.Bind(TextBlock.TextProperty, new Binding("CurrentSelectedFolderMappingCountText"));
            mappingCountText.Classes.Add("folder-mapping-count");
            // Each style class is present only while its bound flag is true, which lets styles
            // mark the count as none or partial.
            mappingCountText.BindClass("none", new Binding("IsFolderMappingNone"), null);
            mappingCountText.BindClass("partial", new Binding("IsFolderMappingPartial"), null);
            mappingCountText.TextTrimming = TextTrimming.CharacterEllipsis;
            mappingCountText.Bind(ToolTip.TipProperty, new Binding("CurrentSelectedFolderMappingCountText"));

            TextBlock partialLoadText = new TextBlock();
            countsPanel.Children.Add(partialLoadText);
            partialLoadText.Bind(TextBlock.TextProperty, new Binding("PartialLoadText"));
            partialLoadText.Classes.Add("folder-mapping-count");
            partialLoadText.TextTrimming = TextTrimming.CharacterEllipsis;
            partialLoadText.Bind(ToolTip.TipProperty, new Binding("PartialLoadText"));

            Ellipse loadingWheel = new Ellipse();
            root.Children.Add(loadingWheel);
            loadingWheel.Classes.Add("loading-wheel");
            loadingWheel.Width = 16d;
            loadingWheel.Height = 16d;
            // The 16 by 16 ellipse appears only while IsLoading is true; its look comes from the
            // "loading-wheel" style class.
            loadingWheel.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("IsLoading"));

            return root;
        }
    }
}
