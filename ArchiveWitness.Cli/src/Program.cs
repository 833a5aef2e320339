/*
 * Runs ManifestCommandLine with the process arguments and exits with its returned code.
 */
using System.Threading.Tasks;
using ArchiveWitness.App.Services;

internal static class Program
{
    private static async Task<int> RunAsync(string[] args)
        => await ManifestCommandLine.RunAsync(args);

    /// <summary>
    /// Blocks until the run finishes; GetResult rethrows any failure without wrapping it.
    /// </summary>
    private static int Main(string[] args)
        => RunAsync(args).GetAwaiter().GetResult();
}
