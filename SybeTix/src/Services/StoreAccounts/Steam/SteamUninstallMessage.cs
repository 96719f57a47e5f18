namespace SybeTix.Services.StoreAccounts.Steam
{
    // The reason-code vocabulary the Steam branch of the game-actions Uninstall
    // speaks, and the table the UI turns those codes into a sentence through.
    public static class SteamUninstallMessage
    {
        public const string FolderIsLink     = "folder-is-a-link";
        public const string GameRunning      = "game-running";
        public const string DownloadInFlight = "download-in-flight";
        public const string UnderSteam       = "obdavel-under-steam";
        public const string ShutdownTimeout  = "shutdown-timeout";
        public const string DeleteFailed     = "delete-failed";

        // The string-table KEY for a refused outcome's reason code, or null when
        // the outcome is not a refusal or was cancelled. A code not listed here
        // falls back to the generic failure key.
        public static string? KeyFor(SteamUninstallOutcome outcome)
        {
            // Only Refused outcomes get a message; any other branch yields null.
            if (outcome.Branch != SteamUninstallBranch.Refused)
                return null;

            // A cancelled refusal shows nothing, even when a reason code is set.
            if (outcome.Cancelled)
                return null;

            // Several plan codes share "steam_uninstall_files_not_found" because the user sees one
            // message for any unusable folder; the discard arm catches codes added later without a
            // key.
            return outcome.Reason switch
            {
                GameRunning                                  => "steam_uninstall_game_running",
                DownloadInFlight                             => "steam_uninstall_download_in_flight",
                UnderSteam                                   => "steam_uninstall_under_steam",
                ShutdownTimeout                              => "steam_uninstall_steam_open",
                DeleteFailed                                 => "steam_uninstall_files_in_use",
                FolderIsLink                                 => "steam_uninstall_folder_is_link",
                SteamUninstallPlan.NotInstalled              => "steam_uninstall_not_installed",
                SteamUninstallPlan.ManifestUnreadable        => "steam_uninstall_files_not_found",
                SteamUninstallPlan.FolderMissing             => "steam_uninstall_files_not_found",
                SteamUninstallPlan.FolderOutsideCommon       => "steam_uninstall_files_not_found",
                SteamUninstallPlan.NoInstallDir              => "steam_uninstall_files_not_found",
                SteamUninstallPlan.FolderShared              => "steam_uninstall_folder_shared",
                _                                            => "steam_uninstall_failed",
            };
        }
    }
}
