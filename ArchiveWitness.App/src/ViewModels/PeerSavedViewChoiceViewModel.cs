/*
 * Wraps a saved comparison view as a selectable choice. ToString returns the name, so controls
 * that render items as plain text show it.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed class PeerSavedViewChoiceViewModel : ViewModelBase
{
    public PeerSavedViewChoiceViewModel(PeerSavedComparisonView view)
    {
        View = view ?? throw new ArgumentNullException(nameof(view));
    }

    public PeerSavedComparisonView View { get; }
    public Guid Id => View.Id;
    public string Name => View.Name;
    public override string ToString() => Name;
}
