using System.IO;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Where the game's folder will live under <c>steamapps/common</c>, and where that name came from.
/// </summary>
public readonly record struct InstallDirResult(string? Dir, InstallDirSource Source)
{
    /// <summary>
    /// The diagnostic spelling of the source.
    /// </summary>
    public string SourceText => Source switch
    {
        InstallDirSource.Catalog => "catalog",
        InstallDirSource.ExistingFolder => "existing-folder",
        _ => "derived",
    };
}

/// <summary>The single authority for a game's install-dir name.</summary>
/// <remarks>The precedence:
/// <list type="number">
/// <item><description>the catalog's <c>installdir</c>;</description></item>
/// <item><description>an existing folder under <c>steamapps/common</c> whose name matches the derived
/// name case-insensitively;</description></item>
/// <item><description>the title with Windows-illegal characters removed.</description></item>
/// </list>
/// Null when there is no name at all.</remarks>
public static class SteamInstallDirResolver
{
    /// <summary>
    /// Test seam: replaces the catalog read. Returns null by default.
    /// </summary>
    public static Func<string, string?> CatalogSource { get; set; } = delegate { return null; };
    /// <summary>
    /// Test seam: the directory names directly under a <c>common</c> folder, replacing the
    /// filesystem enumeration.
    /// </summary>
    public static Func<string, IEnumerable<string>>? FolderLister { get; set; }

    /// <summary>
    /// Chooses the install-dir name and names the decision. <paramref name="steamAppsPath"/> is the
    /// library whose <c>common</c> folder is checked for an existing folder. Null when the title
    /// carries no derivable name at all.
    /// </summary>
    public static InstallDirResult? Resolve(string appId, string title, string? steamAppsPath)
    {
        // The default source returns null, so without a replacement the catalog step never
        // decides.
        string? catalog = CatalogSource(appId);
        if (catalog is not null && !string.IsNullOrWhiteSpace(catalog))
        {
            return new(catalog, InstallDirSource.Catalog);
        }
        string derived = Derive(title);
        if (derived.Length == 0)
        {
            // A title that is all illegal characters, dots or spaces has no name, so the result is
            // null, not an empty folder name.
            return null;
        }
        if (!string.IsNullOrWhiteSpace(steamAppsPath))
        {
            // The existing folder's own spelling is returned, so a case-only difference keeps
            // using the folder already on disk.
            string? existing = ExistingFolder(steamAppsPath, derived);
            if (existing is not null)
            {
                return new(existing, InstallDirSource.ExistingFolder);
            }
        }
        return new(derived, InstallDirSource.Derived);
    }

    /// <summary>
    /// The fallback derivation itself: the title minus Windows-illegal characters, whitespace-trimmed,
    /// trailing dots/spaces removed.
    /// </summary>
    public static string Derive(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }
        char[] illegal = Path.GetInvalidFileNameChars();
        // For example "Foo: Bar?" becomes "Foo Bar".
        string cleaned = new(title.Where(c => !illegal.Contains(c)).ToArray());
        // The trailing dots and spaces are stripped because Windows does not keep them at the end
        // of a folder name.
        return cleaned.Trim().TrimEnd('.', ' ');
    }

    /// <summary>
    /// An existing directory under <c>common</c> whose name matches <paramref name="derived"/>
    /// case-insensitively; null when nothing matches. Best-effort: an unreadable <c>common</c> folder
    /// simply does not match.
    /// </summary>
    private static string? ExistingFolder(string steamAppsPath, string derived)
    {
        try
        {
            // Split is applied to the given path first, and common is taken under the steamapps part it
            // yields.
            string common = Path.Combine(SteamLibraryPaths.Split(steamAppsPath).SteamAppsPath, "common");
            IEnumerable<string?> names = FolderLister is not null
                ? FolderLister(common)
                : !Directory.Exists(common)
                    ? []
                    : Directory.EnumerateDirectories(common).Select(Path.GetFileName);
            foreach (string? name in names)
            {
                if (string.IsNullOrEmpty(name) || !string.Equals(name, derived, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The first case-insensitive match wins; several folders differing only in case
                // are not told apart.
                return name;
            }
        }
        catch
        {
            // Best-effort — null leaves the derived name standing.
        }
        return null;
    }
}
