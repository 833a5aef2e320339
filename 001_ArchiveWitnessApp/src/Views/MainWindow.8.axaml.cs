using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ArchiveWitness.App.ViewModels;
using AppText = ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
}
