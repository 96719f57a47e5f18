using System.IO;
using System.Text.Json;
using SybeTix.Services.AccountLinking;
using SybeTix.Services.Installed.Epic;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>A game folder with an update the user did not start: Epic has put a new build there
/// while ObdaVel kept the old one, and nothing has run.</summary>
/// <param name="TargetFolder">The game's folder. It still holds a finished install.</param>
/// <param name="AppName">Which game this is.</param>
/// <param name="Written">The new build's bytes already on disk. Zero if its manifest is not there yet.</param>
/// <param name="Total">The new build's size in bytes. Zero if its manifest is not there yet.</param>
/// <param name="Waiting">True if a commit was interrupted or every file is already in place, so it only waits to run again.</param>
public sealed record EpicUnfinishedUpdate(
    string TargetFolder, string AppName, long Written, long Total, bool Waiting);

/// <summary>Finds those folders the same place the fresh install shelf does.</summary>
public static class EpicUnfinishedUpdates
{
    /// <summary>
    /// Folders that hold a finished install and an update nobody has started. A folder with a commit
    /// in it is always listed, even if its state file is gone, so this never tidies the job away.
    /// A folder whose download is running at this moment is left alone.
    /// </summary>
    public static List<EpicUnfinishedUpdate> Find(IEnumerable<string> driveRoots,
        IEpicFolderOwners owners, Action<string>? log = null)
    {
        List<EpicUnfinishedUpdate> found = [];
        foreach (string root in driveRoots)
        {
            string folder = EpicInstallFolderRule.RootOn(root);
            string[] children;
            try
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                children = Directory.GetDirectories(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (string child in children)
            {
                try
                {
                    // Only folders holding both a finished record and a pending update are
                    // candidates.
                    if (!File.Exists(EpicInstallFiles.RecordOf(child)) || !EpicUpdateCommit.HasUpdate(child))
                    {
                        continue;
                    }
                    // Checked before the journal and state are read, so files a running download
                    // is writing are not read half-done.
                    if (owners.Holds(child))
                    {
                        log?.Invoke("[EpicDownloads] " + child + ": update held by the download queue, left alone");
                        continue;
                    }
                    EpicCommitJournal? journal = EpicUpdateCommit.ReadJournal(child);
                    EpicDownloadStateFile? state = EpicDownloadStateFile.TryRead(EpicInstallFiles.UpdateStateOf(child));
                    // The journal's name wins over the state's. With neither, the folder is
                    // skipped, not removed, because nothing says which game it is.
                    string appName = journal?.AppName ?? state?.AppName ?? "";
                    if (appName.Length == 0)
                    {
                        continue;
                    }
                    long written = 0, total = 0;
                    // A journal means a commit began. The folder is listed as waiting even with no
                    // state or manifest, and then Written and Total stay zero.
                    bool waiting = journal != null;
                    if (state != null && File.Exists(EpicInstallFiles.UpdateManifestOf(child)))
                    {
                        (written, total, bool full) = BytesOf(
                            EpicManifest.Parse(File.ReadAllBytes(EpicInstallFiles.UpdateManifestOf(child))), state);
                        waiting |= full;
                    }
                    found.Add(new EpicUnfinishedUpdate(child, appName, written, total, waiting));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or EpicManifestException or FormatException or JsonException)
                {
                    log?.Invoke($"[EpicDownloads] unfinished update in {child} skipped ({ex.GetType().Name})");
                }
            }
        }
        return found;
    }

    /// <summary>The new build's written and total bytes, counted as the download engine and the commit
    /// step keep them. If the chunk or file count no longer matches the manifest, nothing in it is taken.</summary>
    public static (long Written, long Total, bool Waiting) BytesOf(EpicManifest m, EpicDownloadStateFile state)
    {
        // A state saved against a different manifest has a different count. It then counts as
        // nothing done, rather than having its bits read against the wrong chunks.
        bool[] chunks = state.ChunkCount == m.Chunks.Count
            ? EpicDownloadStateFile.UnpackBits(Convert.FromBase64String(state.ChunksDone), m.Chunks.Count)
            : new bool[m.Chunks.Count];
        long[] files = state.FileCount == m.Files.Count
            ? EpicDownloadStateFile.UnpackTicks(Convert.FromBase64String(state.FilesVerified), m.Files.Count)
            : new long[m.Files.Count];
        HashSet<EpicGuid> saved = [];
        for (int i = 0; i < m.Chunks.Count; i++)
        {
            if (chunks[i])
            {
                // Saved by GUID, so a chunk that several files reference counts toward each of
                // them.
                saved.Add(m.Chunks[i].Guid);
            }
        }
        long written = 0, total = 0;
        bool waiting = true;
        foreach (EpicFileEntry f in m.Files)
        {
            if (files[f.Index] == long.MaxValue)
            {
                continue;                                 // set aside as unchanged, owes nothing
            }
            total += f.Size;
            if (files[f.Index] != 0)
            {
                written += f.Size;                         // already verified, counts whole
                continue;
            }
            // Any file neither set aside nor verified still needs bytes, so the update is not
            // merely waiting. If every file is set aside or verified, or there are no files,
            // waiting stays true.
            waiting = false;
            foreach (EpicChunkPart part in f.Parts)
            {
                if (saved.Contains(part.Guid))
                {
                    // Example: a 10 MB file in parts of 4, 4 and 2 MB whose first and third chunks
                    // are saved counts 6 MB.
                    written += part.Size;
                }
            }
        }
        return (written, total, waiting);
    }
}
