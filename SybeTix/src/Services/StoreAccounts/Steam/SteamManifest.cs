using System;
using System.IO;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

// The editable values of a manifest — the fields that differ between titles.
public sealed record SteamManifestFields(
    string AppId,
    string Name,
    string InstallDir,
    string LauncherPath,
    string LastOwner,
    string Language);

// Building and recognising appmanifest_*.acf — the pending manifest the handoff
// stages so Steam will adopt a content-less install.
public static class SteamManifest
{
    /// <summary>
    /// The StateFlags value the handoff writes, and the only one IsOursAndPending accepts.
    /// </summary>
    public const int PendingStateFlags = 1026;

    // VDF needs the Windows separators doubled inside a quoted value.
    public static string VdfPath(string path) => (path ?? string.Empty).Replace('/', '\\').Replace("\\", "\\\\");

    public static string Build(SteamManifestFields f, int stateFlags = PendingStateFlags)
    {
        var sb = new StringBuilder();
        // No leading tab on "AppState"; Kv writes only the tab-indented keys.
        void Kv(string k, string v) => sb.Append($"\t\"{k}\"\t\t\"{v}\"\n");
        sb.Append("\"AppState\"\n{\n");
        Kv("appid", f.AppId);
        Kv("Universe", "1");
        Kv("LauncherPath", VdfPath(f.LauncherPath));
        Kv("name", f.Name);
        Kv("StateFlags", stateFlags.ToString());
        Kv("installdir", f.InstallDir);
        Kv("LastUpdated", "0");
        Kv("LastPlayed", "0");
        Kv("SizeOnDisk", "0");
        Kv("StagingSize", "0");
        Kv("buildid", "0");
        // LastOwner is left out entirely when blank rather than written empty.
        if (!string.IsNullOrWhiteSpace(f.LastOwner))
        {
            Kv("LastOwner", f.LastOwner);
        }
        Kv("DownloadType", "1");
        Kv("UpdateResult", "0");
        Kv("BytesDownloaded", "0");
        Kv("BytesStaged", "0");
        Kv("AutoUpdateBehavior", "0");
        Kv("AllowOtherDownloadsWhileRunning", "0");
        Kv("ScheduledAutoUpdate", "0");
        sb.Append("\t\"InstalledDepots\"\n\t{\n\t}\n");
        sb.Append($"\t\"UserConfig\"\n\t{{\n\t\t\"language\"\t\t\"{f.Language}\"\n\t}}\n");
        sb.Append("\t\"MountedConfig\"\n\t{\n\t}\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    public static string FileName(string appId) => "appmanifest_" + appId + ".acf";

    public static string PathIn(string steamAppsPath, string appId) =>
        Path.Combine(steamAppsPath, FileName(appId));

    // Ours AND still pending: only then is it safe to delete — a manifest with
    // a buildid or BytesDownloaded other than 0 has been taken up by Steam.
    public static bool IsOursAndPending(string acfText)
    {
        if (string.IsNullOrWhiteSpace(acfText))
        {
            return false;
        }
        var app = Vdf.Parse(acfText).Node("AppState");
        if (app is null)
        {
            return false;
        }
        // The flags are compared as text, so another spelling of the same number does not count as
        // pending.
        if (app.String("StateFlags") != PendingStateFlags.ToString())
        {
            return false;
        }
        var buildid = app.String("buildid");
        // A missing or empty buildid or BytesDownloaded counts as still pending; only a value
        // other than "0" means Steam has taken the manifest up.
        if (!string.IsNullOrEmpty(buildid) && buildid != "0")
        {
            return false;
        }
        var downloaded = app.String("BytesDownloaded");
        if (!string.IsNullOrEmpty(downloaded) && downloaded != "0")
        {
            return false;
        }
        return true;
    }

    public static string? InstallDirOf(string acfText)
    {
        if (string.IsNullOrWhiteSpace(acfText))
        {
            return null;
        }
        // Null when the text is blank or has no AppState node.
        return Vdf.Parse(acfText).Node("AppState")?.String("installdir");
    }
}
