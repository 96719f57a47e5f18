using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>The runner's answer: whether the game is launched (false only when the operator cancelled), and whether the prerequisite
/// asked for a restart.</summary>
public readonly record struct EpicPrerequisiteResult(bool Proceed, bool RestartNeeded);

/// <summary>The caller's side: which install, how to ask the operator after a failed attempt, and where to log.</summary>
public sealed class EpicPrerequisiteRequest
{
    public required string Folder { get; init; }

    /// <summary>The game's catalog name - names the game in every log line.</summary>
    public required string AppName { get; init; }

    /// <summary>Whether the folder is ObdaVel's own copy of the title. False stops the runner at once: Epic's launcher installs these
    /// prerequisites itself.</summary>
    public required bool ObdaVelCopy { get; init; }

    /// <summary>Called right before the installer is started.</summary>
    public Action? Running { get; init; }

    /// <summary>Asks the operator after a failed attempt: retry, play anyway, or cancel. Receives the outcome and the exit code or
    /// Win32 error, if any.</summary>
    public required Func<EpicPrerequisiteOutcome, int?, CancellationToken, Task<EpicPrerequisiteChoice>> Ask { get; init; }

    /// <summary>Receives one tagged line per step ("[EpicPrereq] {appName}: ..."); null in tests.</summary>
    public Action<string>? Log { get; init; }
}

/// <summary>
/// The runner's replaceable dependencies: the registry, the elevated process start, and the installer's file version.
/// </summary>
public sealed class EpicPrerequisiteDeps
{
    /// <summary>The installer's version from its file-version resource; null when the resource is absent (all zero) or unreadable.</summary>
    public static Version? ReadFileVersion(string path)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(path);
            return v.FileMajorPart == 0 && v.FileMinorPart == 0 && v.FileBuildPart == 0 && v.FilePrivatePart == 0 ? null : new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public IVcRuntimeRegistry Registry { get; init; } = new WindowsVcRuntimeRegistry();
    public IElevatedProcess Process { get; init; } = new ElevatedProcess();
    public Func<string, Version?> FileVersion { get; init; } = ReadFileVersion;
}

/// <summary>
/// Epic's redistributable-prerequisite step: reads the install record, decides through <see cref="EpicPrerequisiteRules.Decide"/>,
/// and when the installer must run, verifies it against the saved manifest while holding it open and starts it elevated. After a
/// failed attempt the operator is asked; a retry runs it again, and only a success is recorded in the install record.
/// Every step logs a tagged line.
/// </summary>
public static class EpicPrerequisiteRunner
{
    private const string Tag = "[EpicPrereq]";

