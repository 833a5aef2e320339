/*
 * Shows a tour of usage tips as an overlay on top of a window's existing content. `Show` moves the
 * window's content into a new grid and stacks the overlay canvas above it. The overlay dims
 * everything except a cutout around the current step's target, then draws a ring, a connector line
 * and a message bubble there. Steps advance through the button, Enter, a click on the shade or a
 * press on the target, and the final advance awaits the completion callback before the overlay
 * removes itself. A step flagged to show the remaining steps together switches to a scrolling grid
 * of cards, with one cutout, ring and connector per step. All placement is recomputed on each
 * layout pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaShapes = Avalonia.Controls.Shapes;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

public sealed class UsageTipOverlay : Canvas
{
    /// <summary>
    /// Window whose key and close events the overlay listens to; both handlers are detached in
    /// Close.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Grid built by Show that holds the original content and this overlay; Close removes the
    /// overlay from it.
    /// </summary>
    private readonly Panel _host;
    private readonly IReadOnlyList<UsageTipStep> _steps;
    /// <summary>
    /// Awaited when the tour is finished through AdvanceAsync; _disableAll is awaited instead when
    /// the opt-out box is checked, and only one of them runs for a given close.
    /// </summary>
    private readonly Func<Task> _completed;
    private readonly Func<Task> _disableAll;
    /// <summary>
    /// Dims the window with a geometry of the whole area minus the cutout; it stays hit-testable so
    /// presses on the dimmed region reach OnShadePointerPressed.
    /// </summary>
    private readonly AvaloniaShapes.Path _shade;
    private readonly Border _focusRing;
    private readonly AvaloniaShapes.Line _pointer;
    private readonly Border _bubble;
    private readonly TextBlock _message;
    private readonly Button _nextButton;
    private readonly CheckBox _disableCheckBox;
    private readonly Border _disablePanel;
    /// <summary>
    /// Full-overlay rectangle and, in single-step mode, the focus rectangle; in grouped mode each
    /// callout brings its own cutout and _shadeCutout is no longer used.
    /// </summary>
    private readonly RectangleGeometry _shadeArea = new();
    private readonly RectangleGeometry _shadeCutout = new();
    /// <summary>
    /// Empty while single steps are shown and filled once by ShowTogether, so a non-zero Count is
    /// what every method checks to tell grouped mode apart.
    /// </summary>
    private readonly List<GroupCallout> _callouts = [];
    /// <summary>
    /// Set only by ShowTogether; PositionTogetherPointers checks _calloutViewport for null because
    /// scroll or layout callbacks can arrive before then.
    /// </summary>
    private ScrollViewer _calloutViewport = null!;
    private Canvas _calloutCanvas = null!;
    private Border _groupFooter = null!;
    /// <summary>
    /// Index of the step on screen; delayed retries compare against it so a retry for an earlier
    /// step does nothing.
    /// </summary>
    private int _stepIndex;
    /// <summary>
    /// Control that currently carries OnTargetPointerPressed; at most one at a time, cleared on
    /// each step change and on Close.
    /// </summary>
    private Control? _subscribedTarget;
    /// <summary>
    /// Set once when the overlay is finishing; it blocks further advancing and stops queued
    /// positioning callbacks from touching controls being removed.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Private, so the only way in is Show, which supplies the host grid and guarantees at least
    /// one step.
    /// </summary>
    private UsageTipOverlay(
        Window window,
        Panel host,
        IReadOnlyList<UsageTipStep> steps,
        Func<Task> completed,
        Func<Task> disableAll)
    {
        _window = window;
        _host = host;
        _steps = steps;
        _completed = completed;
        _disableAll = disableAll;

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Keeps the overlay drawn above the original content that shares the host grid.
        ZIndex = 10000;

        // The fill is bound as a dynamic resource, so the shade follows theme changes; children
        // added later (connector, ring, bubble) draw above it.
        _shade = new AvaloniaShapes.Path
        {
            [!AvaloniaShapes.Shape.FillProperty] = new DynamicResourceExtension("OnboardingShadeBrush"),
            Data = new CombinedGeometry(GeometryCombineMode.Exclude, _shadeArea, _shadeCutout),
            Stretch = Stretch.None
        };
        _shade.PointerPressed += OnShadePointerPressed;
        Children.Add(_shade);

        _pointer = new AvaloniaShapes.Line();
        _pointer.Classes.Add("onboarding-connector");
        _pointer.IsHitTestVisible = false;
        Children.Add(_pointer);

        _focusRing = new Border();
        _focusRing.Classes.Add("onboarding-target");
        _focusRing.IsHitTestVisible = false;
        Children.Add(_focusRing);

        _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _message.Classes.Add("onboarding-message");

        _nextButton = new Button { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 88 };
        _nextButton.Classes.Add("primary");
        // The button click, Enter, shade presses and target presses all funnel into AdvanceAsync.
        _nextButton.Click += async (_, _) => await AdvanceAsync();

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(_message);
        stack.Children.Add(_nextButton);
        _bubble = CreateBubble(stack);
        Children.Add(_bubble);

        _disableCheckBox = new CheckBox { Content = App_Onboarding.UsageTipOverlay_NeverDisplayUsageTips_Content };
        // Checking the box awaits the opt-out callback and closes without calling _completed;
        // unchecking it does nothing.
        _disableCheckBox.IsCheckedChanged += async (_, _) =>
        {
            if (_disableCheckBox.IsChecked == true)
            {
                await _disableAll();
                Close();
            }
        };
        _disablePanel = new Border();
        _disablePanel.Classes.Add("onboarding-preference");
        _disablePanel.Child = _disableCheckBox;
        Children.Add(_disablePanel);

        // Repositions on every layout pass; PositionShade and PositionTogether skip rebuilding the
        // shade geometry when nothing moved, which is what lets these passes stop.
        LayoutUpdated += (_, _) => PositionCurrentStep();
        // Tunnel routing with handledEventsToo means Enter is seen before, and even if, a focused
        // control handles it.
        _window.AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        _window.Closed += OnWindowClosed;
        // Runs before the overlay is in the visual tree, so Bounds are still zero and
        // PositionCurrentStep returns early; the post in Show does the first real placement.
        ShowStep(0);
    }

    public static void Show(Window window, IReadOnlyList<UsageTipStep> steps, Func<Task> completed, Func<Task> disableAll)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(completed);
        ArgumentNullException.ThrowIfNull(disableAll);
        // Empty step lists, or window content that is not a Control, show nothing and leave the
        // window untouched.
        if (steps.Count == 0 || window.Content is not Control originalContent)
        {
            return;
        }

        // Clears the window's content first so the control is detached before it is re-parented
        // into the grid.
        window.Content = null;

        var layer = new Grid();
        layer.Children.Add(originalContent);
        window.Content = layer;

        var overlay = new UsageTipOverlay(window, layer, steps, completed, disableAll);
        layer.Children.Add(overlay);
        // Loaded priority lets layout give the overlay its size before the first placement runs.
        Dispatcher.UIThread.Post(overlay.PositionCurrentStep, DispatcherPriority.Loaded);
    }

    private static Border CreateBubble(Control content)
    {
        // Default card size shared by the single bubble and the grouped cards; ShowStep and the
        // positioning methods overwrite Width per layout.
        var bubble = new Border { Width = 360, MaxWidth = 520, Child = content };
        bubble.Classes.Add("card");
        bubble.Classes.Add("onboarding-bubble");
        return bubble;
    }

    /// <summary>
    /// Switches to grouped mode: the single-step ring, connector and bubble are hidden, the button
    /// and the opt-out panel move into a footer card, and each step from index to the end gets a
    /// card, ring, connector and cutout.
    /// </summary>
    private void ShowTogether(int index)
    {
        foreach (var element in new Control[] { _focusRing, _pointer, _bubble })
        {
            element.IsVisible = false;
        }

        // The button is pulled out of the bubble's stack and the opt-out panel out of the canvas,
        // because a control can sit in only one parent at a time.
        _nextButton.Content = App_Onboarding.ShowTogether_GotIt_Content;
        _nextButton.IsVisible = true;
        _nextButton.VerticalAlignment = VerticalAlignment.Center;
        ((Panel)_bubble.Child!).Children.Remove(_nextButton);
        Children.Remove(_disablePanel);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(App_Onboarding.ShowTogether_Auto_Text),
            ColumnSpacing = 12
        };
        footer.Children.Add(_disablePanel);
        var completion = new Grid();
        completion.Classes.Add("onboarding-completion");
        completion.Children.Add(_nextButton);
        completion.Children.Add(new Border
        {
            Classes = { "onboarding-completion-pulse" },
            IsHitTestVisible = false
        });
        Grid.SetColumn(completion, 1);
        footer.Children.Add(completion);
        _groupFooter = new Border { Classes = { "card", "onboarding-controls" }, Child = footer };

        // Cards live inside this canvas, which scrolls inside _calloutViewport, while rings and
        // connectors are added straight to the overlay so they use overlay coordinates and stay
        // fixed to their targets.
        _calloutCanvas = new Canvas { Classes = { "panel-content" } };
        foreach (var step in _steps.Skip(index))
        {
            var panel = new StackPanel { Spacing = 4 };
            if (!string.IsNullOrWhiteSpace(step.Heading))
            {
                var heading = new TextBlock { Text = step.Heading, TextWrapping = TextWrapping.Wrap};
                heading.Classes.Add("onboarding-callout-heading");
                panel.Children.Add(heading);
            }

            var message = new TextBlock { Text = step.Message, TextWrapping = TextWrapping.Wrap };
            message.Classes.Add("onboarding-message");
            panel.Children.Add(message);
            var bubble = CreateBubble(panel);
            bubble.Classes.Add("onboarding-group-callout");
            var border = new Border { IsHitTestVisible = false };
            border.Classes.Add("onboarding-target");
            var pointer = new AvaloniaShapes.Line { IsHitTestVisible = false};
            pointer.Classes.Add("onboarding-connector");
            var cutout = new RectangleGeometry();
            _callouts.Add(new GroupCallout(step, bubble, border, pointer, cutout));
            _calloutCanvas.Children.Add(bubble);
            // Rings and connectors are added before the viewport and footer, so cards and footer
            // draw above them.
            Children.Add(pointer);
            Children.Add(border);
        }

        _calloutViewport = new ScrollViewer
        {
            Classes = { "settings-scroll" },
            Content = _calloutCanvas,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Scrolling moves cards but not targets, so only the connectors need redrawing.
        _calloutViewport.ScrollChanged += (_, _) => PositionTogetherPointers();
        Children.Add(_calloutViewport);
        Children.Add(_groupFooter);
    }

    /// <summary>
    /// Shows one step, or switches to grouped mode when the step asks for it; placement is finished
    /// by PrepareAndPositionStep.
    /// </summary>
    private void ShowStep(int index)
    {
        // Drops the previous step's target handler first, so a press on an old target cannot
        // advance the new step.
        if (_subscribedTarget is not null)
        {
            _subscribedTarget.RemoveHandler(PointerPressedEvent, OnTargetPointerPressed);
            _subscribedTarget = null;
        }

        _stepIndex = index;
        var step = _steps[_stepIndex];
        if (step.ShowRemainingTogether)
        {
            // After this _callouts is non-empty, so the next advance ends the tour instead of
            // moving to another step.
            ShowTogether(index);
            PrepareAndPositionStep(index, 3);
            return;
        }

        _message.Text = step.Message;
        // Large centered steps get the hero class, semibold centered text and a wider bubble (620
        // instead of 360).
        _message.Classes.Set("hero", step.LargeCenteredMessage);
        _message.FontWeight = step.LargeCenteredMessage ? FontWeight.SemiBold : FontWeight.Normal;
        _message.TextAlignment = step.LargeCenteredMessage ? TextAlignment.Center : TextAlignment.Left;
        _bubble.MaxWidth = step.LargeCenteredMessage ? 640 : 520;
        _bubble.Width = step.LargeCenteredMessage ? 620 : 360;
        _nextButton.Content = _stepIndex == _steps.Count - 1 ? App_Onboarding.ShowStep_GotIt_Text : App_Onboarding.ShowStep_Next_Text;
        var target = step.ResolveTarget();
        // The button is hidden only when the step advances by clicking its target and that target
        // resolved; with no target the button stays, so the tour cannot get stuck.
        _nextButton.IsVisible = !step.AdvanceOnTargetClick || target is null;

        if (step.AdvanceOnTargetClick && target is not null)
        {
            _subscribedTarget = target;
            // Tunnel with handledEventsToo catches the press even when the target handles it
            // itself; the press is not marked handled, so the target still acts on it.
            _subscribedTarget.AddHandler(PointerPressedEvent, OnTargetPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        // Allows up to three extra attempts if bringing the target into view fails.
        PrepareAndPositionStep(index, 3);
    }

    /// <summary>
    /// Scrolls the single-step target into view, positions, and on the specific index failure
    /// reposts itself at Background priority; a start of 3 gives at most four attempts, and a stale
    /// step index or closing ends the chain.
    /// </summary>
    private void PrepareAndPositionStep(int expectedStepIndex, int remainingAttempts)
    {
        if (_closing || expectedStepIndex != _stepIndex)
        {
            return;
        }

        var step = _steps[expectedStepIndex];
        var prepared = TryPrepareTarget(() =>
        {
            // In grouped mode nothing is scrolled; each card is placed against wherever its target
            // currently is.
            if (_callouts.Count == 0)
            {
                var target = step.ResolveTarget();
                if (target is null)
                {
                    return;
                }

                target.BringIntoView();
            }
        });
        // Positioning runs even when preparation failed, so something is always shown while
        // retries are pending.
        PositionCurrentStep();
        if (!prepared && remainingAttempts > 0)
        {
            Dispatcher.UIThread.Post(
                () => PrepareAndPositionStep(expectedStepIndex, remainingAttempts - 1),
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Runs the action and reports true, or false when it throws ArgumentOutOfRangeException with
    /// ParamName "index"; any other exception propagates to the caller.
    /// </summary>
    internal static bool TryPrepareTarget(Action prepareTarget)
    {
        ArgumentNullException.ThrowIfNull(prepareTarget);
        try
        {
            prepareTarget();
            return true;
        }
        catch (ArgumentOutOfRangeException exception) when (string.Equals(exception.ParamName, "index", StringComparison.Ordinal))
        {
            return false;
        }
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Only Enter advances, and only while the button is visible; Enter coming from the opt-out
        // box is left alone so toggling it does not also advance.
        if (eventArgs.Key != Key.Enter || !_nextButton.IsVisible || eventArgs.Source == _disableCheckBox)
        {
            return;
        }

        // Marked handled so the focused control underneath does not react to the same Enter.
        eventArgs.Handled = true;
        await AdvanceAsync();
    }

    private async void OnTargetPointerPressed(object? sender, PointerPressedEventArgs eventArgs) => await AdvanceAsync();

    /// <summary>
    /// In grouped mode presses on the shade are swallowed without advancing; in single-step mode
    /// they advance only when the button is visible, so target-click steps need a press on the
    /// target.
    /// </summary>
    private async void OnShadePointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        if (_callouts.Count > 0)
        {
            eventArgs.Handled = true;
        }
        else if (_nextButton.IsVisible)
        {
            eventArgs.Handled = true;
            await AdvanceAsync();
        }
    }

    /// <summary>
    /// Moves to the next step while single steps remain; on the last step, or in grouped mode, it
    /// finishes the tour.
    /// </summary>
    private async Task AdvanceAsync()
    {
        if (_closing)
        {
            return;
        }

        if (_callouts.Count == 0 && _stepIndex + 1 < _steps.Count)
        {
            ShowStep(_stepIndex + 1);
            return;
        }

        // Set before awaiting, so presses or Enter arriving while the completion callback runs are
        // ignored and the callback runs once.
        _closing = true;
        await _completed();
        Close();
    }

    private void PositionCurrentStep()
    {
        // Zero bounds mean the overlay has not been laid out yet; positioning then would put
        // everything at the origin.
        if (_closing || Bounds.Width <= 0.0 || Bounds.Height <= 0.0)
        {
            return;
        }

        if (_callouts.Count > 0)
        {
            PositionTogether();
            return;
        }

        var step = _steps[_stepIndex];
        var target = step.ResolveTarget();
        var focus = GetFocusBounds(target);
        PositionShade(focus);
        PositionFocusRing(focus, target is not null);
        PositionDisableCheckBox();
        PositionBubbleAndPointer(focus, step, target);
    }

    /// <summary>
    /// Returns the target's rectangle padded by 7 on each side, in overlay coordinates and cut to
    /// the overlay. For a target at (100,50) sized 80x30 this gives (93,43,94,44). Missing,
    /// invisible or unconnected targets, or results under 4 on a side, become a zero-size rectangle
    /// at the center.
    /// </summary>
    private Rect GetFocusBounds(Control? target, bool clipToParents = false)
    {
        if (target is null || !target.IsEffectivelyVisible)
        {
            return new Rect(Bounds.Width / 2, Bounds.Height / 2, 0, 0);
        }

        var rawOrigin = target.TranslatePoint(default, this);
        if (rawOrigin is null)
        {
            return new Rect(Bounds.Width / 2, Bounds.Height / 2, 0, 0);
        }

        var origin = rawOrigin.Value;
        var bounds = new Rect(origin.X - 7, origin.Y - 7, target.Bounds.Width + 14, target.Bounds.Height + 14);
        var focus = bounds.Intersect(new Rect(Bounds.Size));
        // Used by grouped mode: each clipping ancestor, such as a scroll area, narrows the
        // rectangle, so a target scrolled out of sight shrinks to nothing and is treated as
        // absent.
        if (clipToParents)
        {
            foreach (var parent in target.GetVisualAncestors().Where(ancestor => ancestor.ClipToBounds))
            {
                var parentOrigin = parent.TranslatePoint(default, this);
                if (parentOrigin is not null)
                {
                    focus = focus.Intersect(new Rect(parentOrigin.Value, parent.Bounds.Size));
                }
            }
        }

        return focus.Width < 4 || focus.Height < 4
            ? new Rect(Bounds.Width / 2, Bounds.Height / 2, 0, 0)
            : focus;
    }

    private void PositionShade(Rect focus)
    {
        // The combined shade doesn't follow changes of its two rectangles, so it is made again
        // when they move; unchanged, it stays, and the layout settles.
        if (_shadeArea.Rect == new Rect(Bounds.Size) && _shadeCutout.Rect == focus)
        {
            return;
        }

        _shadeArea.Rect = new Rect(Bounds.Size);
        _shadeCutout.Rect = focus;
        // Cutout corners follow the ring's top-left radius but never exceed half the shorter side;
        // a zero-size focus gives radius 0 and an empty cutout.
        var radius = Math.Min(_focusRing.CornerRadius.TopLeft, Math.Min(focus.Width, focus.Height) / 2);
        _shadeCutout.RadiusX = radius;
        _shadeCutout.RadiusY = radius;
        _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, _shadeArea, _shadeCutout);
        // With Stretch.None the path needs explicit size to cover the whole overlay.
        _shade.Width = Bounds.Width;
        _shade.Height = Bounds.Height;
    }

    private void PositionFocusRing(Rect focus, bool visible)
    {
        _focusRing.IsVisible = visible;
        if (visible)
        {
            SetRect(_focusRing, focus);
        }
    }

    private void PositionDisableCheckBox()
    {
        // Measured with unlimited space to get its natural size. Below 800 wide it sits at
        // (16,12); otherwise it goes bottom-right, so an overlay of 1000x700 and a 200x30 panel
        // put it at (782,654).
        _disablePanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _disablePanel.DesiredSize;
        var compact = Bounds.Width < 800;
        SetLeft(_disablePanel, compact ? 16 : Math.Max(12, Bounds.Width - size.Width - 18));
        SetTop(_disablePanel, compact ? 12 : Math.Max(12, Bounds.Height - size.Height - 16));
    }

    private void PositionBubbleAndPointer(Rect focus, UsageTipStep step, Control? target)
    {
        // Bubble width is capped at the overlay width minus 32 and never below 1.
        var maxWidth = Math.Max(1, Bounds.Width - 32);
        _bubble.Width = Math.Min(step.LargeCenteredMessage ? 620 : 360, maxWidth);
        _bubble.Measure(new Size(maxWidth, double.PositiveInfinity));
        var size = _bubble.DesiredSize;

        // Centered bubbles have no connector.
        if (step.LargeCenteredMessage || target is null)
        {
            SetLeft(_bubble, ClampToViewport((Bounds.Width - size.Width) / 2, size.Width, Bounds.Width));
            SetTop(_bubble, ClampToViewport((Bounds.Height - size.Height) / 2, size.Height, Bounds.Height));
            _pointer.IsVisible = false;
            return;
        }

        const double gap = 22;
        const double edge = 16;
        double left;
        double top;
        Point endpoint;
        Point start;

        // Tries right, left, below, then above the focus, taking the first side where the bubble
        // fits with a 22 gap and a 16 margin. With an overlay 1200 wide, focus right at 700 and a
        // 360 bubble, 700+22+360=1082 fits under 1184, so the bubble goes at left 722.
        if (focus.Right + gap + size.Width <= Bounds.Width - edge)
        {
            left = focus.Right + gap;
            top = ClampToViewport(focus.Center.Y - size.Height / 2, size.Height, Bounds.Height);
            start = new Point(focus.Right, focus.Center.Y);
            // The bubble end of the connector is kept 16 inside its top and bottom edges so it
            // meets the card away from the corners; a bubble not yet measured (under 32 high)
            // gets its top edge plus 16.
            endpoint = new Point(left, Math.Clamp(start.Y, top + 16, Math.Max(top + 16, top + size.Height - 16)));
        }
        else if (focus.Left - gap - size.Width >= edge)
        {
            left = focus.Left - gap - size.Width;
            top = ClampToViewport(focus.Center.Y - size.Height / 2, size.Height, Bounds.Height);
            start = new Point(focus.Left, focus.Center.Y);
            endpoint = new Point(left + size.Width, Math.Clamp(start.Y, top + 16, Math.Max(top + 16, top + size.Height - 16)));
        }
        else if (focus.Bottom + gap + size.Height <= Bounds.Height - edge)
        {
            // Below and above, the bubble is centered on the target horizontally and the connector
            // meets the card's top or bottom edge.
            left = ClampToViewport(focus.Center.X - size.Width / 2, size.Width, Bounds.Width);
            top = focus.Bottom + gap;
            start = new Point(focus.Center.X, focus.Bottom);
            endpoint = new Point(Math.Clamp(start.X, left + 16, Math.Max(left + 16, left + size.Width - 16)), top);
        }
        else
        {
            // The above placement is the fallback and is not checked for fit; its top is only
            // clamped into the overlay.
            left = ClampToViewport(focus.Center.X - size.Width / 2, size.Width, Bounds.Width);
            top = ClampToViewport(focus.Top - gap - size.Height, size.Height, Bounds.Height);
            start = new Point(focus.Center.X, focus.Top);
            endpoint = new Point(Math.Clamp(start.X, left + 16, Math.Max(left + 16, left + size.Width - 16)), top + size.Height);
        }

        SetLeft(_bubble, left);
        SetTop(_bubble, top);
        _pointer.IsVisible = true;
        // The connector runs from the bubble edge to the focus edge.
        _pointer.StartPoint = endpoint;
        _pointer.EndPoint = start;
    }

    /// <summary>
    /// Keeps an element edge pixels inside the viewport when it fits. For a 500 viewport, a 480
    /// element is pinned at 16, and a 600 element gets minimum and maximum of 0 and is placed at 0.
    /// </summary>
    private static double ClampToViewport(double position, double elementSize, double viewportSize, double edge = 16)
    {
        var minimum = Math.Min(edge, Math.Max(0, viewportSize - elementSize));
        var maximum = Math.Max(minimum, viewportSize - elementSize - edge);
        return Math.Clamp(position, minimum, maximum);
    }

    private static void SetRect(Control control, Rect rect)
    {
        SetLeft(control, rect.X);
        SetTop(control, rect.Y);
        // Negative widths or heights are clamped to 0, because an empty focus rectangle can have
        // them.
        control.Width = Math.Max(0, rect.Width);
        control.Height = Math.Max(0, rect.Height);
    }

    /// <summary>
    /// Lays out grouped mode: a footer spans the bottom with 16 margins, the scrolling viewport
    /// fills the space above it down to 12 above the footer, and cards of at most 260 wide are
    /// spread over the canvas near their targets.
    /// </summary>
    private void PositionTogether()
    {
        var contentWidth = Math.Max(1, Bounds.Width - 32);
        _groupFooter.Width = contentWidth;
        _groupFooter.Measure(new Size(contentWidth, double.PositiveInfinity));
        var x = 16d;
        var y = Math.Max(16, Bounds.Height - 16 - _groupFooter.DesiredSize.Height);
        SetLeft(_groupFooter, x);
        SetTop(_groupFooter, y);

        var viewport = new Rect(16, 16, contentWidth, Math.Max(1, y - 12 - 16));
        SetRect(_calloutViewport, viewport);

        const double cardMaximumWidth = 260;
        const double gap = 12;
        var canvasMargin = _calloutCanvas.Margin;
        var availableWidth = Math.Max(1, contentWidth - canvasMargin.Left - canvasMargin.Right);
        var cardWidth = Math.Min(cardMaximumWidth, availableWidth);
        var targets = new Rect[_callouts.Count];
        var sizes = new Size[_callouts.Count];

        // As in PositionShade, the shade and its group of cutouts are made again when their
        // rectangles move.
        var moved = _shadeArea.Rect != new Rect(Bounds.Size);
        _shadeArea.Rect = new Rect(Bounds.Size);
        _shade.Width = Bounds.Width;
        _shade.Height = Bounds.Height;
        for (var index = 0; index < _callouts.Count; index++)
        {
            var callout = _callouts[index];
            callout.Bubble.Width = cardWidth;
            callout.Bubble.Measure(new Size(cardWidth, double.PositiveInfinity));
            sizes[index] = callout.Bubble.DesiredSize;
            // Clipping to ancestors gives a zero rectangle for targets that are hidden or scrolled
            // away; their ring is hidden and their cutout excludes nothing.
            var rawTarget = GetFocusBounds(callout.Step.ResolveTarget(), clipToParents: true);
            var visible = rawTarget.Width > 0 && rawTarget.Height > 0;
            callout.Focus.IsVisible = visible;
            if (visible)
            {
                SetRect(callout.Focus, rawTarget);
            }

            moved |= callout.Cutout.Rect != rawTarget;
            callout.Cutout.Rect = rawTarget;
            var radius = Math.Min(callout.Focus.CornerRadius.TopLeft, Math.Min(rawTarget.Width, rawTarget.Height) / 2);
            callout.Cutout.RadiusX = callout.Cutout.RadiusY = radius;
            // Targets are shifted into unscrolled canvas coordinates by removing the viewport's 16
            // offset and the canvas margin, which is the space ArrangeTogetherCallouts works in.
            targets[index] = new Rect(
                rawTarget.X - 16 - canvasMargin.Left,
                rawTarget.Y - 16 - canvasMargin.Top,
                rawTarget.Width,
                rawTarget.Height);
        }

        if (moved)
        {
            // NonZero filling makes overlapping cutouts combine into one hole instead of
            // cancelling each other out.
            var cutouts = new GeometryGroup { FillRule = FillRule.NonZero, Children = [.. _callouts.Select(callout => callout.Cutout)] };
            _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, _shadeArea, cutouts);
        }

        // Canvas height is at least the viewport height and grows to hold every row, so the
        // viewport can scroll. With 5 callouts, width 800 and 260 cards, (812)/(272) gives 2
        // columns and 3 rows; rows 120 high need 3*132-12=384.
        var columnCount = Math.Clamp((int)((availableWidth + gap) / (cardWidth + gap)), 1, _callouts.Count);
        var rowHeight = sizes.Max(size => size.Height);
        var rows = (_callouts.Count + columnCount - 1) / columnCount;
        var canvasHeight = Math.Max(1, y - 12 - 16 - canvasMargin.Top - canvasMargin.Bottom);
        canvasHeight = Math.Max(canvasHeight, rows * (rowHeight + 12) - 12);

        _calloutCanvas.Width = availableWidth;
        _calloutCanvas.Height = canvasHeight;
        var bubbles = ArrangeTogetherCallouts(new Size(availableWidth, canvasHeight), targets, sizes);
        for (var index = 0; index < bubbles.Count; index++)
        {
            SetLeft(_callouts[index].Bubble, bubbles[index].X);
            SetTop(_callouts[index].Bubble, bubbles[index].Y);
        }

        PositionTogetherPointers();
    }

    /// <summary>
    /// Assigns each card a distinct cell center in the available area and returns one rectangle per
    /// card in input order; empty input returns an empty list.
    /// </summary>
    internal static IReadOnlyList<Rect> ArrangeTogetherCallouts(
        Size available,
        IReadOnlyList<Rect> targets,
        IReadOnlyList<Size> sizes)
    {
        if (sizes.Count == 0)
        {
            return [];
        }
        const double gap = 12;
        var widest = sizes.Max(size => size.Width);
        var tallest = sizes.Max(size => size.Height);
        // Column count comes from the widest card. Rows are at least enough for every card and
        // grow to as many as the tallest card allows, capped at the card count, which leaves spare
        // cells. For 800x400 and three 260x100 cards: 2 columns, 3 rows, cells 400 by about 133.
        var columns = Math.Clamp((int)((available.Width + gap) / (widest + gap)), 1, sizes.Count);
        var rows = Math.Max((sizes.Count + columns - 1) / columns, Math.Min(sizes.Count, (int)((available.Height + gap) / (tallest + gap))));
        var cellWidth = available.Width / columns;
        var cellHeight = available.Height / rows;
        List<Point> slots = [];
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                slots.Add(new Point((column + .5) * cellWidth, (row + .5) * cellHeight));
            }
        }

        Rect[] placements = new Rect[sizes.Count];
        // Cards with the smallest targets choose first; cards with no target choose last.
        foreach (var index in Enumerable.Range(0, sizes.Count).OrderBy(index => targets[index].Width > 0 && targets[index].Height > 0
            ? targets[index].Width * targets[index].Height
            : double.PositiveInfinity))
        {
            // A card with no visible target aims for the center of the area.
            var desired = targets[index].Width > 0 && targets[index].Height > 0
                ? targets[index].Center
                : new Point(available.Width / 2, available.Height / 2);
            var selected = 0;
            var selectedCost = double.PositiveInfinity;
            for (var slot = 0; slot < slots.Count; slot++)
            {
                var candidate = new Rect(slots[slot].X - sizes[index].Width / 2, slots[slot].Y - sizes[index].Height / 2, sizes[index].Width, sizes[index].Height);
                // Overlap is summed over all targets, each as intersected area divided by the
                // smaller of card and target area; multiplied by the width, fully covering one
                // target costs as much as moving across the whole area.
                var overlap = targets.Sum(target =>
                {
                    var intersection = candidate.Intersect(target);
                    return intersection.Width * intersection.Height / Math.Max(1, Math.Min(candidate.Width * candidate.Height, target.Width * target.Height));
                });
                var drift = new Vector(slots[slot].X - desired.X, slots[slot].Y - desired.Y);
                var cost = drift.Length + overlap * available.Width;
                if (cost < selectedCost)
                {
                    selected = slot;
                    selectedCost = cost;
                }
            }
            placements[index] = new Rect(slots[selected].X - sizes[index].Width / 2, slots[selected].Y - sizes[index].Height / 2, sizes[index].Width, sizes[index].Height);
            // Removing the taken cell keeps cards from sharing one; since rows times columns is at
            // least the card count, a cell is always left.
            slots.RemoveAt(selected);
        }
        return placements;
    }

    /// <summary>
    /// Draws each card's connector in overlay coordinates, which include the scroll offset; it
    /// returns early until PositionTogether has given the viewport a finite size.
    /// </summary>
    private void PositionTogetherPointers()
    {
        if (_closing || _calloutViewport is null || !double.IsFinite(_calloutViewport.Width) || !double.IsFinite(_calloutViewport.Height))
        {
            return;
        }

        var viewport = new Rect(GetLeft(_calloutViewport), GetTop(_calloutViewport), _calloutViewport.Width, _calloutViewport.Height);
        foreach (var callout in _callouts)
        {
            var global = callout.Bubble.TranslatePoint(default, this);
            var target = callout.Cutout.Rect;
            var bubble = global is null ? default : new Rect(global.Value, callout.Bubble.DesiredSize);
            // A connector shows only when the target is visible and the whole card is inside the
            // viewport, so partly scrolled cards lose theirs.
            callout.Pointer.IsVisible = global is not null
                && target.Width > 0 && target.Height > 0
                && viewport.Contains(bubble);
            if (!callout.Pointer.IsVisible)
            {
                continue;
            }

            // Insets of up to 7 match the focus padding and are capped at half the size, so the
            // clamp ranges below never invert.
            var xInset = Math.Min(7, target.Width / 2);
            var yInset = Math.Min(7, target.Height / 2);
            // One candidate per card side: from the middle of that side to the facing target edge,
            // clamped along it.
            var candidates = new[]
            {
                (new Point(bubble.Left, bubble.Center.Y), new Point(target.Right <= bubble.Left ? target.Right : target.Left, Math.Clamp(bubble.Center.Y, target.Top + yInset, target.Bottom - yInset))),
                (new Point(bubble.Right, bubble.Center.Y), new Point(target.Left >= bubble.Right ? target.Left : target.Right, Math.Clamp(bubble.Center.Y, target.Top + yInset, target.Bottom - yInset))),
                (new Point(bubble.Center.X, bubble.Top), new Point(Math.Clamp(bubble.Center.X, target.Left + xInset, target.Right - xInset), target.Bottom <= bubble.Top ? target.Bottom : target.Top)),
                (new Point(bubble.Center.X, bubble.Bottom), new Point(Math.Clamp(bubble.Center.X, target.Left + xInset, target.Right - xInset), target.Top >= bubble.Bottom ? target.Top : target.Bottom))
            };
            // Candidates pointing back toward the card's center (negative dot product) are
            // dropped, so the line never crosses its own card; the shortest remaining one is used.
            var connector = candidates
                .Where(edge => (edge.Item2.X - edge.Item1.X) * (edge.Item1.X - bubble.Center.X) + (edge.Item2.Y - edge.Item1.Y) * (edge.Item1.Y - bubble.Center.Y) >= 0)
                .OrderBy(edge => new Vector(edge.Item2.X - edge.Item1.X, edge.Item2.Y - edge.Item1.Y).Length)
                .ToArray();
            if (connector.Length == 0)
            {
                callout.Pointer.IsVisible = false;
                continue;
            }
            var chosen = connector[0];
            callout.Pointer.StartPoint = chosen.Item1;
            callout.Pointer.EndPoint = chosen.Item2;
        }
    }

    /// <summary>
    /// A closed window takes the overlay down and releases its handlers.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs eventArgs) => Close();

    /// <summary>
    /// Marks closing so queued retries and layout callbacks stop, detaches the target and window
    /// handlers, and removes the overlay from the host grid; the original content stays inside that
    /// grid.
    /// </summary>
    private void Close()
    {
        _closing = true;
        if (_subscribedTarget is not null)
        {
            _subscribedTarget.RemoveHandler(PointerPressedEvent, OnTargetPointerPressed);
            _subscribedTarget = null;
        }

        _window.Closed -= OnWindowClosed;
        _window.RemoveHandler(KeyDownEvent, OnWindowKeyDown);
        _host.Children.Remove(this);
    }

    /// <summary>
    /// Per-step controls for grouped mode: card, ring, connector and the shade cutout for its
    /// target.
    /// </summary>
    private sealed record GroupCallout(
        UsageTipStep Step,
        Border Bubble,
        Border Focus,
        AvaloniaShapes.Line Pointer,
        RectangleGeometry Cutout);
}
