using System;
using System.IO;
using System.Linq;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// Ties a library row to the account entry that backs its saves: the Steam app id for Steam
/// rows, the package family name for Xbox rows.
/// </summary>
public readonly record struct CloudSaveKey(CloudSaveProvider Provider, string Id)
{
    /// <summary>
    /// The prefix keeps a Steam app id and an Xbox package name that happen to share text from
    /// producing the same key string.
    /// </summary>
    public override string ToString() => Provider == CloudSaveProvider.Xbox
        ? "xbox:" + Id
        : "steam:" + Id;

    // A Steam key needs an all-digit app id. An Xbox key needs a package family name that is
    // usable as a single file name, never a search pattern or a path.
    public static CloudSaveKey? For(string librarySource, string steamAppId, string packageFamilyName)
    {
        // Library source names compare without regard to case, so "steam" and "STEAM" both match.
        if (string.Equals(librarySource, "Steam", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(steamAppId) && steamAppId.All(char.IsDigit))
            return new CloudSaveKey(CloudSaveProvider.Steam, steamAppId);
        // A Steam row never falls through to this branch; a row whose source is neither name gets
        // no key.
        if (string.Equals(librarySource, "Xbox", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(packageFamilyName) &&
            packageFamilyName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            return new CloudSaveKey(CloudSaveProvider.Xbox, packageFamilyName);
        // Null means the row has no cloud save badge, not that its saves are missing.
        return null;
    }
}
