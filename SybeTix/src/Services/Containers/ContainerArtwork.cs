/*
 * Gives Xbox container titles their own grid, hero and blurred hero art, and brings their child
 * titles along. EnsureAsync groups the container map by parent, resolves each parent at most once
 * per process, then refreshes children that have a server id, then lends the container art to the
 * children still without any. A parent's art comes first from the store catalog poster and hero.
 * Art the catalog leaves missing is composed from the package logos named in MicrosoftGame.Config,
 * centred on a black canvas. The Attempted set, the one-time log flag and the HttpClient are
 * shared across all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.Containers;

/// <summary>
/// The container's own artwork: the store catalog is the first source for the
/// poster and hero, the package logos are the last.
/// </summary>
public static class ContainerArtwork
{
    private const string Tag = "[Containers]";

    /// <summary>A parent is resolved at most once per process.</summary>
    private static readonly HashSet<int> Attempted = new();

    /// <summary>The line about lent artwork is logged once per process.</summary>
    private static bool _noIgdbSourceLogged;

    /// <summary>Five seconds per artwork request.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// True for an Xbox title that is not a container child and is a container parent.
    /// </summary>
    public static bool OwnsArtwork(Game game)
        => game != null && !game.IsContainerChild
        && string.Equals(game.LibrarySource, "Xbox", StringComparison.OrdinalIgnoreCase)
        && GameContainerService.IsParent("xbox", game.gameId);

    /// <summary>Resolves the artwork of every Xbox container and its children.</summary>
    /// <remarks>
    /// One resolve per container parent whose grid or hero is missing, decided by the
    /// parent's stored artwork. Returns how many titles changed.
    /// </remarks>
    public static async Task<int> EnsureAsync()
    {
        int changed = 0;
        try
        {
            // Grouping is case-insensitive on ParentIdentity, so one container listed under
            // differently cased identities still gets a single resolve.
            var containers = GameContainerService.All()
                .Where(t => string.Equals(t.Platform, "xbox", StringComparison.OrdinalIgnoreCase))
                .GroupBy(t => t.ParentIdentity, StringComparer.OrdinalIgnoreCase);
            foreach (var group in containers)
            {
                Game? parent = DatabaseHelper.FindGameByStoreKey("Xbox", group.Key);
                // A parent that is not in the library, or is itself a child, gets nothing from
                // this pass: no resolve, no child refresh and no lending.
                if (parent == null || parent.IsContainerChild) continue;

                // Because of the short-circuit, Attempted.Add runs only when art is missing, so a
                // parent with full art is never marked. A resolve that fails is still not retried
                // until the process restarts.
                if ((string.IsNullOrEmpty(parent.GridImagePath) || string.IsNullOrEmpty(parent.HeroImagePath))
                    && Attempted.Add(parent.dbId))
                {
                    // The container map's store id is passed only as the last fallback, behind the
                    // parent's own store id and the config's.
                    if (await ResolveParentAsync(parent, group.First().ParentStoreId)) changed++;
                    // Re-read the parent so its new artwork paths are seen below.
                    parent = DatabaseHelper.GetGameByDbId(parent.dbId) ?? parent;
                }
                // Children are refreshed even when the parent resolve failed or was skipped; the
                // re-read above lets them compare against the parent's newest grid path.
                changed += await ResolveServerChildrenAsync(parent);

                // Children still without artwork borrow the container's.
                int lent = DatabaseHelper.LendContainerArtworkToChildren(parent.dbId);
                if (lent > 0)
                {
                    changed += lent;
                    // Only the count from the first container that lends art is logged; later
                    // lends still add to the total silently.
                    if (!_noIgdbSourceLogged)
                    {
                        _noIgdbSourceLogged = true;
                        Logger.Instance.Log($"{Tag} {lent} child title(s) without a server id show their container's art");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining containers, but the count gathered so far is still
            // returned.
            Logger.Instance.LogError("[Containers] artwork pass failed: " + ex.Message);
        }
        return changed;
    }

    /// <summary>
    /// Refreshes the children with a server id whose artwork is missing, inherited from
    /// the parent, or due for a refresh.
    /// </summary>
    private static async Task<int> ResolveServerChildrenAsync(Game parent)
    {
        // WHId > 0 restricts this to children with a server id. A child qualifies when its grid is
        // empty, equals the parent's grid (case-insensitive, so it was lent), or ContainerDetails
        // says it is due.
        var missing = DatabaseHelper.GetGamesWithLimitAndFilter(
            $"WHERE ParentGameId = {parent.dbId} AND WHId > 0", 0)
            .Where(c => string.IsNullOrEmpty(c.GridImagePath)
                || string.Equals(c.GridImagePath, parent.GridImagePath, StringComparison.OrdinalIgnoreCase)
                || ContainerDetails.ShouldRefresh(c))
            .ToList();

        int applied = 0;
        foreach (var child in missing)
        {
            // Without clearing, a child holding the lent container paths could be treated as
            // already having art, and the store resolve would be skipped.
            if (string.Equals(child.GridImagePath, parent.GridImagePath, StringComparison.OrdinalIgnoreCase))
            {
                // an inherited container path must not skip the store resolve
                child.HeroImagePath = child.GridImagePath = child.BlurredHeroImagePath = "";
            }
            if (await ContainerDetails.RefreshAsync(child, "scan")) applied++;
        }
        return applied;
    }

    private static async Task<bool> ResolveParentAsync(Game parent, string? mapStoreId)
    {
        XboxGameConfig? config = ReadConfig(parent.InstallFolder);
        // The store id is taken in order: the parent row, then the package config, then the
        // container map. Null means only package logos can be tried.
        string? storeId = parent.StoreId ?? config?.StoreId ?? mapStoreId;

        // A UTC timestamp to the second goes into each file name, so a new resolve writes new
        // files instead of overwriting cached ones.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string? grid = null;
        string? hero = null;
        string source;

        if (!string.IsNullOrEmpty(storeId))
        {
            StoreCatalogArt.Pick? pick = await FetchCatalogAsync(storeId);
            if (pick != null)
            {
                if (pick.PosterUrl != null) grid = await DownloadAsync(pick.PosterUrl, $"container_{parent.dbId}_grid_{stamp}");
                if (pick.HeroUrl != null) hero = await DownloadAsync(pick.HeroUrl, $"container_{parent.dbId}_hero_{stamp}");
            }
        }
        // This label stays only if the catalog alone supplied the art; the fallback below
        // overwrites it.
        source = "store catalog";

        // The fallback fills only what the catalog missed. A catalog poster can end up paired with
        // a hero composed from a logo.
        if (grid == null || hero == null)
        {
            // Without a readable MicrosoftGame.Config there are no logo names, so no fallback is
            // possible.
            if (config != null && !string.IsNullOrEmpty(parent.InstallFolder))
            {
                source = grid == null && hero == null ? "package logos" : "store catalog + package logos";
                // The 480 square logo is preferred over the 150 one, and the splash screen is the
                // only wide source; each one can stand in when the other is missing.
                string? square = ResolveAsset(parent.InstallFolder, config.Square480x480Logo)
                    ?? ResolveAsset(parent.InstallFolder, config.Square150x150Logo);
                string? wide = ResolveAsset(parent.InstallFolder, config.SplashScreenImage);

                // With fill 0.70 the logo must fit a 420x630 box on the 600x900 canvas.
                if (grid == null)
                    grid = Compose(square ?? wide, 600, 900, fill: 0.70, $"container_{parent.dbId}_grid_{stamp}.png");
                // A splash gets fill 0.90, a 1728x972 box. A square logo only gets 0.40, a 768x432
                // box, so it sits small in the middle of the 1920x1080 hero.
                if (hero == null)
                    hero = Compose(wide ?? square, 1920, 1080, fill: wide != null ? 0.90 : 0.40,
                                   $"container_{parent.dbId}_hero_{stamp}.png");
            }
        }

        // The parent is already in Attempted, so returning false here means no retry this process.
        if (grid == null && hero == null)
        {
            Logger.Instance.Log($"{Tag} no artwork for '{parent.Title}' (storeId={storeId ?? "none"})");
            return false;
        }

        string? blur = null;
        if (hero != null)
        {
            // The blurred image is derived only from the hero. If blurring fails, the hero is
            // still stored and the blur path is passed as null.
            blur = ArtworkHelper.GetBlurredImagePath(hero);
            if (!ArtworkHelper.ApplyGaussianBlur(hero, blur))
                blur = null;
        }

        bool ok = DatabaseHelper.SetContainerArtwork(parent.dbId,
            grid != null ? AppPaths.ToRelativeImagePath(grid) : null,
            hero != null ? AppPaths.ToRelativeImagePath(hero) : null,
            blur != null ? AppPaths.ToRelativeImagePath(blur) : null);

        Logger.Instance.Log($"{Tag} artwork for '{parent.Title}' from {source} (storeId={storeId ?? "none"}): "
            + $"grid={(grid != null ? "yes" : "no")} hero={(hero != null ? "yes" : "no")}");
        // The result is the database write's outcome, so downloaded files whose write failed still
        // count as no change.
        return ok;
    }

    /// <summary>
    /// Asks the store catalog for the container's poster and hero through the shared
    /// <see cref="StoreCatalogArt"/> client and parser; null when it answers nothing usable.
    /// </summary>
    private static async Task<StoreCatalogArt.Pick?> FetchCatalogAsync(string storeId)
    {
        // Every failure case (a non-success status, an empty or unparsable answer, or any
        // exception including the 5 second timeout) returns null. The caller then falls back to
        // package logos.
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(StoreCatalogArt.UrlFor(storeId));
            if (!response.IsSuccessStatusCode)
            {
                Logger.Instance.Log($"{Tag} store catalog {storeId}: {(int)response.StatusCode}; using the package logos");
                return null;
            }
            var pick = StoreCatalogArt.Parse(await response.Content.ReadAsStringAsync());
            if (pick is null || pick.IsEmpty)
            {
                Logger.Instance.Log($"{Tag} store catalog {storeId}: unexpected answer; using the package logos");
                return null;
            }
            return pick;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"{Tag} store catalog {storeId}: {ex.GetType().Name}; using the package logos");
            return null;
        }
    }

    private static async Task<string?> DownloadAsync(string url, string baseName)
    {
        try
        {
            byte[] data = await Http.GetByteArrayAsync(url);
            // An empty body counts as no image, so nothing is written to the cache.
            if (data.Length == 0) return null;
            string ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // The extension comes from the URL path. Up to 5 characters including the dot are
            // kept, so ".jpeg" stays, while ".image" or a missing extension becomes ".jpg".
            if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".jpg";
            string path = Path.Combine(AppPaths.ImageCacheDir, baseName + ext);
            await File.WriteAllBytesAsync(path, data);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log("[Containers] artwork download failed (" + ex.GetType().Name + ")");
            return null;
        }
    }

    private static XboxGameConfig? ReadConfig(string? folder)
    {
        try
        {
            // Any read or parse error also yields null, which turns the package-logo fallback off
            // for this parent.
            if (string.IsNullOrEmpty(folder)) return null;
            string path = Path.Combine(folder, "MicrosoftGame.Config");
            return File.Exists(path) ? XboxGameConfig.Parse(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The exact path first, then the largest scale variant of it: packages often list
    /// the plain file while shipping only scaled copies.
    /// </summary>
    private static string? ResolveAsset(string folder, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return null;
        try
        {
            string exact = Path.Combine(folder, relative);
            if (File.Exists(exact)) return exact;

            string? dir = Path.GetDirectoryName(exact);
            if (dir == null || !Directory.Exists(dir)) return null;
            // A listed "Assets/Logo.png" that does not exist becomes the pattern "Logo.*.png",
            // which matches files such as "Logo.scale-200.png" in the same folder.
            string pattern = Path.GetFileNameWithoutExtension(exact) + ".*" + Path.GetExtension(exact);
            // The largest file in bytes is taken as the highest scale. It is not the largest pixel
            // size.
            return new DirectoryInfo(dir).GetFiles(pattern)
                                          .OrderByDescending(f => f.Length)
                                          .FirstOrDefault()?.FullName;
        }
        catch
        {
            return null;
        }
    }

    private static string? Compose(string? source, int width, int height, double fill, string fileName)
    {
        if (source == null) return null;
        try
        {
            using var art = Image.Load<Rgba32>(source);
            // ResizeMode.Max keeps the aspect ratio inside the fill box. For example, a 480x480
            // logo in the 420x630 grid box becomes 420x420.
            art.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new SixLabors.ImageSharp.Size((int)(width * fill), (int)(height * fill)),
                Mode = ResizeMode.Max
            }));

            using var canvas = new Image<Rgba32>(width, height, (Rgba32)Color.Black);
            // The art is centred by integer offsets. The 420x420 logo on the 600x900 grid lands at
            // (90, 240), and the black canvas shows around it.
            canvas.Mutate(x => x.DrawImage(art,
                new SixLabors.ImageSharp.Point((width - art.Width) / 2, (height - art.Height) / 2), 1f));

            string path = Path.Combine(AppPaths.ImageCacheDir, fileName);
            // Composed art is always PNG, whatever the source format, matching the ".png" names
            // the caller passes.
            canvas.SaveAsPng(path);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log("[Containers] could not compose artwork from the package logo: " + ex.Message);
            return null;
        }
    }
}
