using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SybeTix.Theming;

/// <summary>
/// Builds procedural theme textures: an accent-tinted corner glow and a tileable alpha noise brush.
/// All outputs are frozen and suitable as DynamicResource brushes.
/// </summary>
public static class ThemePaletteBuilder
{
    // ---- Accent glow --------------------------------------------------

    /// <summary>
    /// Bottom-right radial glow tinted with the accent. Darker accents get a stronger apex alpha.
    /// </summary>
    public static RadialGradientBrush BuildAccentGlow(Color accent, double radius = 2.0)
    {
        // Square root spreads dark accents apart; luminance 0 gives apex 115, white gives 64.
        double relativeLuminance = Math.Sqrt(RelativeLuminance(accent));
        byte apex = (byte)(115 + relativeLuminance * -51);
        // Example: apex 115 gives a midpoint of 59.
        byte midpoint = (byte)(apex * 0.52);

        var brush = new RadialGradientBrush
        {
            // Centered on the bottom-right corner.
            GradientOrigin = new System.Windows.Point(1.0, 1.0),
            Center = new System.Windows.Point(1.0, 1.0),
            RadiusX = radius,
            RadiusY = radius
        };

        brush.GradientStops.Add(new GradientStop(
            Color.FromArgb(apex, accent.R, accent.G, accent.B), 0));
        brush.GradientStops.Add(new GradientStop(
            Color.FromArgb(midpoint, accent.R, accent.G, accent.B), 0.45));
        brush.GradientStops.Add(new GradientStop(
            Color.FromArgb(0, accent.R, accent.G, accent.B), 1));
        brush.Freeze();
        return brush;
    }

    // ---- Grain noise --------------------------------------------------

    /// <summary>Relative luminance of an sRGB color: 0.2126R + 0.7152G + 0.0722B on linearized channels.</summary>
    private static double RelativeLuminance(Color c)
    {
        // sRGB linearisation with the 0.03928 threshold on each channel.
        double Lin(byte ch) => ch / 255.0 is var s && s <= 0.03928
            ? s / 12.92
            : Math.Pow((s + 0.055) / 1.055, 2.4);
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    /// <summary>
    /// Tileable alpha noise used for the grain overlays.
    /// </summary>
    public static ImageBrush BuildNoiseBrush(int tileSize = 128, byte maxAlpha = 8)
    {
        // Fixed seed: the texture is reproducible.
        var rng = new Random(24301);
        var pixels = new byte[tileSize * tileSize * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte brightness = (byte)rng.Next(0, 256);
            // Alpha is at most maxAlpha (8 by default), keeping the grain faint; maxAlpha 255
            // still fits the upper bound of 256.
            byte alpha = (byte)rng.Next(0, maxAlpha + 1);
            // Pbgra32 bitmap: color channels must already be scaled by alpha.
            byte premultipliedBrightness = (byte)(brightness * alpha / 255);
            pixels[i] = premultipliedBrightness;
            pixels[i + 1] = premultipliedBrightness;
            pixels[i + 2] = premultipliedBrightness;
            pixels[i + 3] = alpha;
        }

        var source = BitmapSource.Create(
            tileSize, tileSize, 96, 96, PixelFormats.Pbgra32,
            null, pixels, tileSize * 4);
        source.Freeze();

        var brush = new ImageBrush(source)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new System.Windows.Rect(0, 0, tileSize, tileSize),
            Stretch = Stretch.None
        };
        brush.Freeze();
        return brush;
    }
}
