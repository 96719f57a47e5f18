using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Services.Steam;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// Uninstalls Steam titles without the Steam client's own uninstall
    /// dialog.
    ///
    /// The steps: stop the client, validate, delete the folder and then the
    /// manifest, relaunch, refresh the library. The manifest goes last so a
    /// failed delete leaves Steam believing the game is still there to repair.
    ///
    /// The launch re-validates the AppId resolves to an existing manifest in
    /// a registered library at that moment, requires the folder to sit where
    /// that manifest claims, and refuses a folder that is a reparse point.
    /// </summary>
    public static class SteamUninstallLauncher
    {
        private const string Tag = "[SteamUninstall]";
        /// <summary>
        /// Four refreshes one second apart put about three seconds of waiting after the removal.
        /// </summary>
        private const int RefreshAttempts = 4;
        private static readonly TimeSpan RefreshGap = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Keyed by app id; only the latest refusal for each app is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string>
            LastRefusals = new(StringComparer.Ordinal);

        /// <summary>
        /// The recorded refusal key for an app, or <c>null</c>. The record is
        /// cleared when the next uninstall of that app starts.
        /// </summary>
        public static string? LastRefusalFor(string? appId)
        {
            return !string.IsNullOrWhiteSpace(appId) && LastRefusals.TryGetValue(appId, out var reason)
                ? reason
                : null;
        }

        /// <summary>
        /// Fired with the app id and the refusal key whenever a launch is
        /// refused. Success never fires it.
        /// </summary>
        public static event Action<string, string>? Refused;

        /// <summary>
        /// Replaceable so the refresh loop is testable without opening the
        /// shared database; production re-reads the local library through
        /// the orchestrator.
        /// </summary>
        public static Func<Task>? RefreshLibraryProbe { get; set; }

        /// <summary>
        /// Replaceable for the same reason: production reads the freshly
        /// scanned library for the app's own row.
        /// </summary>
        public static Func<string, bool>? StillInstalledProbe { get; set; }

        /// <summary>
        /// Re-validates the app and performs the removal. Returns false when
        /// the AppId no longer resolves or a running Steam client refuses the
        /// stop budget.
        /// </summary>
        public static async Task<bool> UninstallAsync(string appId, string title)
        {
            // Cleared first, so a stale refusal never outlives a new attempt; a null id clears the
            // empty key.
            LastRefusals.TryRemove(appId ?? string.Empty, out _);

            if (string.IsNullOrWhiteSpace(appId))
                return Refuse(appId, title, "not a steam appid");

            var libraries = await SteamLibraryReader.ReadAsync().ConfigureAwait(false);
            var libraryPaths = new List<string>();
            foreach (var library in libraries)
                libraryPaths.Add(library.SteamAppsPath);

            // The first plan is only for the checks before shutdown; the removal acts on the
            // second.
            var (target, refusal) = BuildPlan(appId, libraryPaths);
            if (target == null)
                return Refuse(appId, title, refusal ?? "no manifest in any registered library");

            // Stopping the client while launched under it would end this process's own host.
            if (SteamClientState.RunningUnderSteam())
                return Refuse(appId, title, "obdavel-under-steam");

            if (SteamClientState.GameRunning(libraryPaths))
                return Refuse(appId, title, "game-running");

            if (SteamClientState.DownloadInFlight(libraryPaths))
                return Refuse(appId, title, "download-in-flight");

            // Records whether this call stopped the client, so every exit after this point starts
            // it again.
            var wasRunning = false;
            if (SteamClientState.ClientRunning())
            {
                var elapsed = await SteamClientState.ShutdownAsync(SteamInstallLauncher.ShutdownBudget)
                    .ConfigureAwait(false);
                // A null elapsed time means the client outlived the budget; nothing on disk has
                // been touched yet.
                if (elapsed == null)
                    return Refuse(appId, title, "shutdown-timeout");

                wasRunning = true;
                Logger.Instance.Log($"{Tag} shutdown took {(int)elapsed.Value.TotalMilliseconds} ms");
            }

            // The filesystem can change while the client shuts down, so the
            // path is derived and checked again against the world as it now
            // stands rather than trusted from the request.
            var (revalidated, refusalAgain) = BuildPlan(appId, libraryPaths);
            // A folder that moved during shutdown is refused rather than followed; the comparison
            // ignores case as Windows paths do.
            if (revalidated == null || !revalidated.FolderPath.Equals(target.FolderPath, StringComparison.OrdinalIgnoreCase))
            {
                if (wasRunning)
                {
                    Restart();
                }
                return Refuse(appId, title, refusalAgain ?? "no manifest in any registered library");
            }

            // Deleting through a reparse point could remove files outside the library.
            if (SteamFolderRemoval.IsLink(revalidated.FolderPath))
            {
                if (wasRunning)
                {
                    Restart();
                }
                return Refuse(appId, title, "folder-is-a-link");
            }

            Logger.Instance.Log(
                $"{Tag} '{title}' removing library={revalidated.LibraryPath} folder={revalidated.FolderPath}");

            // Folder before manifest: if the folder delete fails, the manifest still lets Steam
            // offer a repair.
            if (!DeleteFolder(revalidated.FolderPath, title))
            {
                if (wasRunning)
                {
                    Restart();
                }
                return Refuse(appId, title, "delete-failed");
            }

            if (!DeleteManifest(revalidated.ManifestPath, title))
            {
                if (wasRunning)
                {
                    Restart();
                }
                return Refuse(appId, title, "delete-failed");
            }

            if (wasRunning)
            {
                Restart();
            }

            Logger.Instance.Log($"{Tag} '{title}' removed (appid={appId})");
            // Runs after the client restarts so the rescan sees the library as Steam now reports
            // it.
            await RefreshUntilGoneAsync(appId, title).ConfigureAwait(false);
            return true;
        }

        private static void Restart()
        {
            if (SteamClientState.StartSilent())
                Logger.Instance.Log($"{Tag} client started");
        }

        /// <summary>
        /// The file readers are passed in so the plan logic stays free of direct disk access.
        /// </summary>
        private static (SteamUninstallTarget? Target, string? Reason) BuildPlan(
            string appId, List<string> steamAppsPaths)
        {
            return SteamUninstallPlan.Build(
                appId,
                steamAppsPaths,
                ReadText,
                Directory.Exists,
                ManifestsIn);
        }

        private static string? ReadText(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; the read failure becomes a missing manifest.
                Logger.Instance.LogError($"{Tag} could not read {Path.GetFileName(path)}: {ex.GetType().Name}");
                return null;
            }
        }

        private static IEnumerable<string> ManifestsIn(string steamAppsPath)
        {
            // A missing library folder yields no manifests instead of throwing.
            return !Directory.Exists(steamAppsPath)
                ? new List<string>()
                : new List<string>(Directory.EnumerateFiles(steamAppsPath, "appmanifest_*.acf"));
        }

        private static bool DeleteFolder(string folder, string title)
        {
            var start = Environment.TickCount64;
            var deleteError = SteamFolderRemoval.DeleteTree(folder);
            if (deleteError != null)
            {
                Logger.Instance.LogError($"{Tag} '{title}' could not delete the folder: {deleteError}");
                return false;
            }

            Logger.Instance.Log($"{Tag} folder deleted in {Environment.TickCount64 - start} ms");
            return true;
        }

        private static bool DeleteManifest(string manifest, string title)
        {
            try
            {
                File.Delete(manifest);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} '{title}' could not delete the manifest: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Keeps refreshing while the row outlives a refresh, so the UI card
        /// disappears on its own rather than waiting for the user to come
        /// back. Bounded to a few attempts a second apart.
        /// </summary>
        private static async Task RefreshUntilGoneAsync(string appId, string title)
        {
            for (var attempt = 1; attempt <= RefreshAttempts; attempt++)
            {
                try
                {
                    var probe = RefreshLibraryProbe;
                    // The test hook, when set, fully replaces the orchestrator refresh.
                    if (probe != null) await probe().ConfigureAwait(false);
                    else await GameLibraryOrchestrator.Instance.RefreshLibraryLightAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"{Tag} library refresh failed: {ex.GetType().Name}: {ex.Message}");
                }

                // Refresh failures are logged and the check still runs, so a throwing refresh can
                // still end the loop.
                if (!StillInstalled(appId))
                    return;

                // No wait after the final attempt.
                if (attempt < RefreshAttempts)
                    await Task.Delay(RefreshGap).ConfigureAwait(false);
            }

            Logger.Instance.Log($"{Tag} '{title}' still reads as installed after {RefreshAttempts} refreshes");
        }

        private static bool StillInstalled(string appId)
        {
            var probe = StillInstalledProbe;
            if (probe != null) return probe(appId);
            // A failed database check reads as gone, which ends the refresh loop early.
            try { return DatabaseHelper.InstalledGameExists("Steam", appId); }
            catch { return false; }
        }

        private static bool Refuse(string? appId, string title, string reason)
        {
            Logger.Instance.Log($"{Tag} '{title}' refused: {reason}");
            // Unmapped reasons fall back to the generic failure key.
            var key = SteamUninstallMessage.KeyFor(
                new SteamUninstallOutcome(SteamUninstallBranch.Refused, reason))
                ?? "steam_uninstall_failed";
            // Without an app id the refusal is only logged: nothing is stored and no event fires.
            if (!string.IsNullOrWhiteSpace(appId))
            {
                LastRefusals[appId!] = key;
                Refused?.Invoke(appId!, key);
            }
            return false;
        }
    }
}
