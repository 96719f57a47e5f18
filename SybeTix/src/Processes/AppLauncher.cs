/*
 * Starts a stored app and, on success, records when it was launched. Launch checks the app and its
 * target, then chooses the exe or web path from LaunchKind. The exe path starts a process, and the
 * web path shows a hosting overlay on the WPF UI thread. Only a reported success stamps the launch
 * time, in both the database and the in-memory App. Exceptions from either path are caught in
 * Launch, logged and returned as false.
 */
using System;
using System.Diagnostics;
using System.IO;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;
using BRITEZA.PlatformControl.Managers;


namespace SybeTix.Processes
{
    using App = SybeTix.Models.App;

    /// <summary>
    /// Launches <see cref="App"/> snapshots stored in the user library.
    /// <para>
    /// <b>exe</b> and <b>web</b> are the supported <c>kind</c> values.
    /// </para>
    /// </summary>
    public static class AppLauncher
    {
        /// <summary>
        /// Dispatches to the execution path for <see cref="App.LaunchKind"/>.
        /// </summary>
        /// <remarks>
        /// <para>Failures are logged and reported as <c>false</c>. Side effects depend on kind.</para>
        /// </remarks>
        /// <returns>
        /// <c>true</c> when the kind-specific launch
        /// (for <b>web</b>, after the UI-thread overlay step completed) reported success; otherwise <c>false</c>.
        /// </returns>
        public static bool Launch(App app)
        {
            // Checked first because every later log line reads app.Title and app.Id.
            if (app == null)
            {
                Logger.Instance.LogError("[AppLauncher] Launch called with a null app.");
                return false;
            }

            // Rejecting an empty target here lets both launch paths assume a non-empty
            // LaunchTarget.
            if (string.IsNullOrEmpty(app.LaunchTarget))
            {
                Logger.Instance.LogError($"[AppLauncher] App '{app.Title}' (id={app.Id}) has no LaunchTarget; nothing to launch.");
                return false;
            }

            try
            {
                bool ok;
                // The match is ordinal and case-sensitive, so "EXE" or "Web" falls to the
                // unknown-kind branch.
                switch (app.LaunchKind)
                {
                    case "exe":
                        ok = LaunchExe(app);
                        break;
                    case "web":
                        ok = LaunchWeb(app);
                        break;
                    default:
                        Logger.Instance.LogError($"[AppLauncher] App '{app.Title}' (id={app.Id}) has unknown LaunchKind '{app.LaunchKind}'.");
                        return false;
                }

                // Failed launches and unknown kinds leave LastLaunched unchanged.
                if (ok)
                    StampLaunched(app);

                return ok;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[AppLauncher] Launch failed for '{app.Title}' (id={app.Id}): {ex.Message} StackTrace: {ex.StackTrace}");
                return false;
            }
        }

        private static bool LaunchExe(App app)
        {
            // A shell:AppsFolder target names a packaged app, not a file on disk, so it skips the
            // File.Exists check and goes to explorer.exe as its argument.
            if (app.LaunchTarget.StartsWith("shell:AppsFolder", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = app.LaunchTarget,
                    UseShellExecute = true
                });
                Logger.Instance.Log($"[AppLauncher] Launched UWP app '{app.Title}' (id={app.Id}) → {app.LaunchTarget}");
                return true;
            }

            // For a plain path, a missing file is reported as false instead of letting
            // Process.Start throw.
            if (!File.Exists(app.LaunchTarget))
            {
                Logger.Instance.LogError($"[AppLauncher] Exe not found for '{app.Title}' (id={app.Id}): {app.LaunchTarget}");
                return false;
            }

            // The working directory is the exe's own folder; GetDirectoryName returns null for a
            // root path, which becomes "".
            Process.Start(new ProcessStartInfo(app.LaunchTarget)
            {
                Arguments = app.Arguments ?? "",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(app.LaunchTarget) ?? ""
            });

            Logger.Instance.Log($"[AppLauncher] Launched exe app '{app.Title}' (id={app.Id}) → {app.LaunchTarget}");
            return true;
        }

        private static bool LaunchWeb(App app)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Logger.Instance.LogError($"[AppLauncher] No dispatcher available; cannot open web app '{app.Title}'.");
                return false;
            }

            // CheckAccess is true on the UI thread, so the overlay opens directly. Otherwise
            // Invoke blocks until it opens, so the overlay exists before true is returned.
            if (dispatcher.CheckAccess())
            {
                OpenWebOverlayOnUI(app);
            }
            else
            {
                dispatcher.Invoke(() => OpenWebOverlayOnUI(app));
            }

            Logger.Instance.Log($"[AppLauncher] Opened web app host for '{app.Title}' (id={app.Id}) kind:web");
            return true;
        }

        private static void OpenWebOverlayOnUI(App app)
        {
            var overlay = new WebAppHostOverlay(app, app.LaunchTarget);
            // The overlay is shown before it is pushed onto the navigation stack.
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private static void StampLaunched(App app)
        {
            DatabaseHelper.UpdateAppLastLaunched(app.Id);
            // The database is written first, so if that call throws, the in-memory value keeps its
            // old time.
            app.LastLaunched = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
