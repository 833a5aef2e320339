using Avalonia;
using Avalonia.Headless;
using ArchiveWitness.App.Views;

namespace ArchiveWitness.Tests;

/// <summary>
/// The controls are made in a headless session of their own; it shares the collection of the
/// program's start test so the two never run Avalonia at once.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class FileNameFilterTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public async Task ExtensionChoices_NoneTickedBesideTheNameFilterMeansNoRestriction_AloneIsRefused()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(FileNameFilterTests));
        await session.Dispatch(() =>
        {
            // No extension filter set: the boxes start unticked, as the File column shows them.
            (string Label, string Value)[] extensions = [(".jpg", "jpg"), (".txt", "txt")];
            var (_, besideNameFilter) = ColumnFilterChoices.Create(extensions, null, includeBulkActions: true, searchPlaceholder: "", allowEmpty: true);
            var (_, alone) = ColumnFilterChoices.Create(extensions, null);

            Assert.Empty(besideNameFilter());
            var refused = Assert.Throws<InvalidOperationException>(() => alone());
            Assert.Equal(App.Text.Shared_Controls.Create_SelectAtLeastOne_Text, refused.Message);
        }, CancellationToken.None);
    }
}
