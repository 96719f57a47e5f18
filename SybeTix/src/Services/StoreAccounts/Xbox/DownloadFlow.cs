/*
 * Decisions and log lines for the Xbox download tile: what an install error leads to, which menu a
 * tile shows, and the retry, remove and cancel actions. Each action logs and calls a delegate the
 * caller supplies.
 */
namespace SybeTix.Services.StoreAccounts.Xbox;

public enum CancelFrom { Tile, GameOptions }
public enum InstallErrorAction { MarkFailed, HandOff }
public enum DownloadTileMenu { None, Cancel, Failed }

public static class DownloadFlow
{
    /// <summary>
    /// An error at the start is handed off; one later marks the install failed.
    /// </summary>
    public static InstallErrorAction OnError(bool atStart) =>
        atStart ? InstallErrorAction.HandOff : InstallErrorAction.MarkFailed;

    /// <summary>
    /// Failure takes precedence: a failed tile shows the failed menu even while it still holds a
    /// queue item.
    /// </summary>
    public static DownloadTileMenu TileMenu(bool failed, bool holdsItem) =>
        failed ? DownloadTileMenu.Failed
            : holdsItem ? DownloadTileMenu.Cancel
            : DownloadTileMenu.None;

    /// <summary>
    /// The error prints as eight uppercase hex digits, so 5 becomes 0x00000005.
    /// </summary>
    public static string FailedLine(string title, int error) =>
        $"[XboxInstall] '{title}' install failed err=0x{error:X8} (no handoff)";

    public static Task RetryAsync(string title, Func<Task> startInstall, Action<string> log)
    {
        log($"[XboxInstall] '{title}' retry after a failed install");
        return startInstall();
    }

    public static bool Remove(string title, string? pfn, string? productId, Func<string?, string?, bool> dismiss, Action<string> log)
    {
        // A false result from dismiss is logged as the queue item being already gone.
        var cancelled = dismiss(pfn, productId);
        log($"[XboxInstall] '{title}' failed install removed (queue item {(cancelled ? "cancelled" : "already gone")})");
        return cancelled;
    }

    public static bool TileOffersOptions(bool downloading, bool holdsItem) => downloading && holdsItem;
    public static bool ShowCancelInGameOptions(bool holdsItem) => holdsItem;

    public static string FromLabel(CancelFrom from) => from == CancelFrom.Tile ? "tile" : "game-options";

    public static string ConfirmedLine(string title, CancelFrom from) =>
        $"[CancelDownload] confirmed '{title}' from={FromLabel(from)}";

    /// <summary>
    /// canCancel is computed as if downloading, so it always equals holdsItem.
    /// </summary>
    public static string OptionsPressedLine(string title, string? pfn, string? productId, bool holdsItem, string from) =>
        $"[DownloadTile] options on '{title}' pfn={pfn ?? "?"} productId={productId ?? "?"} "
        + $"holdsItem={holdsItem.ToString().ToLowerInvariant()} canCancel={TileOffersOptions(true, holdsItem).ToString().ToLowerInvariant()} from={from}";

    public static bool OnConfirmed(string title, string? pfn, CancelFrom from,
        Func<string?, string?, bool> cancel, Action<string> log)
    {
        log(ConfirmedLine(title, from));
        // cancel receives pfn and title, not a product id.
        return cancel(pfn, title);
    }
}
