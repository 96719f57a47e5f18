using System.IO;
using Microsoft.Win32;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// The Steam account the Steam client last signed in as, read from its cached
/// <c>loginusers.vdf</c>, to compare against the id a session reported.
/// </summary>
public static class SteamClientAccount
{
    private const string Tag = "[SteamAccount]";

    /// <summary>
    /// Whether the locally logged-in Steam client's account matches
    /// <paramref name="sessionSteamId64"/>, or <c>null</c> when it cannot be
    /// determined (no id given, Steam not installed, <c>loginusers.vdf</c> missing
    /// or no account picked).
    /// </summary>
    /// <param name="sessionSteamId64">The 64-bit Steam id the session reported.</param>
    public static bool? Matches(string? sessionSteamId64)
    {
        if (string.IsNullOrWhiteSpace(sessionSteamId64)) return null;
        var local = ReadMostRecentSteamId();
        // A blank local id is reported as unknown rather than a mismatch.
        if (string.IsNullOrWhiteSpace(local)) return null;
        // Ids are compared as exact strings; no numeric normalisation is applied.
        return string.Equals(local, sessionSteamId64, StringComparison.Ordinal);
    }

    /// <summary>
    /// <see cref="Matches"/> plus a log line with the result.
    /// </summary>
    public static bool? LogMatch(string? sessionSteamId64)
    {
        var match = Matches(sessionSteamId64);
        Logger.Instance.Log(
            $"{Tag} client account match={(!match.HasValue ? "unknown" : match.Value ? "true" : "false")}");
        return match;
    }

    /// <summary>
    /// The picked account's 64-bit id from the Steam install's
    /// <c>config\loginusers.vdf</c> (the <c>SteamPath</c> value under
    /// <c>HKCU\Software\Valve\Steam</c>), or <c>null</c> on any miss.
    /// </summary>
    private static string? ReadMostRecentSteamId()
    {
        try
        {
            string? steamPath = null;
            try
            {
                steamPath = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", false)
                    ?.GetValue("SteamPath") as string;
            }
            catch
            {
                // Registry read is best-effort; a missing hive/value just means
                // the client account cannot be determined.
            }
            if (string.IsNullOrWhiteSpace(steamPath)) return null;
            // SteamPath may be stored with forward slashes, so it is normalised before building
            // the config path.
            var path = Path.Combine(steamPath.Replace('/', '\\'), "config", "loginusers.vdf");
            if (!File.Exists(path)) return null;
            var root = Vdf.Parse(File.ReadAllText(path));
            // Falls back to the root node when the file has no users node.
            var users = root.Node("users") ?? root;
            return SteamLoginUsers.PickAccount(users.Children);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError(
                $"{Tag} could not read loginusers.vdf: {ex.GetType().Name}");
            return null;
        }
    }
}
