using System;
using SybeTix;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Models;

/// <summary>
/// An Epic game's tile while its package is downloading, kept with the other
/// provisional install entries.
/// </summary>
public sealed class EpicDownloadItem : ProvisionalInstallItem
{
    /// <summary>
    /// The tile is keyed by the Epic game id and titled from the art set.
    /// </summary>
    public EpicDownloadItem(OwnedGame owned, XboxDownloadArtSet art, DateTime startedAtUtc)
        : base("Epic", owned.ProviderGameId, art.Title, startedAtUtc)
    {
        Owned = owned;
        // Only what was actually found, so the class default wins where there is nothing.
        if (art.PosterPath is not null) GridImagePath = art.PosterPath;
        if (art.HeroPath is not null) HeroImagePath = art.HeroPath;
        // With no blurred hero, the sharp hero stands in. With neither, the class default stays.
        if ((art.BlurredHeroPath ?? art.HeroPath) is { } blur) BlurredHeroImagePath = blur;
    }

    /// <summary>
    /// The user's own Epic library entry, captured at start.
    /// </summary>
    public OwnedGame Owned { get; }

    public OwnedLibraryEntry ToOwnedEntry() => new(Owned);
}
