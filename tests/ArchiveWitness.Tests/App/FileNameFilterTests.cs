using ArchiveWitness.App.Views;

namespace ArchiveWitness.Tests;

/// <summary>
/// The controls are made in the program's headless session (ProgramViewModels), in the collection
/// of the program's start test, so the two never run Avalonia at once.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class FileNameFilterTests
{
    [Fact]
    public Task ExtensionChoices_NoneTickedBesideTheNameFilterMeansNoRestriction_AloneIsRefused() => ProgramViewModels.RunAsync(() =>
    {
        // No extension filter set: the boxes start unticked, as the File column shows them.
        (string Label, string Value)[] extensions = [(".jpg", "jpg"), (".txt", "txt")];
        var (_, besideNameFilter) = ColumnFilterChoices.Create(extensions, null, includeBulkActions: true, searchPlaceholder: "", allowEmpty: true);
        var (_, alone) = ColumnFilterChoices.Create(extensions, null);

        Assert.Empty(besideNameFilter());
        var refused = Assert.Throws<InvalidOperationException>(() => alone());
        Assert.Equal(App.Text.Shared_Controls.Create_SelectAtLeastOne_Text, refused.Message);
        return Task.CompletedTask;
    });
}
