using System.IO;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Whether a game's own prerequisite installer - usually the VC++ runtime's <c>VC_redist.x64.exe</c> - runs before play.
///
/// The registry is read first: when the installed x64 runtime is of the installer's major version and not older than it, the
/// installer is not started. A recorded success turns the next appearance into a no-op. The installer's exit codes: 0 and 1638
/// succeed, 3010 and 1641 succeed pending a restart, 1618 means another installation is in progress; everything else - 5100
/// included - is a failure.
///
/// The SHA1 check is a check, not a source: a mismatch is reported, never repaired, and nothing here downloads code.
/// </summary>
public static class EpicPrerequisiteRules
{
    /// <summary>The redistributable that Marketplace titles commonly need, matched by the install's own recorded path.</summary>
    public const string VcRedistX64File = "VC_redist.x64.exe";

    /// <summary>ERROR_CANCELLED (0x4C7) from <see cref="EpicPrerequisiteStart.StartError"/>: the operator refused the system's elevation
    /// prompt - a decline, not a failure.</summary>
    public const int ErrorCancelled = 1223;

    /// <summary>The record's key for "these exact prerequisites are handled": the ID list joined, else the path. Null when the record
    /// names no prerequisite path - nothing to write, and <see cref="Decide"/> asks for nothing.</summary>
    public static string? SetKey(EpicInstallRecord record)
    {
        // Blank or whitespace IDs are dropped, so a list of only blanks falls back to the path
        // key; for example ["VCRedist", " "] gives "ids:VCRedist".
        var ids = (record.PrerequisiteIds ?? []).Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        // A path is required even when IDs exist, since IDs alone give null. The key is compared
        // ordinally, so a change in the IDs' order or case makes a new key, and the installer runs
        // again.
        return string.IsNullOrWhiteSpace(record.PrerequisitePath) ? null
            : ids.Count > 0 ? "ids:" + string.Join("|", ids) : "path:" + record.PrerequisitePath;
    }

    /// <summary>Whether the runtime covers the installer: the same VC++ major version and the installed version at least the
    /// installer's. Anything unreadable, or not installed, is not covered: the installer runs.</summary>
    public static bool RegistryCovers(VcRuntimeVersion? registry, Version? installer)
        => registry is { Installed: true } r && installer is not null && r.Major == installer.Major
           && r.Version >= Normalize(installer);

    /// <summary>Exactly "major.minor.build.rev", each part at least zero, so that missing parts (-1) compare as zero.</summary>
    public static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>The plan, in order: not ObdaVel's own copy -> the launcher's install; no record or no prerequisite named -> nothing to do;
    /// the same prerequisites already recorded as done -> already done; the VC++ x64 runtime covered by the registry -> satisfied;
    /// otherwise the installer runs. The registry and the installer's version are read only for the VC++ x64 redistributable.</summary>
    public static EpicPrerequisiteStep Decide(bool obdaVelCopy, EpicInstallRecord? record, Func<VcRuntimeVersion?> registry, Func<Version?> installerVersion)
        => !obdaVelCopy ? EpicPrerequisiteStep.LauncherInstall
           : record is null || SetKey(record) is not string setKey ? EpicPrerequisiteStep.None
           : string.Equals(record.PrerequisitesDoneFor, setKey, StringComparison.Ordinal) ? EpicPrerequisiteStep.AlreadyDone
           : IsVcRedistX64(record) && RegistryCovers(registry(), installerVersion())
               ? EpicPrerequisiteStep.SatisfiedByRegistry
           : EpicPrerequisiteStep.Run;

