using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SybeTix.Services.Downloads.Epic;

// One installed Epic app: which app it is, the build it holds, and whether the
// launcher's own records (rather than ObdaVel's) are where it was found.
public sealed record EpicInstalledBuild(
    string AppName,
    string Namespace,
    string CatalogItemId,
    string Build,
    bool ByLauncher);

// One app's answer to "has it updated": the build held against the live one.
public sealed record EpicUpdateInfo(
    string AppName,
    string InstalledBuild,
    string LiveBuild,
    bool ByLauncher)
{
    /// <summary>
    /// A blank installed build reads as Unreadable, so it never shows as an update. Any other
    /// difference, such as "1.2" against "1.10", does.
    /// </summary>
    public bool Available => EpicUpdateRules.Compare(InstalledBuild, LiveBuild) == EpicUpdateStatus.UpdateAvailable;
}

public static class EpicUpdateRules
{
    public const string LauncherManifests = "C:\\ProgramData\\Epic\\EpicGamesLauncher\\Data\\Manifests";

    // The public asset list for Windows, Live label, and the same addresses as written to the log.
    public static string AssetListUrl =>
        "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/public/assets/Windows?label=Live";
    public static string AssetListForLog =>
        "launcher-public-service-prod06.ol.epicgames.com/launcher/api/public/assets/Windows";
    public static string LocationForLog =>
        "launcher-public-service-prod06.ol.epicgames.com/launcher/api/public/assets/v2/platform/Windows/.../label/Live";

    // One build id against another, read ORDINALLY and nothing else: "these two readings
    // differ" - never "this one is older".
    public static EpicUpdateStatus Compare(string installed, string live)
    {
        // Installed is checked first, so blank builds on both sides read as Unreadable, not
        // NotInList.
        if (string.IsNullOrWhiteSpace(installed)) return EpicUpdateStatus.Unreadable;
        if (string.IsNullOrWhiteSpace(live))      return EpicUpdateStatus.NotInList;
        // Case and padding count, so "Build-A" against "build-a" reports an update available.
        return string.Equals(installed, live, StringComparison.Ordinal)
            ? EpicUpdateStatus.UpToDate
            : EpicUpdateStatus.UpdateAvailable;
    }

    // Delegates to the download rules' refused list rather than re-listing it.
    public static bool IsExcluded(string appName) => EpicDownloadRules.IsRefusedApp(appName);

    // The asset list itself, as far as this code needs it: {AppName -> buildVersion}, read
    // from an array of objects carrying appName and buildVersion.
    //
    // A body that is not an array is not "an empty list" - it is not this endpoint's shape
    // at all, and that is an error, not a verdict about any item.
    public static Dictionary<string, string> ParseAssetList(byte[] body)
    {
        var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
        // Malformed JSON throws JsonException from Parse and reaches the caller as well.
        if (JsonNode.Parse(body) is not JsonArray rows)
            throw new JsonException("the asset list is not an array");

        // Entries that are not objects, or are null, are skipped without an error.
        foreach (var row in rows.OfType<JsonObject>())
        {
            string appName = row["appName"]?.ToString() ?? "";
            string build   = row["buildVersion"]?.ToString() ?? "";

            // An item with no AppName or no buildVersion cannot be compared and is dropped.
            if (appName.Length == 0 || build.Length == 0) continue;

            // A repeated AppName: last one wins.
            parsed[appName] = build;
        }
        return parsed;
    }

    // The FIRST element's buildVersion, or null when there is none to read.
    public static string? ParseLocationBuild(byte[] body)
    {
        // A missing or non-array "elements", or a body that is JSON null, gives null rather than
        // throwing.
        JsonNode? first = JsonNode.Parse(body)?["elements"] is JsonArray elements
            ? elements.FirstOrDefault() : null;
        string build = first is JsonObject o ? o["buildVersion"]?.ToString() ?? "" : "";
        return build.Length > 0 ? build : null;
    }

