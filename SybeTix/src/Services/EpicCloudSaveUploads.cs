using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>Runtime half of EpicCloudSaveSync: uploads saves after a game launched without the launcher exits, and at app startup. SybeTix calls Register once at startup.</summary>
public static class EpicCloudSaveUploads
{
    private const string Tag = "[EpicCloudSave]";
    /// <summary>
    /// 0 until Register first runs, then 1 for the rest of the process; it is never reset.
    /// </summary>
    private static int _registered;

    /// <summary>
    /// Limited query access is all QueryFullProcessImageName needs.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref uint size);

    /// <summary>Raised on the upload task once a run has ended, with the app name. Lets UI that surfaced the work get it back.</summary>
    public static event Action<string>? Settled;

    /// <summary>Subscribe to game-exit. Idempotent.</summary>
    public static void Register()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and subscribes;
        // concurrent or repeated calls return without adding a second handler.
        if (Interlocked.Exchange(ref _registered, 1) == 1)
            return;
        GameMonitor.Instance.GameExited += OnGameExited;
    }

    private static void OnGameExited(object sender, EventArgs e)
    {
        // CurrentGame is read when the exit event fires; a missing or non-Epic game ends the work
        // here.
        var game = GameMonitor.Instance.CurrentGame;
        if (game == null || !string.Equals(game.LibrarySource, "Epic", StringComparison.OrdinalIgnoreCase))
            return;

        string app = game.gameId ?? string.Empty;
        string title = game.Title ?? app;
        string folder = game.InstallFolder ?? string.Empty;
        bool copy = EpicLaunchRule.IsObdaVelCopy(game.LibrarySource, game.InstalledBy);
        // The upload runs on the thread pool so the exit handler returns at once; RunAsync catches
        // every exception, so the discarded task cannot fault unobserved.
        _ = Task.Run(() => RunAsync(app, title, folder, copy, atStartup: false, CancellationToken.None));
    }

    /// <summary>App-start counterpart: when a catalog copy's last exit never triggered an upload (ZD closed mid-play), sync it now instead.</summary>
    public static async Task CheckAtStartupAsync(CancellationToken ct)
    {
        try
        {
            // Epic-only: the account is reached through the manager, not the concrete type.
            if (!(StoreAccountManager.Get(StoreProvider.Epic) is IEpicLaunchAccount account) || !account.HasStoredLink)
                return;

            var store = new EpicSaveStore(AppPaths.UserDataRoot);
            foreach (var install in EpicInstalledGames.Find(GameScanner.ReadyDriveRoots(), null, null))
            {
                string app = install.Record.AppName;
                // Only plainly named apps with a stored baseline are synced at startup; the rest
                // are skipped.
                if (!EpicCloudSaveRules.IsPlainName(app) || store.ReadBaseline(app) == null)
                    continue;

                var row = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, app);
                // Installs are synced one after another, never in parallel, all under the same
                // token.
                await RunAsync(app, row?.Title ?? app, install.Folder, obdaVelCopy: true, atStartup: true, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} startup upload check failed (non-fatal): {ex.GetType().Name}");
        }
    }

    private static async Task RunAsync(string app, string title, string folder, bool obdaVelCopy, bool atStartup, CancellationToken ct)
    {
        try
        {
            if (!obdaVelCopy)
            {
                Logger.Instance.Log($"{Tag} {app}: launched through Epic's launcher; Epic syncs its saves");
                return;
            }

            // Any process whose image lives under the install folder blocks the upload; the next
            // exit or the next startup tries again.
            string? running = RunningFrom(folder);
            if (running != null)
            {
                Logger.Instance.Log($"{Tag} {app}: {running} still runs from the install folder; nothing uploaded {(atStartup ? "at startup" : "now")}, the next trigger tries again");
                return;
            }

            // Epic-only: the account is reached through the manager, not the concrete type.
            if (!(StoreAccountManager.Get(StoreProvider.Epic) is IEpicLaunchAccount account) || !account.HasStoredLink)
            {
                Logger.Instance.Log($"{Tag} {app}: no Epic account linked; nothing uploaded");
                return;
            }

            // The upload question is wired only for the after-exit run; at startup AskUpload is
            // null.
            var request = RequestFor(app, title, obdaVelCopy, askUpload: atStartup is false);
            var deps = new EpicCloudSaveDeps { Source = new EpicCloudSaveSource(account) };

            // Settled is raised even when the sync throws, and a failing handler is only logged.
            try
            {
                await EpicCloudSaveSync.AfterExitAsync(request, deps, atStartup, ct).ConfigureAwait(false);
            }
            finally
            {
                // Handlers run on the upload task, not the UI thread, so UI subscribers must
                // dispatch themselves.
                try { Settled?.Invoke(app); }
                catch (Exception ex) { Logger.Instance.LogError($"{Tag} {app}: settled handler failed ({ex.GetType().Name})"); }
            }
        }
        catch (Exception ex)
        {
            // Never let an upload problem touch gaming: nothing in a play ending depends on it.
            Logger.Instance.LogError($"{Tag} {app}: upload trigger failed (non-fatal): {ex.GetType().Name}");
        }
    }

    /// <summary>The one place ObdaVel's runtime paths build a sync request, so the launch trigger and the visible re-save cannot drift apart.</summary>
    public static EpicCloudSaveRequest RequestFor(string app, string title, bool obdaVelCopy, bool askUpload = true, Action? working = null, Action? workDone = null, Action? uploading = null)
    {
        // With no owned-game row, the cloud-save, namespace and catalog fields are all null.
        var row = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, app);
        return new EpicCloudSaveRequest
        {
            AppName = app,
            ObdaVelCopy = obdaVelCopy,
            DeclaresCloudSaves = row?.SupportsCloudSaves,
            Namespace = row?.CatalogNamespace,
            CatalogItemId = row?.CatalogItemId,
            DataRoot = AppPaths.UserDataRoot,
            Working = working,
            WorkDone = workDone,
            Uploading = uploading,
            Ask = (question, token) => EpicCloudSavePrompt.AskAsync(title, question, token),
            AskUpload = askUpload
                ? (question, token) => EpicCloudSavePrompt.AskUploadAsync(title, question, token)
                : null,
            Uploaded = () => Toast(title, LocalizationManager.GetString("epic_cloud_save_uploaded") ?? "Save uploaded to the cloud"),
            UploadFailed = reasonKey => Toast(title, string.Format(
                LocalizationManager.GetString("epic_cloud_save_upload_failed") ?? "{0}",
                LocalizationManager.GetString(reasonKey) ?? reasonKey)),
            Log = line => Logger.Instance.Log(line),
        };
    }

    private static void Toast(string title, string body)
    {
        try
        {
            ObdaVel.Notifications.ToastManager.Show(title, body, null, 3500);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} toast not shown ({ex.GetType().Name})");
        }
    }

    /// <summary>Executable name running out of <paramref name="folder"/>, or null. Any such process may still be writing a save.</summary>
    public static string? RunningFrom(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;

        string scope;
        // The trailing separator stops a sibling folder from matching: scope "D:\Games\Foo\" does
        // not prefix "D:\Games\FooBar\x.exe". A path GetFullPath rejects counts as nothing
        // running.
        try { scope = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar; }
        catch (Exception) { return null; }

        foreach (var process in Process.GetProcesses())
        {
            // Each Process is disposed as the loop passes it.
            using (process)
            {
                nint handle = nint.Zero;
                try
                {
                    handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                    // A process that cannot be opened (access denied, already exited) is treated
                    // as not running from the folder.
                    if (handle == nint.Zero)
                        continue;

                    // size goes in as the buffer capacity and comes back as the written length; a
                    // longer image path makes the call fail and the process is skipped.
                    var path = new StringBuilder(1024);
                    uint size = (uint)path.Capacity;
                    if (QueryFullProcessImageName(handle, 0, path, ref size)
                        && path.ToString().StartsWith(scope, StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileName(path.ToString());
                }
                catch (Exception) { }
                finally
                {
                    // Runs on continue and on return too, so every opened handle is closed.
                    if (handle != nint.Zero)
                        CloseHandle(handle);
                }
            }
        }

        return null;
    }
}
