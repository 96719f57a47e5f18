namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Proceed says whether to launch; NoticeKey, when not null, is the notice to show.
/// </summary>
public readonly record struct EpicCloudSaveResult(bool Proceed, string? NoticeKey)
{
    /// <summary>Nothing in the way: launch as usual.</summary>
    public static EpicCloudSaveResult Go => new(true, null);

    /// <summary>Launch, showing the notice with the given key.</summary>
    public static EpicCloudSaveResult GoWith(string key) => new(true, key);

    /// <summary>The user cancelled the choice. Do not launch.</summary>
    public static EpicCloudSaveResult Cancelled => new(false, null);
}
