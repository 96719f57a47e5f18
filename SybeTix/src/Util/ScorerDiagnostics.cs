/*
 * Logs, once per process and stage, why a running process that looks like the launched game was
 * offered or excluded. Sweep walks every running process and keeps only plausible ones: an
 * install-path prefix, a nonzero frame statistic, or a visible window title sharing a
 * non-stop-word with the game name. It then applies the window, snapshot and starting-pid checks
 * in order and logs the first one that drops the process. NotePreExistingAttach logs attach
 * exclusions separately. BeginSession resets the shared dedupe set, sweep timer and banner flag,
 * and ShouldSweep throttles sweeps while no game is found.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SybeTix.Util;

internal static class ScorerDiagnostics
{
    /// <summary>
    /// Read by ShouldSweep and NotePreExistingAttach; Sweep itself does not check it.
    /// </summary>
    public static bool Enabled = true;

    private static readonly TimeSpan SweepEvery = TimeSpan.FromSeconds(10);
    private static readonly object _lock = new();
    /// <summary>
    /// Dedupe key: a pid is logged at most once per stage name until BeginSession clears it, so
    /// both pre_launch_snapshot reasons share one key and only the first one to fire appears.
    /// </summary>
    private static readonly HashSet<(int Pid, string Stage)> _reported = new();
    /// <summary>
    /// MinValue makes the first ShouldSweep after BeginSession fire immediately.
    /// </summary>
    private static DateTime _lastSweepUtc = DateTime.MinValue;
    private static bool _accessLogged;

    /// <summary>
    /// Filler words ignored by TitleMatches, so a game named "Lord of Rings" is not matched by a
    /// window titled "Map of Town" through "of".
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "of", "and", "a", "an", "in", "on", "to", "with", "at", "by", "for"
    };

    /// <summary>
    /// Result of Probe: when Ok is false, Error carries the OpenProcess error; Path and Pfn are
    /// null whenever their query did not succeed.
    /// </summary>
    private readonly record struct Limited(bool Ok, int Error, string Path, string Pfn);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr hProcess, uint flags, StringBuilder exeName, ref uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(IntPtr hProcess, ref uint length, StringBuilder packageFamilyName);

    /// <summary>
    /// Clears all shared state under the lock, so a new launch logs each pid/stage pair again,
    /// sweeps at once and prints the banner again.
    /// </summary>
    public static void BeginSession()
    {
        lock (_lock)
        {
            _reported.Clear();
            _lastSweepUtc = DateTime.MinValue;
            _accessLogged = false;
        }
    }

    /// <summary>
    /// Stamps the time inside the lock, so concurrent callers cannot both get true; e.g. last sweep
    /// at 0 s: a call at 9 s returns false, one at 10 s returns true and moves the stamp to 10 s.
    /// </summary>
    public static bool ShouldSweep(bool foundGame)
    {
        if (!Enabled || foundGame)
            return false;

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (now - _lastSweepUtc < SweepEvery)
                return false;
            _lastSweepUtc = now;
            return true;
        }
    }

    /// <summary>
    /// Splits both strings on spaces and lowercases them, then returns true if any non-stop-word of
    /// the game name appears as a whole title word; "Star Harbor" matches "Star Harbor Launcher",
    /// but punctuation stays attached, so "Harbor:" does not equal "harbor".
    /// </summary>
    private static bool TitleMatches(string title, string gameName)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(gameName))
            return false;

        var titleWords = new HashSet<string>(
            title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()));
        return gameName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.ToLowerInvariant())
            .Any(w => !StopWords.Contains(w) && titleWords.Contains(w));
    }

    /// <summary>
    /// Logs a pre_existing_attach exclusion when the game is already found, when HasExited is true,
    /// or when reading HasExited throws (recorded as exited, with its error code); nothing is
    /// logged for a live process, and every exception is swallowed.
    /// </summary>
    public static void NotePreExistingAttach(Process p, bool foundGame)
    {
        if (!Enabled)
            return;
        try
        {
            string reason = null;
            string win32 = "n/a";
            if (foundGame)
            {
                reason = "foundGame=True";
            }
            else
            {
                try
                {
                    if (p.HasExited)
                        reason = "HasExited=True";
                }
                catch (Exception ex)
                {
                    reason = $"HasExited:{ex.GetType().Name}(read_as_exited)";
                    win32 = Win32Of(ex);
                }
            }

            if (reason != null)
                Excluded(p.Id, NameOf(p), "pre_existing_attach", reason, win32, by: "pre_existing");
        }
        catch
        {
        }
    }

    public static void Sweep(
        IReadOnlyList<Process> offered,
        Process[] snapshot,
        int startingPid,
        bool findGameWindow,
        string gameName,
        IReadOnlyCollection<string> installRoots)
    {
        try
        {
            // Banner first, so the log states which access each stage uses before any evidence
            // lines.
            LogAccessOnce();

            // Reading Id of an exited process can throw; such entries are simply left out of the
            // set.
            var offeredIds = new HashSet<int>();
            foreach (var o in offered)
            {
                try { offeredIds.Add(o.Id); } catch { }
            }

            var snapshotIds = new HashSet<int>();
            // A null snapshot leaves the set empty, so no pid is treated as present before launch.
            if (snapshot != null)
            {
                foreach (var s in snapshot)
                {
                    try { snapshotIds.Add(s.Id); } catch { }
                }
            }

            // Both lookups run once per sweep, not per process, and each yields an empty
            // collection if its source fails.
            var pidsWithFrames = FramePids();
            var windowTitles = VisibleWindowTitles();
            int ownPid = Environment.ProcessId;

            // Each Process from GetProcesses is disposed in finally, including the ones skipped by
            // continue.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    int pid;
                    try { pid = p.Id; } catch { continue; }

                    // Skips pids of 4 and below and this process itself.
                    if (pid <= 4 || pid == ownPid)
                        continue;

                    // One cheap limited-privilege query per PID feeds every
                    // evidence line.
                    var limited = Probe(pid);
                    // A null path from a failed probe makes Under return false, so path evidence
                    // simply drops out.
                    bool pathMatch = installRoots.Any(r => Under(limited.Path, r));
                    bool frameMatch = pidsWithFrames.Contains(pid);
                    bool titleMatch = windowTitles.TryGetValue(pid, out var titles)
                        && titles.Any(t => TitleMatches(t, gameName));
                    // Processes with no evidence of any kind produce no log line.
                    if (!pathMatch && !frameMatch && !titleMatch)
                        continue;

                    // Lists only the kinds that matched, e.g. title and path → "title|path".
                    string by = string.Join("|",
                        new[] { titleMatch ? "title" : null, frameMatch ? "frames" : null, pathMatch ? "path" : null}
                            .Where(x => x != null));
                    string name = NameOf(p);

                    // Offered processes skip the remaining checks: they log as offered when the
                    // window search is on, otherwise as a scorer_gate exclusion.
                    if (offeredIds.Contains(pid))
                    {
                        if (findGameWindow)
                            Offered(pid, name, by);
                        else
                            Excluded(pid, name, "scorer_gate", "findGameWindow=False", "n/a", by, limited);
                        continue;
                    }

                    // Gate order: window filter, then snapshot, then the
                    // starting-process identity.
                    IntPtr handle;
                    string title;
                    try
                    {
                        // Either read can throw; the exception type and its code become the
                        // window_filter reason.
                        handle = p.MainWindowHandle;
                        title = p.MainWindowTitle;
                    }
                    catch (Exception ex)
                    {
                        Excluded(pid, name, "window_filter", ex.GetType().Name, Win32Of(ex), by, limited);
                        continue;
                    }

                    // First failing check wins through the else-if chain; a process that passes
                    // all four is not logged.
                    if (handle == IntPtr.Zero)
                        Excluded(pid, name, "window_filter", "MainWindowHandle=0", "n/a", by, limited);
                    else if (string.IsNullOrWhiteSpace(title))
                        Excluded(pid, name, "window_filter", "MainWindowTitle=blank", "n/a", by, limited);
                    else if (snapshotIds.Contains(pid))
                        Excluded(pid, name, "pre_launch_snapshot", "present_before_launch", "n/a", by, limited);
                    else if (pid == startingPid)
                        Excluded(pid, name, "pre_launch_snapshot", "starting_process", "n/a", by, limited);
                }
                catch
                {
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch
        {
        }
    }

    private static void Offered(int pid, string name, string by)
    {
        if (!FirstTime(pid, "offered"))
            return;
        Logger.Instance.Log($"[ScorerDiag] offered pid:{pid} name:{name} plausibleBy:{by}");
    }

    /// <summary>
    /// Checks the dedupe set before probing, so a repeat costs no OpenProcess call; a caller's
    /// probe is reused when given, and limitedErr is filled only when the probe failed.
    /// </summary>
    private static void Excluded(int pid, string name, string stage, string reason, string win32, string by, Limited? probed = null)
    {
        if (!FirstTime(pid, stage))
            return;

        var limited = probed ?? Probe(pid);
        Logger.Instance.Log(
            $"[ScorerDiag] excluded pid:{pid} name:{name} stage:{stage} reason:{reason} win32:{win32} " +
            $"limitedQueryOk:{limited.Ok} limitedPath:{limited.Path ?? "n/a"} pfn:{limited.Pfn ?? "n/a"} " +
            $"limitedErr:{(limited.Ok ? "n/a" : limited.Error.ToString())} plausibleBy:{by}");
    }

    /// <summary>
    /// HashSet.Add returns false on a repeat, making check-and-mark one step under the lock.
    /// </summary>
    private static bool FirstTime(int pid, string stage)
    {
        lock (_lock)
            return _reported.Add((pid, stage));
    }

    /// <summary>
    /// The flag flips under the lock but the log call runs outside it, so logging never holds
    /// _lock.
    /// </summary>
    private static void LogAccessOnce()
    {
        lock (_lock)
        {
            if (_accessLogged)
                return;
            _accessLogged = true;
        }

        Logger.Instance.Log(
            "[ScorerDiag] access per stage: " +
            "window_filter=Process.MainWindowHandle+MainWindowTitle (window enumeration, no process handle); " +
            "pre_launch_snapshot=pid compare (no access); " +
            "pre_existing_identity=Process.MainModule (PROCESS_QUERY_INFORMATION|PROCESS_VM_READ, failure swallowed) + GetPackageFamilyName (PROCESS_QUERY_LIMITED_INFORMATION); " +
            "pre_existing_attach=Process.HasExited (PROCESS_QUERY_LIMITED_INFORMATION|SYNCHRONIZE, a throw reads as exited); " +
            "child_walk=WMI Win32_Process + Process.GetProcessById + WorkingSet64 (no process handle); " +
            "scorer=Process.MainWindowHandle, ProcessName, MainWindowTitle, WorkingSet64 (no process handle); " +
            "this probe=PROCESS_QUERY_LIMITED_INFORMATION only (QueryFullProcessImageName, GetPackageFamilyName)");
    }

    private static string NameOf(Process p)
    {
        try { return p.ProcessName; } catch { return "?"; }
    }

    /// <summary>
    /// A Win32Exception gives its native code in decimal; anything else gives its HResult as eight
    /// hex digits, e.g. -2147467259 prints as 0x80004005.
    /// </summary>
    private static string Win32Of(Exception ex)
    {
        return ex is System.ComponentModel.Win32Exception w32
            ? w32.NativeErrorCode.ToString()
            : $"0x{ex.HResult:X8}";
    }

    /// <summary>
    /// Appends one backslash to the trimmed root so "D:\Games\" matches "D:\Games\X\x.exe" but not
    /// "D:\GamesOld\x.exe"; a bare drive root such as "C:\" is length 3 and never matches.
    /// </summary>
    private static bool Under(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrWhiteSpace(root))
            return false;
        string r = root.TrimEnd('\\', '/') + "\\";
        return r.Length > 3 && path.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects pids from the hookable-app list with any nonzero frame statistic, skipping pid 0;
    /// any failure returns whatever was gathered so far.
    /// </summary>
    private static HashSet<int> FramePids()
    {
        var pids = new HashSet<int>();
        try
        {
            var apps = BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.GetHookableApps();
            if (apps != null)
            {
                foreach (var a in apps)
                {
                    if (a.ProcessId == 0)
                        continue;
                    if (a.StatFrameTimeBufFramerate > 0 || a.InstantaneousFrames > 0 ||
                        a.InstantaneousFrameTime.Ticks > 0)
                    {
                        pids.Add(a.ProcessId);
                    }
                }
            }
        }
        catch
        {
        }
        return pids;
    }

    // Titles of all visible top-level windows, grouped by owning pid.
    private static Dictionary<int, List<string>> VisibleWindowTitles()
    {
        // The EnumWindows callback returns true in every case to keep enumerating; it skips
        // invisible windows, untitled windows and those whose owner cannot be resolved, and titles
        // are cut to fit the 512-character buffer.
        var map = new Dictionary<int, List<string>>();
        try
        {
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd))
                    return true;

                var sb = new StringBuilder(512);
                if (GetWindowText(hWnd, sb, sb.Capacity) <= 0)
                    return true;

                if (GetWindowThreadProcessId(hWnd, out uint procId) == 0)
                    return true;

                if (!map.TryGetValue((int)procId, out var list))
                    map[(int)procId] = list = new List<string>();
                list.Add(sb.ToString());
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
        }
        return map;
    }

    /// <summary>
    /// Opens one handle, reads the image path and the package family name, and closes the handle in
    /// finally; if the open fails it returns the error code, and there is no handle to close.
    /// </summary>
    private static Limited Probe(int pid)
    {
        // QUERY_LIMITED_INFORMATION only: works on PPL/WindowsApp processes an
        // elevated launcher may hold, which Process.MainModule cannot reach.
        IntPtr handle = OpenProcess(0x1000, false, pid);
        if (handle == IntPtr.Zero)
            return new Limited(false, Marshal.GetLastWin32Error(), null, null);

        try
        {
            string path = null;
            var pathBuf = new StringBuilder(1024);
            // In/out: buffer capacity going in, characters written coming out.
            uint pathLen = (uint)pathBuf.Capacity;
            if (QueryFullProcessImageName(handle, 0, pathBuf, ref pathLen))
                path = pathBuf.ToString();

            string pfn = null;
            uint pfnLen = 0;
            // Two-call sizing: the first call with a null buffer asks for the needed length, and
            // any other result leaves pfn null.
            if (GetPackageFamilyName(handle, ref pfnLen, null) == 122 /* ERROR_INSUFFICIENT_BUFFER */
                && pfnLen > 0)
            {
                var pfnBuf = new StringBuilder((int)pfnLen);
                if (GetPackageFamilyName(handle, ref pfnLen, pfnBuf) == 0)
                    pfn = pfnBuf.ToString();
            }

            return new Limited(true, 0, path, pfn);
        }
        catch
        {
            return new Limited(true, 0, null, null);
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
