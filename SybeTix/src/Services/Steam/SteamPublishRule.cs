using SybeTix.Models;

namespace SybeTix.Services.Steam;

/// <summary>The predicate used to forward a revision: see <see cref="ShouldRaise"/>.</summary>
public static class SteamPublishRule
{
    /// <summary>
    /// Whether a poll compared with the previous one should be forwarded: the
    /// first poll is when its State is not the default; after that, only when
    /// State, BytesToDownload or StateFlags differ.
    /// </summary>
    public static bool ShouldRaise(SteamGameUpdateStatus? previous, SteamGameUpdateStatus now)
        => previous is null
            ? now.State != default
            : previous.State != now.State
            || previous.BytesToDownload != now.BytesToDownload
            || previous.StateFlags != now.StateFlags;
}
