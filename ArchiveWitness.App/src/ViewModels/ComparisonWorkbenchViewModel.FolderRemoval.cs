/*
 * Removes the selected folder from one side's archive catalog by passing a FolderRemovalRequest to
 * the injected _removeFolderFiles delegate, together with the peer interaction and the folder
 * cancellation token. FolderSideIndex picks the side. The busy state is set before the call and
 * cleared afterwards, and the request carries a callback that refreshes the comparison once
 * removal completes.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    [RelayCommand(CanExecute = nameof(CanRemoveFolder))]
    private async Task DeleteWholeFolderAsync()
    {
        if (!CanRemoveFolder) return;
        var session = _session;
        if (session is null || SelectedFolder is not { } folder || _removeFolderFiles is null) return;
        // Index 0 selects the left archive and any other value selects the right one.
        var catalog = (FolderSideIndex == 0 ? LeftArchive : RightArchive)?.Catalog;
        if (catalog is null) return;
        var token = _folderCancellation?.Token ?? CancellationToken.None;
        IsBusy = true;
        LoadingText = Comparison_ArchiveSync.Folders_DeleteWholeFolderAsync_PreparingRemovalReview_LoadingText;
        await YieldRenderAsync();
        try
        {
            try
            {
                var request = new FolderRemovalRequest(
                    catalog,
                    folder.Path,
                    true,
                    null,
                    async () =>
                    {
                        // The callback can run after disposal or after a new session replaces this
                        // one, and in either case it skips the refresh.
                        if (_disposed || _disposing || !ReferenceEquals(session, _session)) return;
                        await RefreshComparisonForDisplayAsync(true);
                    });
                await _removeFolderFiles(
                    request,
                    GetPeerInteraction(),
                    token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Disposal owns presentation after cancellation.
            }
            catch (Exception ex)
            {
                // Failures from a disposed or replaced session are dropped instead of being
                // reported.
                if (_disposed || _disposing || !ReferenceEquals(session, _session)) return;
                StatusMessage = ex.Message;
                await GetPeerInteraction().ShowMessageAsync(
                    Comparison_ArchiveSync.Folders_DeleteWholeFolderAsync_RemovalUnavailable_Text, ex.Message);
            }
        }
        finally
        {
            // A newer session owns IsBusy, so a call from a stale session leaves it unchanged.
            if (ReferenceEquals(session, _session)) IsBusy = false;
        }
    }
}
