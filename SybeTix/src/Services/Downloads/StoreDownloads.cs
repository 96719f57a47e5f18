using System;
using System.Collections.Generic;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Downloads;

/// <summary>
/// UI-facing presentation of an install or download in flight. <see cref="LabelKey"/> is a
/// localization key rather than prose so the launcher builds its display strings in one place.
/// </summary>
/// <param name="ShowsPercent">Whether <see cref="Percent"/> is meaningful.</param>
/// <param name="HasBar">Whether there is any proportion worth drawing.</param>
public sealed record DownloadView(string LabelKey, double Percent, bool ShowsPercent, bool HasBar, bool Failed);

/// <summary>
/// The download-related things a store can say about itself, separate from <see cref="IStoreAccount"/>
/// because not every store has every one of them.
/// </summary>
/// <param name="Capabilities">The download controls the store announces.</param>
/// <param name="OpenInStoreLabelKey">
/// Extra localisation key shown next to "Open downloads", or <c>null</c> when there is nothing to say.
/// </param>
public sealed record DownloadProfile(StoreCapabilities Capabilities, string? OpenInStoreLabelKey);

/// <summary>
/// Per-store download behaviour reachable from the launcher, registered by the store's own module
/// rather than named closed here.
/// </summary>
public static class StoreDownloads
{
    /// <summary>
    /// The profile Xbox's downloads announce; also the fallback when no Xbox module is registered.
    /// </summary>
    public static readonly DownloadProfile Xbox = new(
        StoreCapabilities.InstallHeadless | StoreCapabilities.UninstallHeadless
            | StoreCapabilities.DownloadProgress | StoreCapabilities.DownloadQueueControl | StoreCapabilities.CancelDownload,
        "downloads_open_xbox");
    /// <inheritdoc cref="Xbox"/>
    public static readonly DownloadProfile Steam = new(
        StoreCapabilities.InstallHeadless | StoreCapabilities.InstallViaProtocol | StoreCapabilities.UninstallHeadless,
        "downloads_open_steam");

    /// <summary>
    /// Gate serialises every read and write of Registered, because a plain Dictionary is not safe
    /// when one thread registers while another looks up.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Holds at most one module per provider; registering the same provider again replaces the
    /// earlier module.
    /// </summary>
    static readonly Dictionary<StoreProvider, IStoreDownloads> Registered = [];

    /// <summary>The download controls; everything else a capability set carries belongs to the account.</summary>
    public const StoreCapabilities DownloadFlags = StoreCapabilities.InstallHeadless
        | StoreCapabilities.InstallViaProtocol | StoreCapabilities.UninstallHeadless
        | StoreCapabilities.DownloadProgress | StoreCapabilities.DownloadQueueControl | StoreCapabilities.CancelDownload;

    /// <summary>The profile Epic's downloads announce.</summary>
    public static readonly DownloadProfile Epic = new(
        StoreCapabilities.InstallHeadless | StoreCapabilities.UninstallHeadless
            | StoreCapabilities.DownloadProgress | StoreCapabilities.DownloadQueueControl | StoreCapabilities.CancelDownload,
        null);

    /// <summary>Makes a store's download controls reachable from the launcher.</summary>
    public static void Register(IStoreDownloads downloads)
    {
        // Null is refused before the lock, so Registered never holds null and a null from For
        // always means nothing is registered.
        ArgumentNullException.ThrowIfNull(downloads);
        lock (Gate)
            Registered[downloads.Provider] = downloads;
    }

    /// <summary>Removes a store's download controls.</summary>
    public static void Unregister(StoreProvider provider)
    {
        // Removing a provider that was never registered does nothing.
        lock (Gate)
            Registered.Remove(provider);
    }

    /// <summary>The store's download controls, or <c>null</c> when none is registered for it.</summary>
    public static IStoreDownloads? For(StoreProvider provider)
    {
        lock (Gate)
            return Registered.TryGetValue(provider, out var downloads) ? downloads : null;
    }

    /// <summary>Convenience over <see cref="For(StoreProvider)"/> for a provider that may be absent.</summary>
    public static IStoreDownloads? For(StoreProvider? provider)
        => provider is { } p ? For(p) : null;

    /// <summary>Convenience over <see cref="For(StoreProvider)"/> for the <c>owned_game.provider</c> string.</summary>
    public static IStoreDownloads? For(string? provider)
        => Parse(provider) is { } p ? For(p) : null;

    /// <summary>
    /// The display profile for a provider: the registered module's when there is one, otherwise the
    /// built-in profile for Xbox or Steam, and <c>null</c> for any other provider.
    /// </summary>
    public static DownloadProfile? ProfileOf(StoreProvider provider)
        => For(provider)?.Profile ?? provider switch
        {
            StoreProvider.Xbox => Xbox,
            StoreProvider.Steam => Steam,
            _ => null,
        };

    /// <inheritdoc cref="ProfileOf(StoreProvider)"/>
    public static DownloadProfile? ProfileOf(string? provider)
        => Parse(provider) is { } p ? ProfileOf(p) : null;

    /// <summary>The download controls a provider announces, filtered through <see cref="DownloadFlags"/>.</summary>
    public static StoreCapabilities CapabilitiesOf(StoreProvider provider)
        => ProfileOf(provider) is { } profile
            ? profile.Capabilities & DownloadFlags
            : StoreCapabilities.None;

    /// <summary>
    /// The account's capabilities with the download controls replaced by those the provider announces.
    /// </summary>
    public static StoreCapabilities Effective(StoreProvider provider, StoreCapabilities accountCapabilities)
        => (accountCapabilities & ~DownloadFlags) | CapabilitiesOf(provider);

    /// <summary>True when a store-published transition is accepted for the provider; owner and local stores never are.</summary>
    public static bool AcceptsPublished(StoreProvider provider)
        => provider is not (StoreProvider.ObdaVel or StoreProvider.Local) && For(provider) is not null;

    /// <summary>
    /// Parsing ignores case, so "steam" and "Steam" both give Steam. Enum.TryParse also accepts
    /// bare numbers, so IsDefined drops a number that names no member.
    /// </summary>
    static StoreProvider? Parse(string? provider)
    {
        if (string.IsNullOrWhiteSpace(provider) || !Enum.TryParse<StoreProvider>(provider, true, out var parsed)
            || !Enum.IsDefined(parsed))
            return null;
        return parsed;
    }
}
