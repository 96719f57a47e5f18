/*
 * Holds three helpers for Epic installs: a rule that picks the message key refusing an uninstall,
 * a lookup of a queue row's finished install folder, and a library refresh that retries once. If a
 * running scan makes the first refresh decline, the refresh waits for that scan to end and tries
 * again.
 */
namespace SybeTix.Services.Downloads.Epic;

using SybeTix.Services.DownloadQueue;

public static class EpicUninstallRule
{
    public const string GameRunning = "steam_uninstall_game_running";
    public const string FilesInUse = "steam_uninstall_files_in_use";
    public const string Failed = "uninstall_failed_body";
    public const string DownloadInFlight = "epic_uninstall_download_in_flight";

    /// <summary>
    /// A running game takes precedence over the download state; a Queued, Running or Paused
    /// download refuses; any other state, or null, yields null, which allows the uninstall.
    /// </summary>
    public static string? RefusalFor(bool gameRunning, EpicJobState? download) =>
        gameRunning ? GameRunning
        : download is EpicJobState.Queued or EpicJobState.Running or EpicJobState.Paused ? DownloadInFlight
        : null;
}

public static class EpicCardTarget
{
    /// <summary>
    /// Rows of any other provider get null without calling the lookup; the provider match is
    /// case-sensitive.
    /// </summary>
    public static string? InstallFolderOf(DownloadQueueRow row, Func<string, string?> finishedFolderOf) =>
        !string.Equals(row.Provider, "Epic", StringComparison.Ordinal)
            ? null
            : finishedFolderOf(row.ProviderGameId);
}

public sealed class RefreshFollowUp
{
    private readonly Func<Task<bool>> _tryRefresh;
    private readonly Func<Task> _scanEnded;
    private readonly Action<string> _log;

    public RefreshFollowUp(Func<Task<bool>> tryRefresh, Func<Task> scanEnded, Action<string> log)
    {
        _tryRefresh = tryRefresh;
        _scanEnded = scanEnded;
        _log = log;
    }

    /// <summary>
    /// Returns true when the first try ran; otherwise it returns the result of the single retry
    /// made after the scan ends.
    /// </summary>
    public async Task<bool> RunAsync(string reason)
    {
        if (await _tryRefresh().ConfigureAwait(false)) return true;
        _log("[EpicInstalls] library refresh for " + reason + " skipped by a running scan; once more when it ends");
        await _scanEnded().ConfigureAwait(false);
        var ran = await _tryRefresh().ConfigureAwait(false);
        _log(ran
            ? "[EpicInstalls] follow-up library refresh for " + reason + " ran"
            : "[EpicInstalls] follow-up library refresh for " + reason + " skipped: a scan that started after it covers it");
        return ran;
    }
}
