using SybeTix.Services.StoreAccounts.Steam;

namespace SybeTix.Controls;

public readonly record struct TileArtLayers(bool BorderBrush, bool BlurLayer, bool FitImage)
{
    public static readonly TileArtLayers Cleared = new(false, false, false);
    public bool AnythingVisible => BorderBrush || BlurLayer || FitImage;
}

public sealed class TileArtPresenter
{
    public TileArtLayers Layers { get; private set; } = TileArtLayers.Cleared;

    /// <summary>
    /// True whenever either blur-fill layer is on, so it is false after Bind or a cleared Apply.
    /// </summary>
    public bool BlurFillActive => Layers.BlurLayer || Layers.FitImage;

    /// <summary>
    /// Resets to no layers before new art is measured, returning the cleared state.
    /// </summary>
    public TileArtLayers Bind() => Layers = TileArtLayers.Cleared;

    // Sin medidas válidas no se pinta ninguna capa; un arte apaisado va con
    // fondo difuminado y encajado, el resto solo con borde.
    public TileArtLayers Apply(int? pixelWidth, int? pixelHeight)
    {
        // Null, zero or negative sizes all clear every layer rather than guessing a shape.
        if (pixelWidth is not > 0 || pixelHeight is not > 0)
        {
            Layers = TileArtLayers.Cleared;
            return Layers;
        }

        // Landscape art gets a blurred fill plus the fitted image; any other shape gets only the
        // border.
        Layers = SteamArt.IsLandscape(pixelWidth.Value, pixelHeight.Value)
            ? new TileArtLayers(false, true, true)
            : new TileArtLayers(true, false, false);
        return Layers;
    }
}
