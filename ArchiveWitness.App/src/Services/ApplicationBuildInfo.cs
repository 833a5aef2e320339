/*
 * Exposes the assembly's four-part version, or localised unknown-version text when the assembly
 * has none.
 */
using ArchiveWitness.Core.Licensing;

namespace ArchiveWitness.App.Services;

internal static class ApplicationBuildInfo
{
    public static string Version { get; } =
        typeof(ApplicationBuildInfo).Assembly.GetName().Version?.ToString(4) ??
        Text.App_Startup.Version_Unknown_Text;
}
