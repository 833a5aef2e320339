/*
 * Gives typed access to a small set of common labels through the embedded
 * "ArchiveWitness.App.Text.Shared_Common" resources. A lazily created, cached manager serves every
 * property, and each lookup uses the class culture, or the thread UI culture when that is null.
 */
namespace ArchiveWitness.App.Text;

/// <summary>
/// Localized resources shared across bounded contexts.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Shared_Common
{
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal Shared_Common()
    {
    }

    /// <summary>
    /// Each property looks up the key equal to its name on every read, so a culture change shows on
    /// the next access; a missing key yields null.
    /// </summary>
    public static string Cancel_Content { get { return ResourceManager.GetString("Cancel_Content", resourceCulture); } }

    public static string Details_Content { get { return ResourceManager.GetString("Details_Content", resourceCulture); } }

    public static string Dialog_Cancel_Label { get { return ResourceManager.GetString("Dialog_Cancel_Label", resourceCulture); } }

    public static string Dialog_Ok_Label { get { return ResourceManager.GetString("Dialog_Ok_Label", resourceCulture); } }

    public static string Next_Content { get { return ResourceManager.GetString("Next_Content", resourceCulture); } }

    public static string Previous_Content { get { return ResourceManager.GetString("Previous_Content", resourceCulture); } }

    /// <summary>
    /// Loads and caches the generated resource manager for Shared_Common.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (object.ReferenceEquals(resourceMan, null)) {
                // The literal base name must match the embedded resource, or lookups throw
                // MissingManifestResourceException.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ArchiveWitness.App.Text.Shared_Common", typeof(Shared_Common).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    /// Affects only this class; the other resource classes keep their own culture fields.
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
