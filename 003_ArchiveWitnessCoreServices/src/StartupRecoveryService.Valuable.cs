namespace ArchiveWitness.Core.Services;

public interface IApplicationSettingsStore
{
    Task<ApplicationSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken);
}

public enum ApplicationTheme
{
    Dark,
    Light,
    System
}
