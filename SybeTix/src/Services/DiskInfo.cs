namespace SybeTix.Services;

/// <summary>One drive as the disk indicator sees it: its root, what kind it is and how full it is.</summary>
public sealed record DiskInfo(string Root, DiskKind Kind, long FreeBytes, long TotalBytes, string? Format = null, int? BusType = null)
{
    /// <summary>The root without its trailing separator, "C:" for "C:\".</summary>
    public string Letter => Root.TrimEnd('\\', '/');

    /// <summary>How much of the drive is in use, from 0 to 1; 0 when its size is unknown.</summary>
    public double UsedFraction => TotalBytes > 0
        ? Math.Clamp(1d - (double)FreeBytes / TotalBytes, 0d, 1d)
        : 0d;
}
