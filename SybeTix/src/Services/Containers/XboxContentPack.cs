using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Containers;

/// <summary>
/// A multi-title Microsoft Store package: one app manifest whose MSIX dependencies are other titles'
/// catalogue Identities, with the launchable title chosen per scan. Arbitrary titles plug in as
/// folder applets, not catalogue additions.
/// </summary>
public sealed record XboxContentPack(
    string Identity,
    string DisplayName,
    string? StoreId,
    string? ParentIdentity,
    IReadOnlyList<string> AllowedProducts,
    string? FolderPath,
    bool IsStub)
{
    /// <summary>
    /// Converts one parsed folder applet into an in-memory pack definition with its folder path.
    /// Non-pack configs return null.
    /// </summary>
    public static XboxContentPack? From(XboxGameConfig? config, string? fallbackIdentity, string? folderPath)
    {
        // Only configs marked as content packs are turned into packs; a null config also returns
        // null.
        if (config is not { IsContentPack: true }) return null;
        // The config's own Identity takes priority; the caller's fallback identity is used only
        // when the config has none. A pack without any identity cannot be keyed, so it is dropped.
        var identity = config.Identity ?? fallbackIdentity;
        if (string.IsNullOrWhiteSpace(identity)) return null;

        return new XboxContentPack(
            identity,
            config.DefaultDisplayName,
            config.StoreId,
            config.MainPackageDependency,
            config.AllowedProducts,
            folderPath,
            config.IsStub);
    }
}
