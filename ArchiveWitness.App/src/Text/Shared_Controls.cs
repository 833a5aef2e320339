/*
 * Gives typed access to the text used by reusable controls, such as size units, durations, paging,
 * selection and filter labels, through the embedded "ArchiveWitness.App.Text.Shared_Controls"
 * resources. One static manager, built the first time any property is read, serves every lookup,
 * and each lookup passes the class culture. None of these properties formats or caches its value;
 * each returns the raw stored string on every read.
 */
namespace ArchiveWitness.App.Text;

/// <summary>
/// Localized resources for reusable shared controls.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Shared_Controls
{
    /// <summary>
    /// Per-class manager cache; it stays null until the ResourceManager getter first runs.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;

    /// <summary>
    /// Null by default, so lookups follow the calling thread's CurrentUICulture until Culture is
    /// set.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;

    internal Shared_Controls()
    {
    }

    /// <summary>
    /// Each getter calls GetString with a key equal to the property name; a key that no culture in
    /// the fallback chain defines comes back as null rather than throwing.
    /// </summary>
    public static string Bytes_B_Text { get { return ResourceManager.GetString("Bytes_B_Text", resourceCulture); } }

    public static string Bytes_Gb_Text { get { return ResourceManager.GetString("Bytes_Gb_Text", resourceCulture); } }

    public static string Bytes_Kb_Text { get { return ResourceManager.GetString("Bytes_Kb_Text", resourceCulture); } }

    public static string Bytes_Mb_Text { get { return ResourceManager.GetString("Bytes_Mb_Text", resourceCulture); } }

    public static string Bytes_Pb_Text { get { return ResourceManager.GetString("Bytes_Pb_Text", resourceCulture); } }

    public static string Bytes_Tb_Text { get { return ResourceManager.GetString("Bytes_Tb_Text", resourceCulture); } }

    public static string Create_Filter_Text { get { return ResourceManager.GetString("Create_Filter_Text", resourceCulture); } }

    public static string Create_SelectAll_Content { get { return ResourceManager.GetString("Create_SelectAll_Content", resourceCulture); } }

    public static string Create_SelectAtLeastOne_Text { get { return ResourceManager.GetString("Create_SelectAtLeastOne_Text", resourceCulture); } }

    public static string Create_SelectNone_Content { get { return ResourceManager.GetString("Create_SelectNone_Content", resourceCulture); } }

    /// <summary>
    /// The stored text is returned as is; any placeholders it contains are filled by the caller,
    /// not here.
    /// </summary>
    public static string Duration_HM_Text { get { return ResourceManager.GetString("Duration_HM_Text", resourceCulture); } }

    public static string Duration_MS_Text { get { return ResourceManager.GetString("Duration_MS_Text", resourceCulture); } }

    public static string ExtensionLabel_NoExtension_Text { get { return ResourceManager.GetString("ExtensionLabel_NoExtension_Text", resourceCulture); } }

    public static string FormatAlgorithm_Blake3_Text { get { return ResourceManager.GetString("FormatAlgorithm_Blake3_Text", resourceCulture); } }

    public static string FormatAlgorithm_Md5_Text { get { return ResourceManager.GetString("FormatAlgorithm_Md5_Text", resourceCulture); } }

    /// <summary>
    /// Each of these entries is fetched independently; no entry is derived from another.
    /// </summary>
    public static string PageStatus_Showing0Matching_Text { get { return ResourceManager.GetString("PageStatus_Showing0Matching_Text", resourceCulture); } }

    public static string PageStatus_ShowingOfMatching_Text { get { return ResourceManager.GetString("PageStatus_ShowingOfMatching_Text", resourceCulture); } }

    public static string Reveal_NeitherThisLocationNor_Text { get { return ResourceManager.GetString("Reveal_NeitherThisLocationNor_Text", resourceCulture); } }

    public static string SelectionStatus_MatchingFilesSelected_Text { get { return ResourceManager.GetString("SelectionStatus_MatchingFilesSelected_Text", resourceCulture); } }

    public static string SelectionStatus_ShownFilesSelected_Text { get { return ResourceManager.GetString("SelectionStatus_ShownFilesSelected_Text", resourceCulture); } }

    public static string Settings_GlobalInheritance_Tooltip { get { return ResourceManager.GetString("Settings_GlobalInheritance_Tooltip", resourceCulture); } }

    /// <summary>
    /// The SizeUnits keys are entries separate from the Bytes keys above, so each family has to be
    /// present in the resource file under its own names.
    /// </summary>
    public static string SizeUnits_B_Text { get { return ResourceManager.GetString("SizeUnits_B_Text", resourceCulture); } }

    public static string SizeUnits_Gb_Text { get { return ResourceManager.GetString("SizeUnits_Gb_Text", resourceCulture); } }

    public static string SizeUnits_Kb_Text { get { return ResourceManager.GetString("SizeUnits_Kb_Text", resourceCulture); } }

    public static string SizeUnits_Mb_Text { get { return ResourceManager.GetString("SizeUnits_Mb_Text", resourceCulture); } }

    public static string SizeUnits_Tb_Text { get { return ResourceManager.GetString("SizeUnits_Tb_Text", resourceCulture); } }

    /// <summary>
    /// The key is the full property name as written, digits included; the getter gives those
    /// characters no meaning.
    /// </summary>
    public static string TablePager_AutoAutoAuto90_Text { get { return ResourceManager.GetString("TablePager_AutoAutoAuto90_Text", resourceCulture); } }

    public static string TablePager_File_Text { get { return ResourceManager.GetString("TablePager_File_Text", resourceCulture); } }

    public static string TablePager_FilePage_Text { get { return ResourceManager.GetString("TablePager_FilePage_Text", resourceCulture); } }

    public static string TablePager_Go_Content { get { return ResourceManager.GetString("TablePager_Go_Content", resourceCulture); } }

    /// <summary>
    /// Its key also ends in _StringFormat, and the value is returned unformatted, as with every
    /// other property.
    /// </summary>
    public static string TablePager_Of_StringFormat { get { return ResourceManager.GetString("TablePager_Of_StringFormat", resourceCulture); } }

    /// <summary>
    /// Loads and caches the generated resource manager for Shared_Controls.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            // Reference check on the cached field; the first read creates the manager, and later
            // reads skip this branch.
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name must match the embedded resource name, and the type's assembly is
                // where the neutral resources and its satellites are found.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ArchiveWitness.App.Text.Shared_Controls", typeof(Shared_Controls).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    /// The culture setting is local to this class, so callers that switch language set it here in
    /// addition to any other resource class they use.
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
