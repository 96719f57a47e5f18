namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// The folder one AppId owns across the registered libraries: the one
    /// whose manifest is present and names a usable installdir. Revalidated
    /// against a fresh read of disk before removal.
    /// </summary>
    public sealed record SteamUninstallTarget(
        string AppId,
        string LibraryPath,
        string SteamAppsPath,
        string ManifestPath,
        string FolderPath);
}
