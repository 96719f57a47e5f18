/*
 * Defines the record kept beside each installed game and the types that start and stop an Epic
 * download, then finds finished installs on disk. EpicDownloadStop turns a Pause or Cancel call
 * into one cancellation of its token, and its Intent reports whichever of the two was called last.
 * EpicInstalledGames.Find walks each drive's Epic folder and hands each child folder to Read. Read
 * drops a folder that still has a state file or whose record fails Incomplete, and Find also skips
 * app names that the held callback reports. DropLauncherCopies then removes launcher-listed games
 * whose app name matches one of these installs, and EpicInstallPathRule accepts a path only as a
 * direct child of the Epic folder on its own drive.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Read deserializes this record with default JsonSerializer options, so the JSON property names
/// must match these parameter names. Read accepts the record only when FormatVersion equals
/// RecordFormat and the remaining checks in Incomplete pass.
/// </summary>
public sealed record EpicInstallRecord(
    int FormatVersion,
    string AppName,
    string Namespace,
    string CatalogItemId,
    string ManifestAppName,
    string BuildVersion,
    string BuildId,
    string ManifestHash,
    uint ManifestVersion,
    string LaunchExecutable,   // relative to the folder, forward slashes
    string LaunchCommand,
    long InstallSize,
    int FileCount,
    bool? OwnershipTokenRequired,
    IReadOnlyList<string> PrerequisiteIds,
    string PrerequisiteName,
    string PrerequisitePath,
    string PrerequisiteArgs,
    DateTimeOffset InstalledAt,
    string PrerequisitesDoneFor = null);

public interface IEpicRequestFailure
{
    bool IsTransient { get; }

    /// <summary>
    /// This default implementation returns false, so an implementer reports rejected credentials
    /// only by overriding it.
    /// </summary>
    bool CredentialsRejected => false;
}

public sealed class EpicDownloadStop : IDisposable
{
    readonly Action<string> _log;

    public EpicDownloadStop(Action<string> log = null) => _log = log;

    private readonly CancellationTokenSource _cts = new();
    private volatile int _intent; // 0 = Pause, 1 = Cancel
    private Task _callbacks;  // the task CancellationTokenSource.CancelAsync returned

    public CancellationToken Token => _cts.Token;

    public EpicStopIntent Intent => (EpicStopIntent)_intent;

    // The task the token's cancellation callbacks have come to.
    internal Task Callbacks => Volatile.Read(ref _callbacks);

    public void Pause()
    {
        // The intent is written before the token is cancelled, so code that reacts to the
        // cancellation reads this call's intent. A Pause that follows a Cancel still overwrites
        // the intent, even though Stop then returns early.
        _intent = (int)EpicStopIntent.Pause;
        Stop();
    }

    public void Cancel()
    {
        _intent = (int)EpicStopIntent.Cancel;
        Stop();
    }

    // CancelAsync and not Cancel: the callbacks do not run on the stopping caller's stack.
    // It is done once; what CancelAsync returns is kept, and nothing waits on it.
    void Stop()
    {
        // This check only spares repeated calls. Two concurrent callers can both pass it, and the
        // CompareExchange below decides which task is kept.
        if (Volatile.Read(ref _callbacks) is not null) return;
        var task = _cts.CancelAsync();

        // Only the first caller's task is kept.
        if (Interlocked.CompareExchange(ref _callbacks, task, null) is not null) return;

        // Observed, so a registration that throws is logged instead of left unobserved.
        _ = task.ContinueWith(
            t => _log?.Invoke("[EpicDownload] stop: a cancellation callback failed (" +
                              (t.Exception?.Flatten().InnerException?.GetType().Name ?? "unknown") + ")"),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public void Dispose()
    {
        // A source disposed before its callbacks have run races them, so the disposal is put
        // behind the cancellation.
        var pending = Volatile.Read(ref _callbacks);
        // With no stop requested, or with the callbacks already finished, the source is disposed
        // at once. Otherwise disposal waits for the cancellation task, whatever its outcome.
        if (pending is null or { IsCompleted: true }) { _cts.Dispose(); return; }

        _ = pending.ContinueWith(
            _ => _cts.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}

/// <summary>
/// The required members must be set in the object initializer. The other members stay null unless
/// the caller supplies them.
/// </summary>
public sealed class EpicInstallRequest
{
    public required string Namespace { get; init; }
    public required string CatalogItemId { get; init; }
    public required string AppName { get; init; }
    public required string TargetFolder { get; init; }
    public required IEpicAuthorizedRequests Requests { get; init; }
    public Action<EpicDownloadProgress> Progress { get; init; }

    public Func<EpicStopIntent> StopIntent { get; init; }

    public bool? OwnershipTokenRequired { get; init; }
    public Action<string> Log { get; init; }
}

public sealed class EpicDownloadOptions
{
    public HttpMessageHandler Handler { get; init; }
    public Func<string, long> FreeSpace { get; init; }
    public Func<IEnumerable<string>> ForbiddenRoots { get; init; }

    // A test or caller that needs a different concurrency value can set it here.
    public int? MaxParallel { get; init; }
    public long? FarWriteSlack { get; init; }

    internal Action<Action> StateTick { get; init; }
    internal Action<string> StateWriting { get; init; }
    internal Action AfterFirstState { get; init; }

    /// <summary>
    /// Every member is init-only, so an options instance cannot change after it is built. Only the
    /// two timings have defaults; the rest stay null unless they are set.
    /// </summary>
    public TimeSpan StateInterval { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan ChunkTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

// One record per installed game, in the folder it was installed to.
public sealed record EpicDetectedInstall(string Folder, EpicInstallRecord Record)
{
    /// <summary>
    /// The record stores forward slashes, and they are swapped for backslashes here. For example,
    /// folder D:\Games\Foo with executable bin/Game.exe gives D:\Games\Foo\bin\Game.exe.
    /// </summary>
    public string ExecutablePath => Path.Combine(Folder, Record.LaunchExecutable.Replace('/', '\\'));
}

public static class EpicInstalledGames
{
    private const string Tag = "[EpicInstalls]";

    public const string InstalledByObdaVel = "ObdaVel";

    // The only record format this build reads.
    public const int RecordFormat = 1;

    public static List<EpicDetectedInstall> Find(IEnumerable<string> driveRoots, Action<string> log = null, Func<string, bool> held = null)
    {
        var found = new List<EpicDetectedInstall>();

        foreach (var root in driveRoots)
        {
            var epicFolder = EpicInstallFolderRule.RootOn(root);
            string[] children;
            try
            {
                // A drive without the Epic folder is skipped without a log line. Only a folder
                // that cannot be listed is logged.
                if (!Directory.Exists(epicFolder))
                    continue;
                children = Directory.GetDirectories(epicFolder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log?.Invoke($"{Tag} {epicFolder} unreadable ({e.GetType().Name})");
                continue;
            }

            foreach (var folder in children)
            {
                // Read returns null for any child folder that is not a complete install, and it
                // logs its own reason.
                var install = Read(folder, log);
                if (install is null)
                    continue;

                // The held callback runs only after a folder has passed Read, so only valid
                // installs can be held back.
                if (held is not null && held(install.Record.AppName))
                {
                    log?.Invoke($"{Tag} {install.Record.AppName} in {folder} not counted yet: its download is held for the card flush");
                    continue;
                }
                found.Add(install);
            }
        }
        return found;
    }

    public static EpicDetectedInstall Read(string folder, Action<string> log = null)
    {
        try
        {
            var recordPath = EpicInstallFiles.RecordOf(folder);
            // A folder with no record file is skipped without logging, since it is not an install
            // at all.
            if (!File.Exists(recordPath))
                return null;

            // A folder that still has a state file is skipped, even when its record would pass
            // every check.
            if (File.Exists(EpicInstallFiles.StateOf(folder)))
                return null;

            EpicInstallRecord core;
            // A JsonException is caught here so that a malformed record gets its own log line. I/O
            // failures go to the outer catch. A file holding only JSON null deserializes to null,
            // which Incomplete reports as "is empty".
            try { core = JsonSerializer.Deserialize<EpicInstallRecord>(File.ReadAllBytes(recordPath)); }
            catch (JsonException e)
            {
                log?.Invoke($"{Tag} {folder} skipped: install record unreadable ({e.GetType().Name})");
                return null;
            }

            var reason = Incomplete(core, folder);
            if (reason is not null)
            {
                log?.Invoke($"{Tag} {folder} skipped: install record {reason}");
                return null;
            }

            return new EpicDetectedInstall(folder, core);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            log?.Invoke($"{Tag} {folder} skipped: unreadable ({e.GetType().Name})");
            return null;
        }
    }

    // Read but not judged.
    public static EpicInstallRecord ReadRecord(string folder)
    {
        var path = EpicInstallFiles.RecordOf(folder);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<EpicInstallRecord>(File.ReadAllBytes(path))
            : null;
    }

    // Why a record is not one ObdaVel wrote, or null if it is.
    public static string Incomplete(EpicInstallRecord r, string folder)
    {
        // The checks run in order and the first failure is returned. For example, a record with
        // FormatVersion 2 yields "has format 2, not 1" before any file is touched.
        if (r is null)
            return "is empty";

        if (r.FormatVersion != RecordFormat)
            return $"has format {r.FormatVersion}, not {RecordFormat}";

        if (string.IsNullOrWhiteSpace(r.AppName))
            return "has no appName";

        // The executable must pass IsSafeRelativePath before it is combined with the folder in the
        // existence check below.
        if (string.IsNullOrWhiteSpace(r.LaunchExecutable) || !EpicDownloadEngine.IsSafeRelativePath(r.LaunchExecutable))
            return "has no usable executable";

        if (!File.Exists(EpicInstallFiles.ManifestOf(folder)))
            return "has no saved manifest";

        if (!File.Exists(Path.Combine(folder, r.LaunchExecutable.Replace('/', '\\'))))
            return "names an executable that is not there";

        return null;
    }

    // Launcher-listed games whose app name ObdaVel also installed are dropped and reported.
    public static List<T> DropLauncherCopies<T>(
        IEnumerable<T> launcherGames, Func<T, string> appNameOf,
        IEnumerable<EpicDetectedInstall> obdaVel, out List<string> dropped)
    {
        // The comparison is ordinal, so app names that differ only in case are not treated as the
        // same game.
        var ours = new HashSet<string>(obdaVel.Select(z => z.Record.AppName), StringComparer.Ordinal);
        var kept = new List<T>();
        dropped = new List<string>();
        foreach (var g in launcherGames)
        {
            var app = appNameOf(g);
            // A launcher game whose app name is null is always kept.
            if (app is not null && ours.Contains(app)) { dropped.Add(app); continue; }
            kept.Add(g);
        }
        return kept;
    }
}

// A direct child of the Epic folder with a name a manifest may build a path from.
public static class EpicInstallPathRule
{
    public static bool IsInstallFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            // GetFullPath resolves ".." and a trailing separator away before the comparison.
            var canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var drive = Path.GetPathRoot(canonical);
            var parent = Path.GetDirectoryName(canonical);
            // GetDirectoryName returns null for a bare drive root, so a drive itself is never
            // accepted as an install folder.
            if (drive is null || parent is null)
                return false;
            // The parent is compared to the drive's Epic folder without regard to case. The last
            // path segment must also pass IsSafeRelativePath.
            return string.Equals(parent, Path.TrimEndingDirectorySeparator(Path.GetFullPath(EpicInstallFolderRule.RootOn(drive))),
                                 StringComparison.OrdinalIgnoreCase)
                   && EpicDownloadEngine.IsSafeRelativePath(Path.GetFileName(canonical));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
