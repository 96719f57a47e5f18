using System;
using System.Linq;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Art addresses for an owned tile, one shared rule for the surfaces that show one: a library
/// page card and the detail page behind it.
/// </summary>
public static class OwnedArtUrl
{
   /// <summary>The host Microsoft Store catalog images are served from.</summary>
   public const string StoreImagesHost = "store-images.s-microsoft.com";

   private const string XboxImageHost = "images-eds-ssl.xboxlive.com";

   /// <summary>The address to decode for a tile of owned identities, or <c>null</c> when there is none.</summary>
   public static string? ForOwnedTile(OwnedGame? owned, int decodeWidth)
   {
      if (owned is null) return null;
      if (owned.Provider == StoreProvider.Steam)
         return SteamArt.PosterCandidates(owned.ProviderGameId, owned.PosterUrl, owned.HeroUrl)
            .Select(c => c.Url).FirstOrDefault();
      return ForTile(owned.PosterUrl ?? owned.IconUrl, decodeWidth);
   }

   /// <summary>
   /// A catalog icon as it should be decoded at the tile width. On the store image host existing
   /// <c>w=/h=</c> parameters are rewritten to the decode size; Xbox image host URLs are sized through
   /// their own rule. Any other host is left as it is.
   /// </summary>
   public static string? ForTile(string? iconUrl, int decodeWidth)
   {
      // HTTPS is forced first, so every return below, even an unparsed one, is the forced form.
      var forced = XboxMapping.ForceHttps(iconUrl);
      // A non-positive width or an unparsable address is returned unsized.
      if (forced is null || decodeWidth <= 0 ||
          !Uri.TryCreate(forced, UriKind.Absolute, out var uri))
         return forced;

      // The store host gets a square w×h box. Example: width 300 gives "...?w=300&h=300".
      if (uri.Host.Equals(StoreImagesHost, StringComparison.OrdinalIgnoreCase))
         return WithBox(uri, decodeWidth, decodeWidth);
      if (uri.Host.Equals(XboxImageHost, StringComparison.OrdinalIgnoreCase))
         return XboxImageUrl.Sized(forced, decodeWidth);
      return forced;
   }

   private static string WithBox(Uri uri, int w, int h)
   {
      // Old w and h, bare or with a value, are dropped and the rest kept in order, so resizing
      // twice never duplicates them.
      var kept = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
         .Where(p => !IsParam(p, "w") && !IsParam(p, "h"));
      var query = string.Join("&",
         kept.Append($"w={w}").Append($"h={h}"));
      // The fragment is dropped in the rebuilt address.
      return $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}?{query}";
   }

   private static bool IsParam(string pair, string name) =>
      pair.Equals(name, StringComparison.OrdinalIgnoreCase) ||
      pair.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase);
}
