namespace ArchiveWitness.Infrastructure.Portable;

/// <summary>
/// The files and folders of one data folder: the catalogue database, the settings file and the
/// log folder all sit under DataRoot.
/// </summary>
public sealed record PortablePaths(string DataRoot)
{
    public string DatabasePath => Path.Combine(DataRoot, "ArchiveWitness.db");

    public string SettingsPath => Path.Combine(DataRoot, "settings.json");

    public string LogDirectory => Path.Combine(DataRoot, "Logs");
}
