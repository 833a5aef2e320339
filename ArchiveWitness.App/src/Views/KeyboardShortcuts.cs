using Avalonia.Input;

namespace ArchiveWitness.App.Views;

/// <summary>
/// The keys that act on a focused tree item: Space selects it, the arrows, Home and End move or
/// expand.
/// </summary>
internal static class KeyboardShortcuts
{
    public static bool IsKeyboardActivation(Key key) =>
        key is Key.Space or Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End;
}
