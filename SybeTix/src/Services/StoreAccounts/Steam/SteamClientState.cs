using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Management;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Steam client and library observables behind the install gates.
/// </summary>
public static class SteamClientState
{
    private const string Tag = "[SteamInstall]";
    private const string ProcessName = "steam";

    /// <summary>Cached result of <see cref="RunningUnderSteam"/> — the parent never changes in-session.</summary>
    private static bool? _underSteam;
    /// <summary>
    /// Test seam — replaces the client-process check. Reset to null to restore the real check.
    /// </summary>
    public static Func<bool>? ClientRunningProbe { get; set; }

    /// <summary>
    /// Test seam — replaces the local registry's RunningAppID read.
    /// </summary>
    public static Func<int>? RunningAppIdProbe { get; set; }

    /// <summary>Test seam — replaces the process-image list behind <see cref="GameRunning"/>.</summary>
    public static Func<IEnumerable<string>>? RunningImagesProbe { get; set; }

    /// <summary>Test seam — (parent process name, SteamAppId, SteamGameId).</summary>
    public static Func<(string? parent, string? appId, string? gameId)>? UnderSteamFactsProbe { get; set; }

    /// <summary>
    /// True when ObdaVel itself runs as a child of the Steam client (Steam Input / Big Picture). Read
    /// once and cached.
    /// </summary>
    public static bool RunningUnderSteam()
    {
        // A cached false is reused too, so a session that started outside Steam keeps answering
        // false.
        if (_underSteam is { } known)
        {
            return known;
        }
        // Under the probe none of the real sources is read; the probe supplies all three facts.
        string? parent = null, appId = null, gameId = null;
        if (UnderSteamFactsProbe is { } probe)
        {
            (parent, appId, gameId) = probe();
        }
        else
        {
            appId = Environment.GetEnvironmentVariable("SteamAppId");
            gameId = Environment.GetEnvironmentVariable("SteamGameId");
            // Best-effort: a WMI hiccup yields no parent name — the game-id / app-id facts still count.
            parent = ParentProcessName();
        }
        // The cache is set whatever the answer, so the WMI query and the environment reads happen
        // at most once per session.
        bool result = SteamInstallDecision.RunningUnderSteam(parent, appId, gameId);
        _underSteam = result;
        if (result)
        {
            Logger.Instance.Log($"{Tag} ObdaVel is running under Steam; installs use the protocol branch");
        }
        return result;
    }

