using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;
/// <summary>Archive choice displayed in the pair creation form.</summary>
public sealed class PeerArchiveChoiceViewModel : ViewModelBase
{
    /// <summary>Initializes a choice for one registered archive.</summary>
    public PeerArchiveChoiceViewModel(ArchiveCatalog catalog)
    {
        // Rejects a null catalog so every derived property can read Catalog without checks.
        ArgumentNullException.ThrowIfNull(catalog); Catalog = catalog;
    }
    public ArchiveCatalog Catalog { get; }
    public Guid Id => Catalog.Id;
    public string Name => Catalog.Name;
    public bool IsOnline => Catalog.IsOnline;
    public string DisplayText => Catalog.Name + " (" + Catalog.RootPath + ")";
    public override string ToString() => DisplayText;
}

/// <summary>Named archive pair choice displayed in selection criteria and launch forms.</summary>
public sealed class PeerLinkChoiceViewModel : ViewModelBase
{
    /// <summary>
    /// Archive names are supplied by the caller and captured once; DisplayText does not follow
    /// later renames of the archives.
    /// </summary>
    private string _leftArchiveName;
    private string _rightArchiveName;

    /// <summary>Initializes a choice using the directional roles of one endpoint pair.</summary>
    public PeerLinkChoiceViewModel(PeerArchiveLink link, string leftArchiveName, string rightArchiveName)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(leftArchiveName);
        ArgumentNullException.ThrowIfNull(rightArchiveName);
        Link = link;
        _leftArchiveName = leftArchiveName;
        _rightArchiveName = rightArchiveName;
    }

    public PeerArchiveLink Link { get; }
    public Guid Id => Link.Id;
    public string Name => Link.Name;
    /// <summary>
    /// Left and right names keep the link's directional roles in the displayed text.
    /// </summary>
    public string DisplayText => $"{Link.Name} — {_leftArchiveName} ↔ {_rightArchiveName}";
    public override string ToString() => DisplayText;
}
