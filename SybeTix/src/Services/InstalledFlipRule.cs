namespace SybeTix.Services;

/// <summary>
/// Whether an install check may be acted on now. Pure: both values are read by the caller,
/// so the rule can be unit-tested.
/// </summary>
public static class InstalledFlipRule
{
    /// <summary>The reason reported while a row is live.</summary>
    public const string LiveRow = "live row";
    /// <summary>The reason reported while a flush hold is in place.</summary>
    public const string FlushHold = "flush hold";

    /// <summary>
    /// Null when the gate is open, else the reason the look is not usable. Live row first.
    /// </summary>
    public static string? Gate(bool liveRow, bool heldForFlush)
        => liveRow ? LiveRow : heldForFlush ? FlushHold : null;

    /// <summary>The gate as the decision a caller acts on.</summary>
    public static bool MayFlip(bool liveRow, bool heldForFlush) => Gate(liveRow, heldForFlush) is null;

    /// <summary>
    /// True when the gate was closed at the previous look and is open now.
    /// </summary>
    public static bool Opened(string? previousGate, string? gateNow)
        => previousGate is not null && gateNow is null;
}
