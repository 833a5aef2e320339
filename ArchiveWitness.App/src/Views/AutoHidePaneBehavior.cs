using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Lets an unpinned side pane open temporarily over the table: pointing at the edge target or
/// clicking the floating expand button shows it, and leaving it, clicking elsewhere in the window
/// or deactivating the window hides it again. While a menu of the pane is open it stays shown.
/// The owner lays the pane out in applyLayout and reads TemporarilyOpen there.
/// </summary>
public sealed class AutoHidePaneBehavior : IDisposable
{
    private static readonly TimeSpan HideDelay = TimeSpan.FromMilliseconds(400);
    private readonly Window _window;
    private readonly Control _pane;
    private readonly Control _edgeRevealTarget;
    private readonly Control _floatingExpandButton;
    private readonly Func<bool> _isPinned;
    private readonly Action _applyLayout;
    private readonly Action _focusPane;
    private readonly DispatcherTimer _hideTimer;
    private bool _menuOpen;

    public AutoHidePaneBehavior(Window window, Control pane, Control edgeRevealTarget, Control floatingExpandButton,
        Func<bool> isPinned, Action applyLayout, Action focusPane)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        _edgeRevealTarget = edgeRevealTarget ?? throw new ArgumentNullException(nameof(edgeRevealTarget));
        _floatingExpandButton = floatingExpandButton ?? throw new ArgumentNullException(nameof(floatingExpandButton));
        _isPinned = isPinned ?? throw new ArgumentNullException(nameof(isPinned));
        _applyLayout = applyLayout ?? throw new ArgumentNullException(nameof(applyLayout));
        _focusPane = focusPane ?? throw new ArgumentNullException(nameof(focusPane));
        _hideTimer = new DispatcherTimer { Interval = HideDelay };
        _hideTimer.Tick += OnHideTimerTick;
        _edgeRevealTarget.PointerEntered += OnRevealRequested;
        if (_floatingExpandButton is Button button)
            button.Click += OnRevealRequested;
        else
            _floatingExpandButton.PointerPressed += OnRevealRequested;
        _pane.PointerEntered += OnPanePointerEntered;
        _pane.PointerExited += OnPanePointerExited;
        _window.Deactivated += OnWindowDeactivated;
        _window.AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>True while the unpinned pane is shown over the table.</summary>
    public bool TemporarilyOpen { get; private set; }

    /// <summary>While true the pane is not hidden; when the menu closes outside the pane, it hides after the delay.</summary>
    public bool MenuOpen
    {
        get => _menuOpen;
        set
        {
            _menuOpen = value;
            if (value)
                _hideTimer.Stop();
            else if (TemporarilyOpen && !_pane.IsPointerOver)
                _hideTimer.Start();
        }
    }

    public void Show()
    {
        _hideTimer.Stop();
        // A pinned pane is already in the layout and has no temporary state.
        if (_isPinned())
            return;
        if (!TemporarilyOpen)
        {
            TemporarilyOpen = true;
            _applyLayout();
        }
        _focusPane();
    }

    public void Hide()
    {
        _hideTimer.Stop();
        if (!TemporarilyOpen)
            return;
        TemporarilyOpen = false;
        _applyLayout();
    }

    /// <summary>
    /// Called from the owner's layout: once the pane is pinned the temporary state is dropped,
    /// without laying out again.
    /// </summary>
    public void SynchronizePinnedState()
    {
        if (!_isPinned())
            return;
        _hideTimer.Stop();
        TemporarilyOpen = false;
    }

    public void Dispose()
    {
        _hideTimer.Stop();
        _hideTimer.Tick -= OnHideTimerTick;
        _edgeRevealTarget.PointerEntered -= OnRevealRequested;
        if (_floatingExpandButton is Button button)
            button.Click -= OnRevealRequested;
        else
            _floatingExpandButton.PointerPressed -= OnRevealRequested;
        _pane.PointerEntered -= OnPanePointerEntered;
        _pane.PointerExited -= OnPanePointerExited;
        _window.Deactivated -= OnWindowDeactivated;
        _window.RemoveHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed);
    }

    private void OnRevealRequested(object? sender, RoutedEventArgs args) => Show();

    private void OnPanePointerEntered(object? sender, PointerEventArgs args) => _hideTimer.Stop();

    private void OnPanePointerExited(object? sender, PointerEventArgs args)
    {
        if (TemporarilyOpen && !_menuOpen)
            _hideTimer.Start();
    }

    private void OnWindowDeactivated(object? sender, EventArgs args)
    {
        if (!_menuOpen)
            Hide();
    }

    /// <summary>A press outside the pane, the edge target and the expand button hides the pane.</summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!TemporarilyOpen || _menuOpen)
            return;
        if (args.Source is Visual source && (IsWithin(source, _pane) || IsWithin(source, _edgeRevealTarget) || IsWithin(source, _floatingExpandButton)))
            return;
        Hide();
    }

    private void OnHideTimerTick(object? sender, EventArgs args)
    {
        _hideTimer.Stop();
        if (!_menuOpen && !_pane.IsPointerOver)
            Hide();
    }

    private static bool IsWithin(Visual source, Visual ancestor)
    {
        for (Visual? current = source; current is not null; current = current.GetVisualParent())
            if (ReferenceEquals(current, ancestor))
                return true;
        return false;
    }
}