    /// <summary>Whether the install's record describes the VC++ x64 runtime: the recorded file is <see cref="VcRedistX64File"/>, or a
    /// prerequisite ID, reduced to its lower-case letters and digits, contains both "vcredist" and "x64".</summary>
    public static bool IsVcRedistX64(EpicInstallRecord record)
        => string.Equals(Path.GetFileName((record.PrerequisitePath ?? "").Replace('/', '\\')), VcRedistX64File, StringComparison.OrdinalIgnoreCase)
           || (record.PrerequisiteIds ?? []).Any(i =>
               new string((i ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()) is var id
               && id.Contains("vcredist") && id.Contains("x64"));

    /// <summary>Maps the start outcome: a Win32 error first (1223 is the operator's refusal -> Declined; any other -> Failed), then the
    /// exit code (0/1638 -> Succeeded, 3010/1641 -> SucceededRestartNeeded, 1618 -> AnotherInstallInProgress, everything else -> Failed).</summary>
    public static EpicPrerequisiteOutcome MapExit(EpicPrerequisiteStart start)
        => start.StartError is int e ? (e == ErrorCancelled ? EpicPrerequisiteOutcome.Declined : EpicPrerequisiteOutcome.Failed)
           : start.ExitCode switch
           {
               0 or 1638 => EpicPrerequisiteOutcome.Succeeded,
               3010 or 1641 => EpicPrerequisiteOutcome.SucceededRestartNeeded,
               1618 => EpicPrerequisiteOutcome.AnotherInstallInProgress,
               _ => EpicPrerequisiteOutcome.Failed,
           };

    /// <summary>
    /// Only these two count as success. Declined and AnotherInstallInProgress go to the operator's
    /// prompt and are never recorded.
    /// </summary>
    public static bool IsSuccess(EpicPrerequisiteOutcome o) => o is EpicPrerequisiteOutcome.Succeeded or EpicPrerequisiteOutcome.SucceededRestartNeeded;

    /// <summary>The recorded prerequisite path resolved to a full path INSIDE the folder, by the same join rule the download engine uses;
    /// null when the path is empty or the rule refuses it.</summary>
    public static string? ResolveInstaller(string folder, string? relativePath)
        => string.IsNullOrWhiteSpace(relativePath) || !EpicDownloadEngine.TryResolve(Path.TrimEndingDirectorySeparator(folder), relativePath, out var full)
            ? null : full;

    /// <summary>A read-only, shared-read stream over the installer, held while the manifest check runs and until the installer has been
    /// started, so that nothing can write to or replace the file in between. The caller owns and disposes it.</summary>
    public static FileStream OpenHeld(string installerFull)
        => new(installerFull, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>The whole-file check against the install's own saved manifest, over the held stream (see <see cref="OpenHeld"/>): rewinds
    /// it and compares its length to the entry's <see cref="EpicFileEntry.Size"/> and its SHA1 digest to the entry's recorded digest.
    /// An entry with no recorded digest (empty or all zero), no entry at all, or an unreadable manifest or installer is refused.</summary>
    public static bool MatchesSavedManifest(string folder, string relativePath, FileStream held)
    {
        try
        {
            // The manifest is read afresh on every check. Nothing is cached between retries.
            var bytes = File.ReadAllBytes(EpicInstallFiles.ManifestOf(folder));
            var m = EpicManifest.Parse(bytes);
            var want = relativePath.Replace('\\', '/');
            // Separators are unified on both sides and case is ignored, so the record's
            // "Redist\VC_redist.x64.exe" finds the manifest's "redist/vc_redist.x64.exe".
            var entry = m.Files.FirstOrDefault(f => string.Equals(f.Name.Replace('\\', '/'), want, StringComparison.OrdinalIgnoreCase));
            // These refusals return before the held stream is touched.
            if (entry is null || entry.Sha1.Length == 0 || entry.Sha1.All(b => b == 0))
                return false;               // refused: no recorded digest to verify this name against
            held.Position = 0;              // rewind: the check streams the held handle
            // The length is compared first, and && skips hashing when the sizes differ.
            return held.Length == entry.Size && System.Security.Cryptography.SHA1.HashData(held).AsSpan().SequenceEqual(entry.Sha1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EpicManifestException)
        {
            return false;    // unreadable manifest/installer - refused
        }
    }
}
