/*
 * Holds the tile sizes for the row and library tile styles in one shared instance that can only be
 * reached through Instance. Widths, margins and square heights are constants. The instance heights
 * switch to poster heights derived from the width whenever PosterTiles is on. SetPosterTiles flips
 * that mode, logs the new sizes, and raises PropertyChanged with an empty name so bindings to
 * every property refresh, including the ones named by HeightPathFor.
 */
using System.ComponentModel;
using System.Windows;
using SybeTix.Util;

namespace SybeTix.Controls;

public sealed class TileMetrics : INotifyPropertyChanged
{
    public static TileMetrics Instance { get; } = new();

    private TileMetrics() { }

    public const double PosterAspect = 1.5;

    public const double RowTileWidth = 185;
    public const double LibraryTileWidth = 275;
    private const double RowSquareHeight = 160;
    private const double LibrarySquareHeight = 250;
    private const double ArtInset = 16;

    public bool PosterTiles { get; private set; }

    /// <summary>
    /// Row tiles are 160 high when square, and Poster(185) = round(169 × 1.5 + 16) = 270 in poster
    /// mode.
    /// </summary>
    public double RowTileHeight => PosterTiles ? Poster(RowTileWidth) : RowSquareHeight;
    /// <summary>
    /// Library tiles are 250 high when square, and Poster(275) = round(259 × 1.5 + 16) =
    /// round(404.5) = 405 in poster mode.
    /// </summary>
    public double LibraryTileHeight => PosterTiles ? Poster(LibraryTileWidth) : LibrarySquareHeight;

    private const double RowStripSlack = 40;
    private const double RowCapSlack = 20;

    public const double LibrarySlotWidth = 318; // 275 + 21,5 + 21,5

    public double RowStripHeight =>
        RowTileHeight + Math.Round(RowTileHeight * 0.3500000000000001, MidpointRounding.AwayFromZero) + RowStripSlack;
    public double RowMaxHeight => RowStripHeight + RowCapSlack;

    /// <summary>
    /// For square tiles this is 250 + 8 + 8 = 266, and it is 421 in poster mode.
    /// </summary>
    public double LibrarySlotHeight => LibraryTileHeight + LibraryTileMargin.Top + LibraryTileMargin.Bottom;

    public static readonly Thickness RowTileMargin = new(17, 0, 17, 0); // 185+17+17 = 219
    public static readonly Thickness LibraryTileMargin = new(21.5, 8, 21.5, 8);

    public static double TileWidthFor(GameTileStyle style)
        => style == GameTileStyle.Library ? LibraryTileWidth : RowTileWidth;

    public double TileHeightFor(GameTileStyle style)
        => style == GameTileStyle.Library ? LibraryTileHeight : RowTileHeight;

    public static double SquareHeightFor(GameTileStyle style)
        => style == GameTileStyle.Library ? LibrarySquareHeight : RowSquareHeight;

    // Nombre de la propiedad de alto para el binding según el estilo.
    public static string HeightPathFor(GameTileStyle style)
        => style == GameTileStyle.Library ? "LibraryTileHeight" : "RowTileHeight";

    private static double Poster(double width)
        => Math.Round(((width - ArtInset) * PosterAspect) + ArtInset, MidpointRounding.AwayFromZero);

    public void SetPosterTiles(bool on)
    {
        // The early return skips both the log line and the notification when the mode is
        // unchanged.
        if (PosterTiles == on) return;
        PosterTiles = on;
        Logger.Instance.Log($"[TileMetrics] PosterTiles={on} row={RowTileWidth}x{RowTileHeight} library={LibraryTileWidth}x{LibraryTileHeight}");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
