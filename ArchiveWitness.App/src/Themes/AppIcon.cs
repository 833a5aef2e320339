/*
 * Shows a vector icon chosen by an enum value. Setting Kind binds the inherited Data geometry to
 * the dynamic resource keyed "Icon." plus the kind's name, so the shape follows later resource
 * changes. Setting it to None clears Data instead.
 */
namespace ArchiveWitness.App.Themes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

public sealed class AppIcon : PathIcon
{
    // Drawn with PathIcon's template; without it the subclass has no look of its own and shows nothing.
    protected override Type StyleKeyOverride => typeof(PathIcon);

    public static readonly StyledProperty<AppIconKind> KindProperty = AvaloniaProperty.Register<AppIcon, AppIconKind>(nameof(Kind), AppIconKind.None);

    public AppIconKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    static AppIcon()
    {
        KindProperty.Changed.AddClassHandler<AppIcon>((icon, _) =>
        {
            if (icon.Kind is AppIconKind.None)
            {
                icon.ClearValue(DataProperty);
                return;
            }

            // ToString gives the enum member's name, so the key is "Icon." followed by that name.
            // Binding again replaces the earlier binding on Data.
            icon.Bind(DataProperty, new DynamicResourceExtension("Icon." + icon.Kind.ToString()));
        });
    }
}
