/*
 * Observable file-row collection that can tell bound views to rebuild their display without
 * changing any items.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ArchiveWitness.App.ViewModels;

internal sealed class FileRowCollection : ObservableCollection<FileRowViewModel>
{
    public void NotifyPresentationReset()
    {
        OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
    }
}
