using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// The store accounts (Xbox, Steam and Epic providers), then the Epic downloader: its queue
        /// and commit checks, the unfinished installs and updates left on the drives, and the
        /// startup update check against the linked account. Epic launch tickets left by an earlier
        /// run are deleted before any game starts.
        /// </summary>
        private static void StartStores()
        {
            var (_, ticketsLeft) = EpicOwnershipTokenFile.DeleteLeftovers(EpicOwnershipTokenFile.DirectoryUnder(AppPaths.UserDataRoot));
            if (ticketsLeft > 0) Logger.Instance.Log($"[Epic] {ticketsLeft} launch ticket(s) could not be deleted");
            StoreAccountSyncService.Initialize();
            EpicDownloads.Register();
            EpicDownloads.PublishUnfinished();
            _ = EpicUpdateService.CheckAtStartupAsync(CancellationToken.None);
        }

        /// <summary>A running Epic download is paused on the way out; it resumes from its saved state.</summary>
        private static void StopStores() => EpicDownloads.PauseForShutdown(TimeSpan.FromSeconds(5));
    }
}
