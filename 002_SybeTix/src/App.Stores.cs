using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// The store accounts (Xbox, Steam and Epic providers), then the Epic downloader: its queue
        /// and commit checks, the unfinished installs and updates left on the drives, and the
        /// startup update check against the linked account.
        /// </summary>
        private static void StartStores()
        {
            StoreAccountSyncService.Initialize();
            EpicDownloads.Register();
            EpicDownloads.PublishUnfinished();
            _ = EpicUpdateService.CheckAtStartupAsync(CancellationToken.None);
        }

        /// <summary>A running Epic download is paused on the way out; it resumes from its saved state.</summary>
        private static void StopStores() => EpicDownloads.PauseForShutdown(TimeSpan.FromSeconds(5));
    }
}
