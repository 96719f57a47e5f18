using System.IO;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Deleting a game folder without walking into a junction's target: notice reparse points, unlink
/// them by themselves, and only then delete.
/// </summary>
public static class SteamFolderRemoval
{
    /// <summary>True for a reparse point — the single check that gates every delete below.</summary>
    public static bool IsLink(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // A missing path is not a link, and an unreadable one reads as false too.
            return info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a folder tree, unlinking any junction inside without following it. Returns null on
    /// success (or when there is nothing there), or the reason it could not be done. Best-effort per
    /// child: an unreadable junction sibling is skipped, not a whole-operation throw.
    /// </summary>
    public static string? DeleteTree(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            // A junction handed to us as the root is left entirely alone.
            if (IsLink(folder))
            {
                return "the folder is a link";
            }
            // Links must be removed first: a recursive delete that reached a junction could
            // otherwise act on its target's contents.
            Unlink(new DirectoryInfo(folder));
            // A link that failed to unlink is still in the tree here; any exception becomes the
            // returned reason.
            Directory.Delete(folder, recursive: true);
            return null;
        }
        catch (Exception ex)
        {
            return $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes every junction reachable from <paramref name="dir"/> without descending into it. Returns
    /// how many links were removed.
    /// </summary>
    public static int Unlink(DirectoryInfo dir)
    {
        int removed = 0;
        IEnumerable<DirectoryInfo> children;
        try
        {
            // An unreadable folder counts as having no links and adds nothing to the count.
            children = dir.EnumerateDirectories();
        }
        catch
        {
            return removed;
        }
        foreach (DirectoryInfo child in children)
        {
            bool isLink;
            try
            {
                isLink = child.Attributes.HasFlag(FileAttributes.ReparsePoint);
            }
            catch
            {
                continue;
            }
            if (isLink)
            {
                try
                {
                    // Removing the link itself leaves its target untouched.
                    child.Delete();
                    removed++;
                }
                catch
                {
                    // Locked or already gone — best-effort, the delete below carries on.
                }
            }
            else
            {
                // Only real folders are recursed into, so the walk never goes past a link.
                removed += Unlink(child);
            }
        }
        return removed;
    }
}
