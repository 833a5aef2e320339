using Avalonia.Controls;

namespace ArchiveWitness.App.Views;

/// <summary>
/// A DataGrid placed inside another scrolling layout; it keeps the DataGrid's look.
/// </summary>
public class NestedDataGrid : DataGrid
{
    protected override Type StyleKeyOverride => typeof(DataGrid);
}
