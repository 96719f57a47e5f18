using System.IO;
using System.Text.Json;
using SybeTix.Services.AccountLinking;
using SybeTix.Services.Installed.Epic;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>A game folder that holds a part of a first install: the folder is partly filled,
/// the resume data is there and nothing in it is running.</summary>
/// <param name="TargetFolder">The game's folder. It holds a part of any files.</param>
/// <param name="AppName">Which game this is.</param>
/// <param name="Written">Bytes already on disk under the manifest's size.</param>
/// <param name="Total">The build's size in bytes.</param>
public sealed record EpicUnfinishedInstall(
    string TargetFolder, string AppName, long Written, long Total);

/// <summary>Finds those folders the same place the fresh install shelf does.</summary>
public static class EpicUnfinishedInstalls
{
    /// <summary>
    /// Folders that hold a resume state and a manifest but no finished install record.
    /// A folder whose download is running at this moment is left alone. A state without a
    /// manifest is removed: the engine publishes the manifest before the state exists, so one
    /// on its own points at nothing usable. A state none of whose files are on disk is discarded.
    /// </summary>
    public static List<EpicUnfinishedInstall> Find(IEnumerable<string> driveRoots,
        IEpicFolderOwners owners, Action<string>? log = null)
    {
        List<EpicUnfinishedInstall> found = [];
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
                log?.Invoke($"[EpicDownloads] {folder} unreadable ({ex.GetType().Name})");
                continue;
            }
            foreach (string child in children)
            {
                try
                {
                    // A record means the install finished. Pending updates in such folders are
                    // found by EpicUnfinishedUpdates instead.
                    if (File.Exists(EpicInstallFiles.RecordOf(child)))
                    {
                        continue;
                    }
                    EpicDownloadStateFile? state =
                        EpicDownloadStateFile.TryRead(EpicInstallFiles.StateOf(child));
                    // An unreadable state or one without an app name is left on disk untouched.
                    if (state == null || string.IsNullOrEmpty(state.AppName))
                    {
                        continue;
                    }
                    if (!File.Exists(EpicInstallFiles.ManifestOf(child)))
                    {
                        EpicDownloadResult? removed = null;
                        // The discard runs only through RunIfFree, so a folder the queue holds is
                        // never cleared under a running download. The log reads removed only when
                        // RunIfFree reported true.
                        if (!owners.RunIfFree(child, () => removed = EpicDownloadEngine.DiscardStrayState(child)))
                        {
                            log?.Invoke("[EpicDownloads] " + child + ": held by the download queue, left alone");
                        }
                        else
                        {
                            log?.Invoke($"[EpicDownloads] {child}: a download state with no saved manifest, not published; removed ({removed!.Reason})");
                        }
                        continue;
                    }
                    EpicManifest m = EpicManifest.Parse(
                        File.ReadAllBytes(EpicInstallFiles.ManifestOf(child)));
                    // A state whose files never reached disk is discarded as well, again only when
                    // the queue does not hold the folder.
                    if (!AnyFileOnDisk(child, m))
                    {
                        EpicDownloadResult? removed = null;
                        if (!owners.RunIfFree(child, () => removed = EpicDownloadEngine.Discard(child)))
                        {
                            log?.Invoke("[EpicDownloads] " + child + ": held by the download queue, left alone");
                        }
                        else
                        {
                            log?.Invoke($"[EpicDownloads] {child}: a download state whose files are not on disk, not published; discarded ({removed!.Reason})");
                        }
                        continue;
                    }
                    // The discard branches already went through RunIfFree. This check covers the
                    // folders that are only being listed.
                    if (owners.Holds(child))
                    {
                        log?.Invoke("[EpicDownloads] " + child + ": held by the download queue, left alone");
                        continue;
                    }
                    (long written, long total) = BytesOf(m, state);
                    found.Add(new EpicUnfinishedInstall(child, state.AppName, written, total));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or EpicManifestException or FormatException)
                {
                    log?.Invoke($"[EpicDownloads] unfinished install in {child} skipped ({ex.GetType().Name})");
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Whether any file the manifest names is on disk inside <paramref name="folder"/>.
    /// </summary>
    internal static bool AnyFileOnDisk(string folder, EpicManifest m)
    {
        // A name that TryResolve refuses counts as not on disk.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        foreach (EpicFileEntry f in m.Files)
        {
            if (EpicDownloadEngine.TryResolve(root, f.Name, out string target) && File.Exists(target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The bytes already on disk for one job: the full size of every file already verified,
    /// plus the parts of the rest whose chunks the engine saved. Against a state file whose chunk or
    /// file count no longer matches the manifest nothing is taken.</summary>
    public static (long Written, long Total) BytesOf(EpicManifest m, EpicDownloadStateFile state)
    {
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
                saved.Add(m.Chunks[i].Guid);
            }
        }
        long written = 0;
        foreach (EpicFileEntry f in m.Files)
        {
            // Unlike the update count, there is no set-aside marker here: any nonzero value counts
            // the file whole.
            if (files[f.Index] != 0)
            {
                written += f.Size;
                continue;
            }
            // Example: a 10 MB file in parts of 4, 4 and 2 MB whose first and third chunks are
            // saved adds 6 MB.
            foreach (EpicChunkPart p in f.Parts)
            {
                if (saved.Contains(p.Guid))
                {
                    written += p.Size;
                }
            }
        }
        // Total is the manifest's InstalledSize rather than a sum of the file sizes counted above.
        return (written, m.InstalledSize);
    }
}
