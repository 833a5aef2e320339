/*
 * Defines an attached Tone property registered for Border hosts, with None as the default. The
 * static SetTone and GetTone pair is the accessor form XAML uses for attached properties.
 */
namespace ArchiveWitness.App.Themes;

using Avalonia;
using Avalonia.Controls;

public sealed class StatusAppearance : AvaloniaObject
{
    public static readonly AttachedProperty<StatusTone> ToneProperty = AvaloniaProperty.RegisterAttached<StatusAppearance, Border, StatusTone>("Tone", StatusTone.None);

    public static void SetTone(Border border, StatusTone value) => border.SetValue(ToneProperty, value);
    public static StatusTone GetTone(Border border) => border.GetValue(ToneProperty);
}
