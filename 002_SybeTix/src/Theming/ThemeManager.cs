using System;
using System.Windows;
using System.Windows.Media;

namespace SybeTix.Theming;

/// <summary>
/// Theme state shared by the UI: which icon set matches the theme Base (WhiteText icons on a Dark
/// base, BlackText on a Light one, see ThemedIcons) and the accent glow brush.
/// </summary>
public static class ThemeManager
{
    /// <summary>Application resource holding the accent-tinted corner glow.</summary>
    public const string AccentGlowKey = "zd_AccentGlowBrush";

    /// <summary>Raised after a theme switch reloads the resources.</summary>
    public static event Action ThemeChanged;

    /// <summary>Folder under /Images/ of the icons for the current theme.</summary>
    public static string CurrentIconVariant { get; private set; } = "WhiteText";

    /// <summary>
    /// Writes the glow brush for the accent, or a transparent one when the glow is off. Frozen, so
    /// DynamicResource users pick it up and it can cross threads.
    /// </summary>
    public static void ApplyAccentGlow(Color accent, bool enabled)
    {
        var app = Application.Current;
        if (app == null) return;
        Brush glow = enabled ? ThemePaletteBuilder.BuildAccentGlow(accent) : Brushes.Transparent;
        app.Resources[AccentGlowKey] = glow;
    }
}
