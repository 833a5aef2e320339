/*
 * Holds, for the main window view model, one shared message for interrupted file-scope operations.
 */
namespace ArchiveWitness.App.ViewModels;

using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Static readonly, so the text is read once at type initialization and shared by every
    /// instance.
    /// </summary>
    private static readonly string InterruptedFileScopeMessage = Text.Main_Jobs.OperationQueue_InterruptedFileScopeMessage_ThisFileScopeUpdate_InterruptedFileScopeMessage;
}
