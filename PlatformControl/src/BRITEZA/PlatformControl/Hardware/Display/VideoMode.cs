namespace BRITEZA.PlatformControl.Hardware.Display
{
    /// <summary>
    /// Managed value type describing one display mode (one row in Windows'
    /// Display Settings dropdown). Immutable; cheap to pass around.
    /// </summary>
    public record VideoMode(int Width, int Height, int BitsPerPixel, int RefreshRate);
}
