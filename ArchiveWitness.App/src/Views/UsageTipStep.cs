/*
 * Holds one usage tip step: the control it points at, its message, and display options.
 */
using Avalonia.Controls;
using System;

namespace ArchiveWitness.App.Views;

public sealed record UsageTipStep(
    Control Target,
    string Message,
    bool AdvanceOnTargetClick = false,
    bool LargeCenteredMessage = false)
{
    /// <summary>
    /// Uses TargetProvider's control when it returns non-null, and falls back to Target otherwise.
    /// </summary>
    public Control? ResolveTarget() => TargetProvider?.Invoke() ?? Target;

    public Func<Control?>? TargetProvider { get; init; }

    public string? Heading { get; init; }

    public bool ShowRemainingTogether { get; init; }
}
