/*
 * Applies stored settings to the running application. It maps the theme choice to a theme variant,
 * and any value other than Light or System gives Dark. It then swaps a density resource dictionary
 * into the application's merged dictionaries. The static fields remember the loaded dictionary and
 * its density, so a repeat call with the same density changes only the theme.
 */
namespace ArchiveWitness.App.Themes;

using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;

public static class ApplicationAppearance
{
    private static ResourceInclude? _densityResources;
    private static InterfaceDensity? _density;

    public static void Apply(ApplicationSettings settings)
    {
        if (Application.Current is not { } application) return;
        application.RequestedThemeVariant = settings.Theme switch
        {
            ApplicationTheme.Light => Avalonia.Styling.ThemeVariant.Light,
            ApplicationTheme.System => Avalonia.Styling.ThemeVariant.Default,
            _ => Avalonia.Styling.ThemeVariant.Dark
        };
        // Undefined enum values fall back to Comfortable, so only a defined member name reaches
        // the resource path.
        var density = Enum.IsDefined(settings.Density) ? settings.Density : InterfaceDensity.Comfortable;
        if (_density == density) return;
        // Removing the previous include first keeps just one density dictionary merged at a time.
        if (_densityResources is not null) application.Resources.MergedDictionaries.Remove(_densityResources);
        _densityResources = new ResourceInclude(new Uri("avares://ArchiveWitness/")) { Source = new Uri($"avares://ArchiveWitness/Desktop/Themes/{density}Density.axaml") };
        application.Resources.MergedDictionaries.Add(_densityResources);
        _density = density;
    }
}
