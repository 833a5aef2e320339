using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
}
