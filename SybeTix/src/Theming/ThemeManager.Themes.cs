using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Theming;

/// <summary>
/// The themes ThemeManager offers and which one is in force; no WPF type, so the choice can be
/// followed without the palette.
/// </summary>
public static partial class ThemeManager
{
    /// <summary>The built-in Dark and Light themes (no folder of user themes is named).</summary>
    public static IReadOnlyList<ThemeInfo> Themes { get; } = new[]
    {
        new ThemeInfo { Id = "dark", DisplayName = "Dark", Base = "Dark", Source = ThemeSource.BuiltIn },
        new ThemeInfo { Id = "light", DisplayName = "Light", Base = "Light", Source = ThemeSource.BuiltIn }
    };

    /// <summary>The theme in force; Dark until another is picked.</summary>
    public static ThemeInfo Current { get; private set; } = Themes[0];

    /// <summary>Folder under /Images/ of the icons for the current theme.</summary>
    public static string CurrentIconVariant { get; private set; } = "WhiteText";

    /// <summary>
    /// Makes the theme with this id current (an unknown id gives Dark) with its icon set:
    /// WhiteText icons on a Dark base, BlackText on a Light one. ApplyTheme also writes its palette.
    /// </summary>
    public static ThemeInfo Select(string id)
    {
        Current = Themes.FirstOrDefault(t => t.Id == id) ?? Themes[0];
        CurrentIconVariant = Current.Base == "Light" ? "BlackText" : "WhiteText";
        return Current;
    }
}
