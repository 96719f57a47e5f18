/*
 * Writes a manifest built by SteamManifest.Build into a steamapps folder and returns its full
 * path, or null when one already exists for the appid or the write fails. Content goes to a
 * sibling temp file that is then moved into place.
 */
using System;
using System.IO;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

public static class SteamManifestFile
{
    private const string Tag = "[SteamInstall]";

    // Writes a pending manifest into Steam's library folder. Atomic (temp +
    // Move) and create-only: an existing file for the appid is never
    // overwritten.
    public static string? Write(string steamAppsPath, SteamManifestFields fields)
    {
        var target = SteamManifest.PathIn(steamAppsPath, fields.AppId);
        if (File.Exists(target))
        {
            Logger.Instance.Log($"{Tag} refused to write a manifest: one already exists for this appid");
            return null;
        }
        var tmp = target + ".zdtmp";
        try
        {
            // UTF8Encoding(false) writes no byte order mark, so the file starts directly with
            // "AppState".
            File.WriteAllText(
                tmp,
                SteamManifest.Build(fields, SteamManifest.PendingStateFlags),
                new UTF8Encoding(false));
            // This Move overload does not overwrite. If the target appears after the check above,
            // it throws, and the catch returns null.
            File.Move(tmp, target);
            return target;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} manifest write failed: {ex.GetType().Name}: {ex.Message}");
            // The cleanup sits in its own try, so a failed delete still leaves the method
            // returning null.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
                // best effort
            }
            return null;
        }
    }
}
