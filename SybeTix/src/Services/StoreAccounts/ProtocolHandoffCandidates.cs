namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Ordered protocol URIs for handing off to a store client, tried best-first.
/// 
/// The first carries the product in the URI's own query and needs no prior
/// state; the second was verified experimentally to open Xbox's PDP for a game
/// present in the library overlay's OwnedProducts (exit 0) and to fail on a
/// bare <c>xbox://</c> at every path, so it is a fallback and never the first
/// choice. See archive/reference/Xbox/xbox_game_launcher_findings.md.
/// </summary>
public static class ProtocolHandoffCandidates
{
    /// <summary>
    /// productId and ProductId refer to the same store product differently
    /// cased at two layers: msxbox URIs are consistently lowercase
    /// (launcher.html: <c>msxbox://game/?productId=</c>), while ms-store
    /// build URIs capitalise it (LibraryPanel.cs:1580:
    /// <c>appx:?ProductId=</c> inside the same ms-windows-store link).
    /// </summary>
    public static string[] Xbox(string productId)
    {
        // The id is escaped once and used in both URIs, so reserved characters cannot split the
        // query.
        var id = System.Uri.EscapeDataString(productId);
        return
        [
            $"msxbox://game/?productId={id}",
            $"ms-windows-store://pdp/?ProductId={id}",
        ];
    }

    /// <summary>
    /// Steam's documented launch URI; an already-installed game starts
    /// rather than installing (documented Steam behaviour).
    /// </summary>
    public static string[] Steam(string appId)
    {
        // The appId is inserted unescaped into the path.
        return
        [
            $"steam://install/{appId}",
        ];
    }

    /// <summary>The same line both panels log per attempted candidate.</summary>
    public static string Line(string tag, string label, string uri, bool ok, string detail)
        => $"{tag} {label} uri={uri} {(ok ? "ok" : "failed (" + detail + ")")}";
}
