namespace ArchiveWitness.Infrastructure.Portable;

/// <summary>
/// Portable and Installed are the only two ways of deploying the application; code that branches on
/// this value has no third case to handle.
/// </summary>
public enum ApplicationDeploymentMode
{
    Portable,
    Installed,
    // The name ApplicationPaths uses for an installed copy, whose data sits in the protected user
    // profile rather than beside the program.
    InstalledProtected = Installed
}

/// <summary>
/// Production and Development are the two separate identities under which application data is kept.
/// </summary>
public enum ApplicationDataIdentity
{
    Production,
    Development
}
