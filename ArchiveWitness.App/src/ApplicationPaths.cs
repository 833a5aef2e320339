namespace ArchiveWitness.App;

internal static class ApplicationPaths
{
    public static ArchiveWitness.Infrastructure.Portable.PortablePaths Prepare()
    {
        var resolver = new ArchiveWitness.Infrastructure.Portable.PortablePathResolver();
        var paths = resolver.Resolve(
            deploymentMode: IsInstalled
                ? ArchiveWitness.Infrastructure.Portable.ApplicationDeploymentMode.InstalledProtected
                : ArchiveWitness.Infrastructure.Portable.ApplicationDeploymentMode.Portable,
            dataIdentity: IsDevelopment
                ? ArchiveWitness.Infrastructure.Portable.ApplicationDataIdentity.Development
                : ArchiveWitness.Infrastructure.Portable.ApplicationDataIdentity.Production);
        resolver.EnsureDirectories(paths);
        return paths;
    }

#if DEBUG
    public static bool IsDevelopment => true;
#else
    public static bool IsDevelopment => false;
#endif

#if ARCHIVEWITNESS_INSTALLED
    public static bool IsInstalled => true;
#else
    public static bool IsInstalled => false;
#endif
}
