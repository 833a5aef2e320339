/*
 * Gives the window a parameterless constructor whose only step loads its markup-defined layout.
 */
using ArchiveWitness.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Threading;

#pragma warning disable CA1416

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
  public ComparisonWorkbenchWindow()
  {
    // Runs first, so named controls from the markup exist before other code uses them.
    InitializeComponent();
  }
}
