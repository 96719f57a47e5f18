using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SybeTix.Theming;

/// <summary>
/// Theme state shared by the UI: which icon set matches the theme Base (WhiteText icons on a Dark
/// base, BlackText on a Light one, see ThemedIcons), the zd_* palette of that base and the accent
/// glow brush.
/// </summary>
public static partial class ThemeManager
{
    /// <summary>Application resource holding the accent-tinted corner glow.</summary>
    public const string AccentGlowKey = "zd_AccentGlowBrush";

    /// <summary>Raised after a theme switch reloads the resources.</summary>
    public static event Action ThemeChanged;

    // The zd_* entries that differ by Base (App.xaml holds the Dark ones); the accent entries
    // belong to DynamicAccentManager.
    private static readonly Dictionary<string, (string Dark, string Light)> Palette = new()
    {
        ["zd_BackgroundBrush"] = ("#FF0D0D12", "#FFF2F2F5"),
        ["zd_TextBrush"] = ("#FFFFFFFF", "#FF15151A"),
        ["zd_TextMutedBrush"] = ("#FF9A9AA6", "#FF5C5C68"),
        ["zd_DividerBrush"] = ("#33FFFFFF", "#33000000"),
        ["zd_ItemBackgroundBrush"] = ("#FF22222B", "#FFE2E2E8"),
        ["zd_ItemBackgroundSelectedBrush"] = ("#FF34343F", "#FFD0D0D8"),
        ["zd_ItemDarkBrush"] = ("#FF16161C", "#FFC4C4CC"),
        ["zd_SettingBackgroundSelectedBrush"] = ("#FF2C2C36", "#FFDCDCE3")
    };

    /// <summary>
    /// Switches to the theme with this id: its icon set (Select), the zd_* palette of its Base and
    /// the ZD.Icon.* images of its icon set written over the application resources, then ThemeChanged.
    /// </summary>
    public static void ApplyTheme(string id)
    {
        var theme = Select(id);
        var app = Application.Current;
        if (app != null)
        {
            bool light = theme.Base == "Light";
            foreach (var (key, colors) in Palette)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(light ? colors.Light : colors.Dark));
                brush.Freeze();
                app.Resources[key] = brush;
            }
            // ToggleControl reads the colour itself.
            app.Resources["zd_ItemDarkColor"] = ((SolidColorBrush)app.Resources["zd_ItemDarkBrush"]).Color;
            // ZD.Icon.<name> from the theme's icon set, so a resource reference (the power menu's) follows the switch.
            foreach (var name in ThemedIcons.Names)
            {
                var icon = new BitmapImage(new Uri($"pack://application:,,,/Images/{CurrentIconVariant}/{name}.png"));
                icon.Freeze();
                app.Resources["ZD.Icon." + name] = icon;
            }
        }
        ThemeChanged?.Invoke();
    }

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
