namespace SybeTix.Util
{
    /// <summary>
    /// Axis a TouchScroll drag moves. Vertical is the attached property's default; Both scrolls
    /// either way and measures the drag threshold as a straight-line distance.
    /// </summary>
    public enum TouchScrollAxis
    {
        Vertical,
        Horizontal,
        Both
    }
}
