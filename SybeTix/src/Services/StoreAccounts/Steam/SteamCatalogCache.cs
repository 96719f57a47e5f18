using System.Collections.Concurrent;
using System.IO;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// On-disk ledger of catalog answers, one JSON file per appid, with an
/// in-memory copy in front of it; a read miss is remembered as <c>null</c>.
/// </summary>
public static class SteamCatalogCache
{
    private const string Tag = "[SteamCatalog]";

    private static readonly ConcurrentDictionary<string, SteamCatalogEntry?> Memory =
        new(StringComparer.Ordinal);


    private static string Dir =>
        Path.Combine(AppPaths.OwnedArtCacheDir, "steam-catalog");

    private static string FileFor(string appId) =>
        Path.Combine(Dir, $"{appId}.json");

    public static void Write(SteamCatalogEntry entry)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var file = FileFor(entry.AppId.ToString());
            var tmp = file + ".tmp";
            // Writing to a temporary file and then moving it replaces the cached answer in one
            // step, so readers never see a half-written file.
            File.WriteAllText(tmp,
                System.Text.Json.JsonSerializer.Serialize(entry));
            File.Move(tmp, file, overwrite: true);
            // Memory is updated only after the move succeeds, so a failed write leaves the
            // previous in-memory state intact.
            Memory[entry.AppId.ToString()] = entry;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"{Tag} cache write failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Whether the in-memory copy already holds an entry for this appid.
    /// </summary>
    public static bool Known(string appId) => Memory.ContainsKey(appId);

    public static SteamCatalogEntry? Read(string appId)
    {
        // A cached null is returned as a hit, so a miss is not retried from disk for the rest of
        // the process unless Write replaces it.
        if (Memory.TryGetValue(appId, out var cached)) return cached;
        SteamCatalogEntry? entry = null;
        try
        {
            var file = FileFor(appId);
            if (File.Exists(file))
                entry = System.Text.Json.JsonSerializer
                    .Deserialize<SteamCatalogEntry>(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            Logger.Instance.Log(
                $"{Tag} cache read failed for {appId}: {ex.GetType().Name}");
        }
        // A read or deserialize failure is remembered as null just like a missing file.
        Memory[appId] = entry;
        return entry;
    }
}