    public static async Task<EpicPrerequisiteResult> EnsureAsync(EpicPrerequisiteRequest req, EpicPrerequisiteDeps deps, CancellationToken ct)
    {
        // This is a no-op when the request has no logger.
        void Log(string line) => req.Log?.Invoke($"{Tag} {req.AppName}: {line}");

        EpicInstallRecord? record = null;
        // Only ObdaVel's own copy has its record read. For any other copy the record stays null
        // and Decide returns LauncherInstall without using it.
        if (req.ObdaVelCopy)
        {
            try { record = EpicInstalledGames.ReadRecord(req.Folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // An unreadable record never blocks play: the game launches with the prerequisites
                // unchecked.
                Log($"install record unreadable ({ex.GetType().Name}); prerequisites not checked");
                return new EpicPrerequisiteResult(true, false);
            }
        }
        var ids = record is null ? "" : string.Join(", ", record.PrerequisiteIds ?? []);
        // The shown file name serves only the log lines, and '/' is turned into '\' so that
        // GetFileName also splits recorded forward-slash paths.
        var file = record is null ? "" : Path.GetFileName((record.PrerequisitePath ?? "").Replace('/', '\\'));
        // This is resolved before Decide, so the version delegate can read the file's version from
        // it.
        var installer = record is null ? null : EpicPrerequisiteRules.ResolveInstaller(req.Folder, record.PrerequisitePath);
        VcRuntimeVersion? reg = default;
        Version? have = null;
        // This is set only when Decide reaches the registry comparison, which happens only for the
        // VC++ x64 redistributable not already recorded as done. Otherwise versionDetail stays
        // empty.
        var compared = false;
        // Both delegates run together, because the arguments are evaluated before RegistryCovers.
        // The installer's version is read even when the registry gives null.
        var step = EpicPrerequisiteRules.Decide(req.ObdaVelCopy, record, () => { compared = true; return reg = deps.Registry.ReadX64(); },
            () => have = installer is not null && File.Exists(installer) ? deps.FileVersion(installer) : null);
        var versionDetail = compared
            ? $"; runtime {(reg is { } r ? $"{(r.Installed ? "installed" : "not installed")} {r.Version}" : "not in the registry")}, installer " +
              (have?.ToString() ?? "version unreadable")
            : "";
        switch (step)
        {
            case EpicPrerequisiteStep.LauncherInstall:
                Log("installed by Epic's launcher; Epic runs its prerequisites");
                return new EpicPrerequisiteResult(true, false);
            case EpicPrerequisiteStep.None:
                return new EpicPrerequisiteResult(true, false);
            case EpicPrerequisiteStep.AlreadyDone:
                Log($"prerequisites [{ids}] ({file}) already installed from ObdaVel");
                return new EpicPrerequisiteResult(true, false);
            case EpicPrerequisiteStep.SatisfiedByRegistry:
                Log($"prerequisites [{ids}] ({file}) satisfied{versionDetail}; nothing started");
                return new EpicPrerequisiteResult(true, false);
            // The record is non-null here: Run is only reached after Decide has seen a record with
            // a prerequisite path.
            default:    // Run
                Log($"prerequisites [{ids}] ({file}) to run{versionDetail}");
                // repeats until success or until the operator plays anyway or cancels
                for (; ; )
                {
                    // Cancellation is checked before every attempt, so no further elevated start
                    // follows it.
                    ct.ThrowIfCancellationRequested();
                    var (outcome, exit) = await RunOnceAsync(req, deps, record!, installer, file, ct).ConfigureAwait(false);
                    if (EpicPrerequisiteRules.IsSuccess(outcome))
                    {
                        // A failed write is logged and swallowed here. The launch still proceeds.
                        RecordSuccess(req.Folder, record!, Log);
                        return new EpicPrerequisiteResult(true, outcome == EpicPrerequisiteOutcome.SucceededRestartNeeded);
                    }
                    // Retries have no limit. The operator is asked after every failed attempt,
                    // whatever the reason.
                    var choice = await req.Ask(outcome, exit, ct).ConfigureAwait(false);
                    Log($"after {outcome}: {choice}");
                    switch (choice)
                    {
                        case EpicPrerequisiteChoice.PlayAnyway: return new EpicPrerequisiteResult(true, false);
                        case EpicPrerequisiteChoice.Cancel: return new EpicPrerequisiteResult(false, false);
                        // The record itself is not re-read, so the path is still the one read at
                        // the start.
                        default: installer = EpicPrerequisiteRules.ResolveInstaller(req.Folder, record!.PrerequisitePath); break; // retry: the path is resolved again
                    }
                }
        }
    }

    private static async Task<(EpicPrerequisiteOutcome Outcome, int? Exit)> RunOnceAsync(
        EpicPrerequisiteRequest req, EpicPrerequisiteDeps deps, EpicInstallRecord record, string? installer, string file, CancellationToken ct)
    {
        void Log(string line) => req.Log?.Invoke($"{Tag} {req.AppName}: {line}");

        // Null covers both an empty path and one the join rule refused. Both are reported as
        // UnsafePath.
        if (installer is null)
        {
            Log($"{file}: the path is not inside the install folder by the install's rule; not started");
            return (EpicPrerequisiteOutcome.UnsafePath, null);
        }
        if (!File.Exists(installer))
        {
            Log($"{file} is missing from the install folder; not started");
            return (EpicPrerequisiteOutcome.InstallerMissing, null);
        }
        // Hold, THEN check: the file is opened read-only with shared read access, the saved-manifest comparison streams that same
        // handle, and it stays open until the installer has been started.
        FileStream held;
        try { held = EpicPrerequisiteRules.OpenHeld(installer); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var missing = ex is FileNotFoundException or DirectoryNotFoundException;
            Log($"{file} could not be opened to check it ({ex.GetType().Name}); not started");
            // A file that exists but cannot be opened is reported as a failed check
            // (Sha1Mismatch), not as missing.
            return (missing ? EpicPrerequisiteOutcome.InstallerMissing : EpicPrerequisiteOutcome.Sha1Mismatch, null);
        }
        EpicPrerequisiteStart start;
        // ElevatedProcess already disposes the stream once the start is attempted. Disposing a
        // FileStream again here is harmless.
        using (held)
        {
            // The path is non-null here, because the installer was resolved from it.
            if (!EpicPrerequisiteRules.MatchesSavedManifest(req.Folder, record.PrerequisitePath!, held))
            {
                Log($"{file}: SHA1 does not match the saved manifest; not started");
                return (EpicPrerequisiteOutcome.Sha1Mismatch, null);
            }
            req.Running?.Invoke();
            // Only the argument count is logged. The arguments are passed on as the record's raw
            // string.
            Log($"starting {file} elevated with the record's {EpicLaunchArguments.SplitCommand(record.PrerequisiteArgs).Count} argument(s), held since its SHA1 check");
            start = await deps.Process.RunAsync(installer, record.PrerequisiteArgs ?? "", Path.GetDirectoryName(installer), held, ct).ConfigureAwait(false);
        }
        var outcome = EpicPrerequisiteRules.MapExit(start);
        // When the start failed this carries the Win32 error, otherwise the exit code. Ask
        // receives it to show the failure code.
        var exit = start.StartError ?? start.ExitCode;
        Log($"{file}" + (start.StartError is { } e ? $" not started: Win32 error {e}" : $" exited with code {start.ExitCode}") + $" -> {outcome}");
        return (outcome, exit);
    }

    private static void RecordSuccess(string folder, EpicInstallRecord fallback, Action<string> log)
    {
        try
        {
            // Re-reading keeps whatever else the record holds now. The fallback is used when
            // ReadRecord finds no record.
            var rec = EpicInstalledGames.ReadRecord(folder) ?? fallback;
            var key = EpicPrerequisiteRules.SetKey(rec);
            if (key is null) return;    // the record names no prerequisite to remember - nothing to persist
            var file = EpicInstallFiles.RecordOf(folder);
            // Only PrerequisitesDoneFor changes. The key is recomputed from the re-read record, so
            // it matches what Decide will compare at the next launch.
            EpicInstallFiles.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(rec with { PrerequisitesDoneFor = key }, EpicInstallFiles.Json));
            log("success recorded in the install record");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // not recording only means the prerequisite is handled again at the next launch - never the launch
            log($"success not recorded ({ex.GetType().Name}); it is asked again next launch");
        }
    }
}
