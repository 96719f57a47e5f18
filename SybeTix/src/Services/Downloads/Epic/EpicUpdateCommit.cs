using System.IO;
using System.Text.Json;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Puts a staged update in place. The plan is written to the commit journal first; then each staged
/// file is moved over its destination, the files the new build no longer lists are removed, and the
/// manifest cache and the install record are replaced. The journal goes last, with the staging tree,
/// so a commit cut short is found and finished from its journal.
/// </summary>
public static class EpicUpdateCommit
{
    public const int JournalFormat = 1;

    /// <summary>Whether the folder holds a staged or staging update.</summary>
    public static bool HasUpdate(string folder) => Directory.Exists(EpicInstallFiles.UpdateFolderOf(folder));

    /// <summary>Whether a commit has begun in the folder and not finished.</summary>
    public static bool Pending(string folder) => File.Exists(EpicInstallFiles.JournalOf(folder));

    /// <summary>The journal of a commit under way; null when there is none.</summary>
    public static EpicCommitJournal? ReadJournal(string folder)
    {
        var path = EpicInstallFiles.JournalOf(folder);
        return File.Exists(path) ? JsonSerializer.Deserialize<EpicCommitJournal>(File.ReadAllBytes(path)) : null;
    }

    /// <summary>A running game holds its files: only a commit just before its own launch may go ahead.</summary>
    public static bool MayCommit(bool gameRunning, bool forLaunch) => forLaunch || !gameRunning;

    /// <param name="afterStep">Called after each file is placed or removed, with its name.</param>
    /// <param name="now">The clock the journal is stamped with.</param>
    public static EpicCommitResult Commit(string folder, string appName, Action<string>? log, Action<string>? afterStep, Func<DateTimeOffset>? now)
    {
        void Log(string line) => log?.Invoke($"[EpicUpdate] {appName}: {line}");
        if (!HasUpdate(folder))
            return new(EpicCommitOutcome.NothingStaged, "no staged update");
        EpicCommitJournal? journal;
        try
        {
            journal = ReadJournal(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(EpicCommitOutcome.Unusable, $"commit journal unreadable ({e.GetType().Name})");
        }
        if (journal is not null && (journal.FormatVersion != JournalFormat || !string.Equals(journal.AppName, appName, StringComparison.Ordinal)))
            return new(EpicCommitOutcome.Unusable, $"commit journal of format {journal.FormatVersion} for {journal.AppName}");

        if (journal is null)
        {
            var planned = Plan(folder, appName, now ?? (() => DateTimeOffset.UtcNow), out var why);
            if (planned is null)
                return why;
            journal = planned;
            EpicInstallFiles.WriteAtomic(EpicInstallFiles.JournalOf(folder), JsonSerializer.SerializeToUtf8Bytes(journal, EpicInstallFiles.Json));
            Log($"commit of build {journal.ToBuild} over {journal.FromBuild} begun: {journal.Place.Count} file(s) to place, {journal.Remove.Count} to remove");
        }
        else
            Log($"commit of build {journal.ToBuild} begun {journal.Started:u} resumed");

        var staging = EpicInstallFiles.StagingOf(folder);
        try
        {
            foreach (var name in journal.Place)
            {
                if (!EpicDownloadEngine.TryResolve(staging, name, out var from) || !EpicDownloadEngine.TryResolve(folder, name, out var to))
                    return new(EpicCommitOutcome.Unusable, $"'{name}' is not a safe relative path");
                if (File.Exists(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Move(from, to, overwrite: true);
                }
                else if (!File.Exists(to))
                    return new(EpicCommitOutcome.Unusable, $"'{name}' is neither staged nor in place");
                afterStep?.Invoke(name);
            }
            foreach (var name in journal.Remove)
            {
                if (EpicDownloadEngine.TryResolve(folder, name, out var path) && File.Exists(path))
                    File.Delete(path);
                afterStep?.Invoke(name);
            }
            EpicInstallFiles.WriteAtomic(EpicInstallFiles.ManifestOf(folder), File.ReadAllBytes(EpicInstallFiles.UpdateManifestOf(folder)));
            EpicInstallFiles.WriteAtomic(EpicInstallFiles.RecordOf(folder), JsonSerializer.SerializeToUtf8Bytes(journal.Record, EpicInstallFiles.Json));
            Directory.Delete(EpicInstallFiles.UpdateFolderOf(folder), recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The journal stays: the next commit picks up where this one stopped.
            Log($"commit stopped ({e.GetType().Name}); it resumes on the next try");
            return new(EpicCommitOutcome.InUse, $"a file could not be replaced ({e.GetType().Name})");
        }
        Log($"now at build {journal.ToBuild}");
        return new(EpicCommitOutcome.Done, null, journal.Record);
    }

    /// <summary>
    /// The journal for a finished staging: null with the outcome when the staging is not complete
    /// (NeedsDownload) or the install beside it cannot be read (Unusable).
    /// </summary>
    private static EpicCommitJournal? Plan(string folder, string appName, Func<DateTimeOffset> now, out EpicCommitResult why)
    {
        why = new(EpicCommitOutcome.NeedsDownload, "the update is not fully staged");
        var state = EpicDownloadStateFile.TryRead(EpicInstallFiles.UpdateStateOf(folder));
        if (state is null || !File.Exists(EpicInstallFiles.UpdateManifestOf(folder)))
            return null;
        EpicInstallRecord? installed;
        EpicManifest old, next;
        byte[] raw;
        try
        {
            installed = EpicInstalledGames.ReadRecord(folder);
            old = EpicManifest.Parse(File.ReadAllBytes(EpicInstallFiles.ManifestOf(folder)));
            raw = File.ReadAllBytes(EpicInstallFiles.UpdateManifestOf(folder));
            next = EpicManifest.Parse(raw);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or EpicManifestException)
        {
            why = new(EpicCommitOutcome.Unusable, $"install or staged manifest unreadable ({e.GetType().Name})");
            return null;
        }
        if (installed is null || !string.Equals(installed.AppName, appName, StringComparison.Ordinal))
        {
            why = new(EpicCommitOutcome.Unusable, "no install record of this game");
            return null;
        }
        if (state.FileCount != next.Files.Count || !EpicDownloadEngine.HashMatches(raw, state.ManifestHash))
            return null;
        var ticks = EpicDownloadStateFile.UnpackTicks(Convert.FromBase64String(state.FilesVerified), next.Files.Count);
        var place = new List<string>();
        foreach (var f in next.Files)
        {
            if (ticks[f.Index] == EpicDownloadEngine.SetAside) continue;
            if (ticks[f.Index] == 0 || !EpicDownloadEngine.TryResolve(EpicInstallFiles.StagingOf(folder), f.Name, out var staged) || !File.Exists(staged))
                return null;
            place.Add(f.Name);
        }
        var kept = new HashSet<string>(next.Files.Select(f => f.Name.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
        var remove = old.Files.Select(f => f.Name).Where(n => !kept.Contains(n.Replace('\\', '/'))).ToList();
        var record = EpicDownloadEngine.RecordFrom(appName, installed.Namespace, installed.CatalogItemId, installed.OwnershipTokenRequired, next,
                                                   state.ManifestHash, installed.PrerequisitesDoneFor);
        return new EpicCommitJournal(JournalFormat, appName, installed.BuildVersion, next.BuildVersion, state.ManifestHash.ToLowerInvariant(),
                                     now(), place, remove, record);
    }
}
