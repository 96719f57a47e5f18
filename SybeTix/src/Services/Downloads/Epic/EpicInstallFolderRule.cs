using System.IO;
using System.Linq;
using SybeTix.Services.AppCatalog;
using SybeTix.Services.Installed.Epic;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>Where an Epic install lives and what a download handed folder is called.</summary>
public static class EpicInstallFolderRule
{
    public const int MaxNameLength = 100;

    /// <summary>
    /// Trailing separators are cut and one backslash is put back, so "D:", "D:\" and "D:/" all give
    /// "D:\ObdaVel\Epic". Without the backslash, "D:" would combine to the drive-relative
    /// "D:ObdaVel".
    /// </summary>
    public static string RootOn(string driveRoot)
        => Path.Combine(driveRoot.TrimEnd('\\', '/') + "\\", "ObdaVel", "Epic");

    public static string TargetFor(string driveRoot, string folderName)
        => Path.Combine(RootOn(driveRoot), folderName);

    /// <summary>The cleaned <paramref name="folderName"/> if it has one, else the app
    /// name, else <c>EpicGame</c>. Its parts are joined, sanitised, shortened and escaped as a single name.</summary>
    public static string FolderNameFor(string? folderName, string? appName)
        => Clean(folderName) ?? Clean(appName) ?? "EpicGame";

    /// <summary>
    /// Reject empty and separators so a crafted value cannot move the folder out of its drive folder.
    /// </summary>
    private static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Splitting on both separators and dropping "." and ".." turns "../x" into "x", so no part
        // can climb out of the root.
        string[] parts = [.. name.Split('/', '\\').Select(p => p.Trim())
                                 .Where(p => p.Length > 0 && p != "." && p != "..")];
        char[] invalid = Path.GetInvalidFileNameChars();
        string whole = string.Join("_", parts);
        // ':' is replaced even where the platform's invalid list lacks it. Leading and trailing
        // spaces and dots are trimmed too.
        string safe = new string([.. whole.Select(c => Array.IndexOf(invalid, c) >= 0 || c == ':' ? '_' : c)]).Trim(' ', '.');
        if (safe.Length > MaxNameLength)
        {
            // Trim again, because the cut can end on a space or a dot.
            safe = safe[..MaxNameLength].Trim(' ', '.');
        }
        if (safe.Length == 0)
        {
            return null;
        }
        if (EpicDownloadEngine.IsSafeRelativePath(safe))
        {
            return safe;
        }
        // One retry with a prefix. If the engine still refuses the name, null sends FolderNameFor
        // to its next candidate.
        string second = "_" + safe;
        return EpicDownloadEngine.IsSafeRelativePath(second) ? second : null;
    }

    /// <summary>What is on disk at <paramref name="target"/>: nothing, ObdaVel's own report, or another program's.</summary>
    public static EpicFolderUse Classify(string target, string appName)
    {
        // A plain file at the path blocks creating the folder.
        if (File.Exists(target))
        {
            return EpicFolderUse.Taken;
        }
        if (!Directory.Exists(target) || !Directory.EnumerateFileSystemEntries(target).Any())
        {
            return EpicFolderUse.Free;
        }
        // With a record, only a readable one for the same app counts as ours. An unreadable record
        // is Taken.
        if (File.Exists(EpicInstallFiles.RecordOf(target)))
        {
            EpicDetectedInstall? mine = EpicInstalledGames.Read(target);
            return mine != null && string.Equals(mine.Record.AppName, appName, StringComparison.Ordinal)
                ? EpicFolderUse.FinishedSameInstall
                : EpicFolderUse.Taken;
        }
        // Without a record, only a state for the same app plus its manifest makes the folder
        // resumable. Anything else is another program's.
        EpicDownloadStateFile? other = EpicDownloadStateFile.TryRead(EpicInstallFiles.StateOf(target));
        return other != null && string.Equals(other.AppName, appName, StringComparison.Ordinal)
            && File.Exists(EpicInstallFiles.ManifestOf(target))
            ? EpicFolderUse.ResumesSameInstall
            : EpicFolderUse.Taken;
    }
}
