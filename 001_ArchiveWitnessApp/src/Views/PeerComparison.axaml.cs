using Avalonia.Controls;

namespace ArchiveWitness.App.Views;

public sealed partial class PeerComparisonWindow : Window
{
}