    // One app's record read as an installed build.
    public static EpicInstalledBuild? FromRecord(string folder)
    {
        try
        {
            var record = EpicInstalledGames.ReadRecord(folder);
            // A record with a null BuildVersion is still returned, with Build "", which Compare
            // reads as Unreadable.
            return record == null || string.IsNullOrWhiteSpace(record.AppName)
                ? null
                : new EpicInstalledBuild(record.AppName, record.Namespace ?? "",
                                         record.CatalogItemId ?? "",
                                         record.BuildVersion ?? "", ByLauncher: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or JsonException or NotSupportedException)
        {
            // A record that fails to read drops only this app from the check. Other exception
            // types propagate.
            return null;
        }
    }

    // The games the Epic Games Launcher has recorded, from the *.item files in its
    // manifests folder, together with how many files (or the folder itself) would not read.
    public static List<EpicInstalledBuild> ReadLauncherInstalls(string manifestsFolder, out int unreadable)
    {
        unreadable = 0;
        var found = new List<EpicInstalledBuild>();

        string[] files;
        try
        {
            // A missing folder means there are no launcher installs. It is not counted as
            // unreadable.
            if (!Directory.Exists(manifestsFolder)) return found;
            files = Directory.GetFiles(manifestsFolder, "*.item");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be listed counts as one unreadable, whatever it holds.
            unreadable++;
            return found;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string file in files)
        {
            JsonObject? json;
            try { json = JsonNode.Parse(File.ReadAllBytes(file)) as JsonObject; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // The file is skipped and counted as unreadable.
                unreadable++;
                continue;
            }
            // Valid JSON that is not an object, such as an array, also counts as unreadable.
            if (json == null) { unreadable++; continue; }

            var install = LauncherItemIsGame(json);
            // A repeated AppName across *.item files keeps whichever file Directory.GetFiles
            // returned first.
            if (install != null && seen.Add(install.AppName))
                found.Add(install);
        }
        return found;
    }

    // One launcher *.item read as an installed game, or null when it is not one.
    public static EpicInstalledBuild? LauncherItemIsGame(JsonObject json)
    {
        // AppName must exist and be nonempty.
        string appName = json["AppName"]?.ToString() ?? "";
        if (appName.Length == 0) return null;

        // Plugins are not games.
        if (Strings(json["AppCategories"]).Any(c => c == "plugins" || c == "plugins/engine"))
            return null;

        // Anything built against an engine version is not a game.
        if (Strings(json["CompatibleApps"]).Any(a => a.StartsWith("UE_",
                StringComparison.Ordinal)))
            return null;

        // Engine plugins by technical type.
        if ((json["TechnicalType"]?.ToString() ?? "").Contains("plugins/engine",
                StringComparison.Ordinal))
            return null;

        // The shared redistributables package.
        if ((json["DisplayName"]?.ToString() ?? "")
                .Contains("Common Redistributables", StringComparison.Ordinal))
            return null;

        // Content that belongs to a different game.
        string mainGame = json["MainGameAppName"]?.ToString() ?? "";
        // A main game carries its own AppName here, so it is kept.
        if (mainGame.Length > 0 && !string.Equals(mainGame, appName, StringComparison.Ordinal))
            return null;

        // A missing AppVersionString gives Build "", so the app is reported as Unreadable, not
        // skipped.
        return new EpicInstalledBuild(
            appName,
            Namespace: json["CatalogNamespace"]?.ToString() ?? "",
            CatalogItemId: json["CatalogItemId"]?.ToString() ?? "",
            Build: json["AppVersionString"]?.ToString() ?? "",
            ByLauncher: true);
    }

    // One JSON array's elements as strings (a null entry reads as ""); anything that is
    // not an array gives none.
    private static IEnumerable<string> Strings(JsonNode? node) =>
        node is JsonArray a ? a.Select(x => x?.ToString() ?? "") : [];

    // Merge the two sources. First source wins on an AppName found twice.
    public static List<EpicInstalledBuild> Merge(
        IEnumerable<EpicInstalledBuild> obdaVel, IEnumerable<EpicInstalledBuild> launcher)
    {
        var merged = new List<EpicInstalledBuild>();
        var seen   = new HashSet<string>(StringComparer.Ordinal);
        // The ObdaVel records go first, so a game found in both places keeps ObdaVel's build, and
        // ByLauncher stays false.
        foreach (var build in obdaVel.Concat(launcher))
            if (seen.Add(build.AppName)) merged.Add(build);
        return merged;
    }
}

// How many apps a check found in each state.
public readonly record struct EpicUpdateCounts(
    int Checked,
    int UpToDate,
    int UpdateAvailable,
    int NotInList,
    int Unreadable,
    int Excluded);

public sealed class EpicUpdateStore
{
    public static EpicUpdateStore Instance { get; } = new();

    // Per-app Epic check outcomes.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, EpicUpdateInfo>
        _byApp = new(StringComparer.Ordinal);

    public event Action<string>? Changed;

    // The result, but only while it still says an update is available.
    public EpicUpdateInfo? For(string appName)
    {
        EpicUpdateInfo? info;
        // The null check comes first because ConcurrentDictionary throws on a null key. Results
        // that say no update stay stored, but this hides them.
        return appName != null && _byApp.TryGetValue(appName, out info) && info.Available
                   ? info : null;
    }

    internal void Set(EpicUpdateInfo info)
    {
        // A later result replaces the earlier one. Changed fires even when nothing differs.
        _byApp[info.AppName] = info;
        Changed?.Invoke(info.AppName);
    }

    internal void Clear(string appName)
    {
        EpicUpdateInfo? removed;
        // Changed fires only when an entry was actually removed.
        if (_byApp.TryRemove(appName, out removed))
            Changed?.Invoke(appName);
    }
}
