/*
 * Stores ownership tokens as .ovt files under a per-user launch folder and removes them again.
 * Write creates the folder and overwrites any earlier file for the same item. Delete and
 * DeleteLeftovers report I/O and access errors instead of throwing, so cleanup can be retried
 * later.
 */
using System.IO;

namespace SybeTix.Services.Downloads.Epic;

public static class EpicOwnershipTokenFile
{
    public const string Extension = ".ovt";

    public static string DirectoryUnder(string userDataRoot) => Path.Combine(userDataRoot, "epic", "launch");

    /// <summary>
    /// The namespace and catalog item id are joined with no separator.
    /// </summary>
    public static string PathFor(string directory, string ns, string catalogItemId) => Path.Combine(directory, ns + catalogItemId + Extension);

    public static string Write(string directory, string ns, string catalogItemId, byte[] token)
    {
        Directory.CreateDirectory(directory);
        var path = PathFor(directory, ns, catalogItemId);
        File.WriteAllBytes(path, token);
        return path;
    }

    /// <summary>
    /// Returns true when the path is null or empty, or when the file is gone afterwards, and false
    /// on I/O or access errors.
    /// </summary>
    public static bool Delete(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return true;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return !File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns how many .ovt files were removed and how many remain. A missing folder gives (0, 0).
    /// </summary>
    public static (int removed, int left) DeleteLeftovers(string directory)
    {
        int removed = 0, left = 0;
        string[] names;
        try
        {
            if (!Directory.Exists(directory))
                return (0, 0);
            names = Directory.GetFiles(directory, "*" + Extension);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be listed counts as one file left, so the caller sees that
            // cleanup did not finish.
            return (0, 1);
        }

        foreach (var name in names)
        {
            if (Delete(name))
                removed++;
            else
                left++;
        }

        return (removed, left);
    }
}
