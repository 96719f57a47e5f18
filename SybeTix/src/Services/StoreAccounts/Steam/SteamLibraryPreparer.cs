/*
 * Adds a folder to Steam's libraryfolders.vdf files so that the folder is listed as a library.
 * Prepare checks that the target's drive is ready and that Steam is closed, then creates the
 * library folders. It then splices a new entry into each libraryfolders.vdf that exists, through
 * InsertInto, which saves the original bytes, writes the file atomically and re-reads it to verify
 * the splice. A SteamLibraryPreparation object is shared by these steps; it records which folders
 * were created and each file's original bytes, so that Rollback can undo exactly those changes
 * when any step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>What was here before, and what was changed.</summary>
public sealed class SteamLibraryPreparation
{
    public required string Root { get; init; }
    public required string SteamAppsPath { get; init; }
    /// <summary>
    /// True only when the folder did not exist before Prepare ran; Rollback considers deleting only
    /// folders flagged here.
    /// </summary>
    public bool CreatedRoot { get; set; }
    public bool CreatedSteamApps { get; set; }
    /// <summary>
    /// Maps each file path, ignoring case, to the bytes read just before that file was first
    /// written; Rollback rewrites every entry here.
    /// </summary>
    public Dictionary<string, byte[]> Originals { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Set once an entry has been spliced into a file and verified.</summary>
    public bool EntryInserted { get; set; }
}

/// <summary>
/// FailedStep is null on success, or else one of mounted, steam-running, folder, splice, check-a,
/// check-b or check-c. Restored is the result of Rollback, is true for the two early failures that
/// changed nothing, and is false on success.
/// </summary>
public sealed record SteamLibraryPrepareResult(
    SteamLibraryPreparation? Preparation,
    string? FailedStep,
    bool Restored,
    string? Detail = null)
{
    public bool Ok => FailedStep is null;
}

/// <summary>
/// Registers a folder as a Steam library for a launch.
///
/// Files are written only while Steam is not running, and a failed step is
/// rolled back to the original bytes.
/// </summary>
public static class SteamLibraryPreparer
{
    /// <summary>Test hook run after each write. Null in production.</summary>
    public static Action<string>? AfterWriteProbe { get; set; }

    /// <summary>Injectable so a unit test can make an empty directory look unmounted.</summary>
    public static Func<string, bool>? MountedProbe { get; set; }

    public static SteamLibraryPrepareResult Prepare(
        SteamLibraryTarget target, string steamRoot, Func<bool> clientRunning)
    {
        // Checked before anything else, so no folder is created on a drive that is absent or not
        // ready.
        if (!Mounted(target.Path))
        {
            return new(null, "mounted", Restored: true);
        }

        if (clientRunning())
        {
            return new(null, "steam-running", Restored: true);
        }

        var prep = new SteamLibraryPreparation { Root = target.Path, SteamAppsPath = target.SteamAppsPath };
        try
        {
            // Existence is recorded before CreateDirectory, which creates both levels in one call,
            // so Rollback knows which of the two folders this run made.
            prep.CreatedRoot = !Directory.Exists(prep.Root);
            prep.CreatedSteamApps = !Directory.Exists(prep.SteamAppsPath);
            Directory.CreateDirectory(prep.SteamAppsPath);
        }
        catch (Exception ex)
        {
            return new(prep, "folder", Rollback(prep), ex.GetType().Name);
        }

        var files = SteamLibraryFolders.FilesUnder(steamRoot);
        byte[] original;
        try
        {
            // The steamapps copy is required; the config copy is optional and is skipped in the
            // loop below when absent.
            if (!File.Exists(files[0]))
            {
                return new(prep, "splice", Rollback(prep), "steamapps libraryfolders.vdf missing");
            }

            original = File.ReadAllBytes(files[0]);
        }
        catch (Exception ex)
        {
            return new(prep, "splice", Rollback(prep), ex.GetType().Name);
        }

        // If the steamapps file already lists the root, the run succeeds without writing anything,
        // even to the config copy.
        if (SteamLibraryFolders.HasEntry(SteamLibraryFolders.Entries(System.Text.Encoding.UTF8.GetString(original)), prep.Root))
        {
            return new(prep, null, Restored: false);
        }

        // Files are handled steamapps first, then config; a failure on the config copy also rolls
        // back the steamapps copy, because both originals are held in prep.Originals.
        foreach (var file in files)
        {
            if (!File.Exists(file))
            {
                continue;
            }

            var (failedStep, detail) = InsertInto(file, prep);
            if (failedStep is not null)
            {
                return new(prep, failedStep, Rollback(prep), detail);
            }
        }

        return new(prep, null, Restored: false);
    }

    static (string? FailedStep, string? Detail) InsertInto(string file, SteamLibraryPreparation prep)
    {
        byte[] original;
        try
        {
            original = File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            return ("splice", ex.GetType().Name);
        }

        // A file that already lists the root is never added to prep.Originals, so Rollback leaves
        // it alone.
        if (SteamLibraryFolders.HasEntry(SteamLibraryFolders.Entries(System.Text.Encoding.UTF8.GetString(original)), prep.Root))
        {
            return (null, null);
        }

        var splice = SteamLibraryFolders.BuildSplice(original, prep.Root, out var failure);
        if (splice is null)
        {
            return ("splice", failure);
        }

        byte[] onDisk;
        try
        {
            // The original is recorded before the write, so a write that throws part way is still
            // restored by Rollback.
            prep.Originals[file] = original;
            AtomicWrite(file, splice.Updated);
            AfterWriteProbe?.Invoke(file);
            onDisk = File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            return ("splice", ex.GetType().Name);
        }

        // The bytes are re-read from disk rather than taken from splice.Updated, so any difference
        // between the intended bytes and what landed fails a check; only the first failing check
        // is reported.
        var (byteExact, parsesWithOneMore, everyOriginalSurvived) =
            SteamLibraryFolders.Check(original, onDisk, splice, prep.Root);
        if (!byteExact)
        {
            return ("check-a", null);
        }

        if (!parsesWithOneMore)
        {
            return ("check-b", null);
        }

        if (!everyOriginalSurvived)
        {
            return ("check-c", null);
        }

        prep.EntryInserted = true;
        return (null, null);
    }

    /// <summary>
    /// Restores the `libraryfolders.vdf` originals, then puts the filesystem back
    /// to what it was: removing what was created only when nothing
    /// else is in it.
    /// </summary>
    public static bool Rollback(SteamLibraryPreparation prep)
    {
        // Restoring continues after a failure, so every file gets a try; ok becomes false if any
        // rewrite throws or reads back different bytes.
        var ok = true;
        foreach (var (path, bytes) in prep.Originals)
        {
            try
            {
                AtomicWrite(path, bytes);
                ok &= File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
            }
            catch
            {
                ok = false;
            }
        }

        // The steamapps folder is removed before the root, so that when it lies inside the root,
        // the root can already be empty by then.
        ok &= RemoveIfCreatedAndEmpty(prep.SteamAppsPath, prep.CreatedSteamApps);
        ok &= RemoveIfCreatedAndEmpty(prep.Root, prep.CreatedRoot);
        return ok;
    }

    static bool RemoveIfCreatedAndEmpty(string dir, bool created)
    {
        if (!created)
        {
            return true;
        }

        try
        {
            if (!Directory.Exists(dir))
            {
                return true;
            }

            // A created folder that now holds anything is kept and reported as not restored, so
            // content added since its creation is never deleted.
            if (Directory.EnumerateFileSystemEntries(dir).Any())
            {
                return false;
            }

            Directory.Delete(dir);
            return !Directory.Exists(dir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Write to a sibling and move it, so a failure mid-write cannot half-write the original.</summary>
    static void AtomicWrite(string path, byte[] bytes)
    {
        var tmp = path + ".zdtmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Cleanup runs whether or not the write or move threw, and its own errors are
            // swallowed, so any original exception still propagates.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
        }
    }

    static bool Mounted(string path)
    {
        if (MountedProbe is not null)
        {
            return MountedProbe(path);
        }

        var root = SteamLibraryPaths.DriveRootOf(path);
        if (root is null)
        {
            return false;
        }

        try
        {
            // A drive that is absent or not ready, or any exception while checking it, counts as
            // not mounted.
            return new DriveInfo(root).IsReady && Directory.Exists(root);
        }
        catch
        {
            return false;
        }
    }
}