    /// <summary>The parent process's name, or null when it cannot be read.</summary>
    private static string? ParentProcessName()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {Environment.ProcessId}");
            // The query filters on this process's id, so the loop yields at most one row and
            // returns on it.
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                int parentId = Convert.ToInt32(((ManagementObject)obj)["ParentProcessId"]);
                // A zero or negative parent id names no process, so there is nothing to look up.
                if (parentId <= 0)
                {
                    return null;
                }
                // Throws if the parent has already exited; the catch turns that into null.
                using var parent = Process.GetProcessById(parentId);
                return parent.ProcessName;
            }
        }
        catch
        {
            // Best-effort, as documented — a vanished parent or a WMI hiccup means "we cannot tell".
        }
        return null;
    }

    /// <summary>Whether the Steam client process is up.</summary>
    public static bool ClientRunning()
    {
        if (ClientRunningProbe is not null)
        {
            return ClientRunningProbe();
        }
        // Matches by process name only, so any process called steam counts as the client.
        return Process.GetProcessesByName(ProcessName).Length > 0;
    }

    /// <summary>The client executable named by the registry, or null when the registry names none.</summary>
    public static string? SteamExe()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", writable: false);
            // SteamExe wins over SteamPath; forward slashes are turned into backslashes so the
            // path works with the Windows path APIs.
            string? exe = key?.GetValue("SteamExe") as string;
            if (!string.IsNullOrEmpty(exe))
            {
                return exe.Replace('/', '\\');
            }
            string? path = key?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(path))
            {
                // Only SteamPath is set: the executable is assumed to sit directly in that folder
                // as steam.exe.
                return Path.Combine(path.Replace('/', '\\'), "steam.exe");
            }
        }
        catch
        {
            // Best-effort, as documented — null is the answer when the registry is unreadable.
        }
        return null;
    }

    /// <summary>
    /// The Steam root folder, or null when the registry names none.
    /// </summary>
    public static string? SteamPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", writable: false);
            string? raw = key?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(raw))
            {
                // Here the order is the reverse of SteamExe: SteamPath first, and SteamExe's
                // folder only as the fallback.
                return SteamUserData.ResolveRoot(raw, "C:\\Program Files (x86)\\Steam");
            }
            string? exe = key?.GetValue("SteamExe") as string;
            if (!string.IsNullOrEmpty(exe))
            {
                return Path.GetDirectoryName(exe.Replace('/', '\\'));
            }
        }
        catch
        {
            // Best-effort, as documented — null is the answer when the registry is unreadable.
        }
        return null;
    }

    /// <summary>The client UI language, English when unset.</summary>
    public static string Language()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", writable: false);
            if (key?.GetValue("Language") is string language && language.Length > 0)
            {
                // Lowercased, so a stored "English" and "english" come back as the same value.
                return language.ToLowerInvariant();
            }
        }
        catch
        {
            // Best-effort, as documented — english is the answer when the registry is unreadable.
        }
        return "english";
    }

    /// <summary>
    /// Whether a game is running: the client's <c>RunningAppID</c>, a per-app <c>Running</c> mark, or a
    /// live process whose image lives under one of these libraries' common folders.
    /// </summary>
    public static bool GameRunning(IEnumerable<string> steamAppsPaths)
    {
        try
        {
            // A missing key or value reads as 0, which means no running game.
            int runningAppId = RunningAppIdProbe is not null
                ? RunningAppIdProbe()
                : Convert.ToInt32(Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", writable: false)
                    ?.GetValue("RunningAppID") ?? 0);
            if (runningAppId != 0)
            {
                return true;
            }
        }
        catch
        {
            // Best-effort, as documented — fall through to the other two witnesses.
        }

        // Per-app Running marks. Not consulted under a probe (tests drive RunningAppID alone).
        if (RunningAppIdProbe is null)
        {
            try
            {
                using RegistryKey? apps = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\Apps", writable: false);
                foreach (string name in apps?.GetSubKeyNames() ?? [])
                {
                    try
                    {
                        object? value = apps!.OpenSubKey(name, writable: false)?.GetValue("Running");
                        if (value is not null && Convert.ToInt32(value) != 0)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // Best-effort per key.
                    }
                }
            }
            catch
            {
                // Best-effort, as documented — without the marks the process witness may still answer.
            }
        }

        // The trailing separator keeps a sibling such as "commonX" from matching the "common"
        // prefix.
        List<string> roots = steamAppsPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.Combine(p, "common") + Path.DirectorySeparatorChar)
            .ToList();
        // With no usable library there is nothing to compare against, so the process walk is
        // skipped entirely.
        if (roots.Count == 0)
        {
            return false;
        }
        foreach (string image in RunningImages())
        {
            foreach (string root in roots)
            {
                if (image.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The whole-machine process-image list behind <see cref="GameRunning"/>.</summary>
    private static IEnumerable<string> RunningImages()
    {
        if (RunningImagesProbe is { } probe)
        {
            return probe();
        }

        var images = new List<string>();
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                // Reading MainModule can throw for elevated or exiting processes; those are
                // skipped, not fatal.
                string? file = process.MainModule?.FileName;
                if (!string.IsNullOrEmpty(file))
                {
                    images.Add(file);
                }
            }
            catch
            {
                // Best-effort, as documented — processes whose image cannot be read are skipped.
            }
        }
        return images;
    }

    /// <summary>
    /// Whether any of these libraries has a game mid-download — files under <c>downloading</c>, or an
    /// app manifest with an update under way that has bytes landed but is not complete.
    /// </summary>
    public static bool DownloadInFlight(IEnumerable<string> steamAppsPaths)
    {
        // Any set bit in this mask counts as an update under way; the byte counts below then
        // decide.
        const int UpdateFlags = 0x500;
        foreach (string steamApps in steamAppsPaths)
        {
            if (string.IsNullOrWhiteSpace(steamApps))
            {
                continue;
            }
            try
            {
                string downloading = Path.Combine(steamApps, "downloading");
                if (Directory.Exists(downloading))
                {
                    foreach (string appDir in Directory.EnumerateDirectories(downloading))
                    {
                        // An empty app folder under downloading does not count; at least one file
                        // anywhere below it must exist.
                        if (Directory.EnumerateFiles(appDir, "*", SearchOption.AllDirectories).Any())
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Best-effort, as documented — fall through to the manifest witness.
            }
            try
            {
                if (!Directory.Exists(steamApps))
                {
                    continue;
                }
                foreach (string acf in Directory.EnumerateFiles(steamApps, "appmanifest_*.acf"))
                {
                    string text;
                    try { text = File.ReadAllText(acf); }
                    catch { continue; }
                    // A manifest with no AppState or a StateFlags that is not a number is skipped,
                    // not treated as a download.
                    VdfNode? state = Vdf.Parse(text).Node("AppState");
                    if (state is null || !int.TryParse(state.String("StateFlags"), out int flags))
                    {
                        continue;
                    }
                    if ((flags & UpdateFlags) != 0)
                    {
                        // Bytes must have landed, and the download must not be complete.
                        long.TryParse(state.String("BytesDownloaded"), out long downloaded);
                        _ = long.TryParse(state.String("BytesToDownload"), out long total);
                        // A missing or zero BytesToDownload counts as unknown, so any landed bytes
                        // mean in flight; for example 500 of 1000 counts, 1000 of 1000 does not.
                        if (downloaded > 0 && (total == 0 || downloaded < total))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Best-effort, as documented — an unreadable library is no evidence of a download here.
            }
        }
        return false;
    }

    /// <summary>
    /// Asks Steam to shut down and waits. Zero when the client was not running; null when steam.exe is
    /// missing, the command cannot be run, or the client is still up when the timeout passes.
    /// </summary>
    public static async Task<TimeSpan?> ShutdownAsync(TimeSpan timeout)
    {
        // The executable is checked before the running state, so a missing steam.exe returns null
        // even when the client is not running.
        string? steamExe = SteamExe();
        if (steamExe is null || !File.Exists(steamExe))
        {
            Logger.Instance.Log($"{Tag} no steam.exe in the registry");
            return null;
        }
        if (!ClientRunning())
        {
            return TimeSpan.Zero;
        }
        // The clock starts before the -shutdown launch, so the elapsed time it returns includes
        // launching the command.
        var clock = Stopwatch.StartNew();
        try
        {
            Process.Start(new ProcessStartInfo(steamExe, "-shutdown") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not run -shutdown: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        // Polls every 250 ms, so the returned time overshoots the real exit by up to that much,
        // and the loop may end up to 250 ms after the timeout.
        while (clock.Elapsed < timeout)
        {
            if (!ClientRunning())
            {
                return clock.Elapsed;
            }
            await Task.Delay(250).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Starts the client with <c>-silent</c>.</summary>
    public static bool StartSilent()
    {
        string? steamExe = SteamExe();
        if (steamExe is null || !File.Exists(steamExe))
        {
            return false;
        }
        try
        {
            // True only means the process was launched, not that the client came up.
            Process.Start(new ProcessStartInfo(steamExe, "-silent") { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not start the client: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
