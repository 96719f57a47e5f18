/*
 * Treats a Steam manifest as not a game when its name contains the redistributables marker; null
 * or empty names are never flagged.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace SybeTix.Services.Steam
{
    public static class SteamCatalogRules
    {
        public const string RedistributableMarker = "Common Redistributables";

        public static bool IsNotAGame(string manifestName)
            => !string.IsNullOrEmpty(manifestName) && manifestName.Contains(RedistributableMarker);
    }
}
