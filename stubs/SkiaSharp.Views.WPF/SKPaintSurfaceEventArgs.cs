// Stand-in for SkiaSharp.Views.Desktop's SKPaintSurfaceEventArgs (see SKElement.cs): the surface
// to draw on and its size and pixel format.
namespace SkiaSharp.Views.Desktop
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}
