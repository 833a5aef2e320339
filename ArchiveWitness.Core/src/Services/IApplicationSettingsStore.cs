/*
 * Declares asynchronous loading and saving of application settings, and the theme choices.
 */
namespace ArchiveWitness.Core.Services;

public interface IApplicationSettingsStore
{
    Task<ApplicationSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default);
}

public enum ApplicationTheme
{
    Dark,
    Light,
    System
}
