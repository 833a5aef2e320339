/*
 * Declares the icon-kind and text styled properties for a templated control whose appearance comes
 * entirely from its control template. The icon holds the enum's zero value until it is set.
 */
namespace ArchiveWitness.App.Themes;

using Avalonia;
using Avalonia.Controls.Primitives;

public sealed class IconLabel : TemplatedControl
{
    public static readonly StyledProperty<AppIconKind> IconProperty = AvaloniaProperty.Register<IconLabel, AppIconKind>(nameof(Icon));
    public static readonly StyledProperty<string?> TextProperty = AvaloniaProperty.Register<IconLabel, string?>(nameof(Text));

    public AppIconKind Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
