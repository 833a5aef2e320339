/*
 * Exposes the current time as a UTC DateTimeOffset through one property.
 */
namespace ArchiveWitness.Core.Services;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
