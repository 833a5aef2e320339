/*
 * Holds the UTC time captured when this static class first initializes.
 */
namespace ArchiveWitness.App.ViewModels;

internal static class AppSession
{
    public static DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
}
