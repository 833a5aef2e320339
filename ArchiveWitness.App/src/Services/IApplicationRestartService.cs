/*
 * Puts restarting the application behind one call whose bool result follows the Try pattern.
 */
namespace ArchiveWitness.App.Services;

public interface IApplicationRestartService
{
    bool TryRestart();
}
