/*
 * Maps operation reasons to localized text. The part of an enum member's name before its first
 * underscore selects a resource set, and the full name is the key. For a member named like
 * Jobs_Something, the lookup reads key "Jobs_Something" from Outcomes_Jobs.
 * ConfigureLegacyContracts installs this lookup for legacy text, and Render uses the current UI
 * culture.
 */
using System.Globalization;
using System.Resources;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Text;

internal static class OperationNoticeText
{
    public static void ConfigureLegacyContracts() =>
        LegacyOperationText.Configure((reason, invariant) => Lookup(reason, invariant));

    public static string Render(OperationNotice notice)
    {
        return notice.Render(reason => Lookup(reason, invariant: false));
    }

    /// <summary>
    /// A name with no underscore or an unknown prefix throws ArgumentOutOfRangeException. A key
    /// missing from the resource set throws MissingManifestResourceException instead of returning
    /// null. With invariant set, InvariantCulture is used instead of the UI culture.
    /// </summary>
    internal static string Lookup(OperationReason reason, bool invariant)
    {
        var name = reason.ToString();
        var separator = name.IndexOf('_');
        if (separator < 0)
            throw new ArgumentOutOfRangeException(nameof(reason), reason, null);
        var owner = name[..separator];
        ResourceManager resources = owner switch
        {
            "ArchiveWrite" =>
                Outcomes_ArchiveWrite.ResourceManager,
            "Catalog" => Outcomes_Catalog.ResourceManager,
            "Checksums" => Outcomes_Checksums.ResourceManager,
            "Comparison" => Outcomes_Comparison.ResourceManager,
            "Inventory" => Outcomes_Inventory.ResourceManager,
            "Jobs" => Outcomes_Jobs.ResourceManager,
            "Licensing" => Outcomes_Licensing.ResourceManager,
            "Media" => Outcomes_Media.ResourceManager,
            "Startup" => Outcomes_Startup.ResourceManager,
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
        return resources.GetString(name, invariant
                ? CultureInfo.InvariantCulture : CultureInfo.CurrentUICulture) ??
            throw new MissingManifestResourceException(name);
    }
}
