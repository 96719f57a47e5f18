/*
 * Declares four report kinds: ignored, two presses, one release.
 */
namespace SybeTix.Devices
{
    internal enum AtlasReport
    {
        Ignored,
        TopRightPress,
        TopRightRelease,
        TopLeftPress
    }
}
