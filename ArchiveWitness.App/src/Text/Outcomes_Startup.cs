/*
 * Gives typed access to the localized text used by startup code, such as the catalog lease, the
 * settings store and the portable path resolver. Each property reads one key from the embedded
 * "ArchiveWitness.App.Text.Outcomes_Startup" resources through a manager that is created on first
 * use and cached in a static field. All lookups share one class-level culture, which is null
 * unless set.
 */
namespace ArchiveWitness.App.Text;

/// <summary>
/// Localized resources for the Startup bounded context.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Outcomes_Startup
{
    /// <summary>
    /// Manager cached for this class alone; it is null until first used and never shared with the
    /// other resource classes.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;

    /// <summary>
    /// Culture passed to every lookup here; null means CurrentUICulture is used at each read.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;

    internal Outcomes_Startup()
    {
    }

    /// <summary>
    /// Each getter passes a key identical to its property name to GetString and returns null when
    /// no culture in the fallback chain holds that key; values are returned without formatting.
    /// </summary>
    public static string Startup_CatalogInstanceLease_TryAcquire_ArchiveWitnessCatalogLease_Text { get { return ResourceManager.GetString("Startup_CatalogInstanceLease_TryAcquire_ArchiveWitnessCatalogLease_Text", resourceCulture); } }

    public static string Startup_CatalogInstanceLease_TryAcquire_Catalog_Text { get { return ResourceManager.GetString("Startup_CatalogInstanceLease_TryAcquire_Catalog_Text", resourceCulture); } }

    public static string Startup_CatalogInstanceLease_TryAcquire_Pid_Text { get { return ResourceManager.GetString("Startup_CatalogInstanceLease_TryAcquire_Pid_Text", resourceCulture); } }

    public static string Startup_CatalogInstanceLease_TryAcquire_StartedUtc_Text { get { return ResourceManager.GetString("Startup_CatalogInstanceLease_TryAcquire_StartedUtc_Text", resourceCulture); } }

    public static string Startup_JsonApplicationSettingsStore_SaveAsync_TheSettingsPathMust_Text { get { return ResourceManager.GetString("Startup_JsonApplicationSettingsStore_SaveAsync_TheSettingsPathMust_Text", resourceCulture); } }

    public static string Startup_PortablePathResolver_Resolve_ArchiveWitnessData_Text { get { return ResourceManager.GetString("Startup_PortablePathResolver_Resolve_ArchiveWitnessData_Text", resourceCulture); } }

    public static string Startup_PortablePathResolver_Resolve_DevArchiveWitnessData_Text { get { return ResourceManager.GetString("Startup_PortablePathResolver_Resolve_DevArchiveWitnessData_Text", resourceCulture); } }

    public static string Startup_PortablePathResolver_Resolve_TheWindowsUserProfile_Text { get { return ResourceManager.GetString("Startup_PortablePathResolver_Resolve_TheWindowsUserProfile_Text", resourceCulture); } }

    /// <summary>
    /// Loads and caches the generated resource manager for Outcomes_Startup.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name literal must equal the embedded resource name, or the first lookup
                // throws MissingManifestResourceException.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ArchiveWitness.App.Text.Outcomes_Startup", typeof(Outcomes_Startup).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    /// Changes the culture for the startup strings only; the media and shared classes keep their
    /// own settings.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
}
