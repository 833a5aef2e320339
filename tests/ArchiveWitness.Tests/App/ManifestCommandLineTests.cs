using ArchiveWitness.App.Services;

namespace ArchiveWitness.Tests;

public sealed class ManifestCommandLineTests
{
    private const string Command = ManifestCommandLine.Command;

    [Fact]
    public void Parse_ReadsOptionsAndRefusesRepeatedOptionsOrAnEmptyProfile()
    {
        var id = Guid.NewGuid().ToString();

        var options = ManifestCommandLine.Parse(
            [Command, id, "--manifest", "list.sha256", "--check-time", "2024-03-05T10:00:00+02:00", "--record-missing"]);

        Assert.Equal(
            new ManifestCommandLineOptions(Guid.Parse(id), Path.GetFullPath("list.sha256"), new DateTimeOffset(2024, 3, 5, 8, 0, 0, TimeSpan.Zero), true),
            options);
        var repeated = Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, id, "--record-missing", "--record-missing"]));
        Assert.Contains("--record-missing", repeated.Message);
        Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, Guid.Empty.ToString()]));
        // A check time without an offset could mean any zone, so it is refused.
        Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, id, "--check-time", "2024-03-05T10:00:00"]));
    }
}
