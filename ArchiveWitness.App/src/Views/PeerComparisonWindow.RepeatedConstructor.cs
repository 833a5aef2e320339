/*
 * Parameterless window constructor that loads the window's markup-defined content.
 */
using Avalonia.Controls;

namespace ArchiveWitness.App.Views;

public sealed partial class PeerComparisonWindow : Window
{
    public PeerComparisonWindow()
    {
        InitializeComponent();
    }
}
