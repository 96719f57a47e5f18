using SybeTix.Services;
using SybeTix.Services.DownloadQueue;
using SybeTix.Util.Power;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// The download queue subscribes first, so the Steam watcher's first scan reaches it; the
        /// provisional producer replays what the watcher already published. After a wake the
        /// watcher recreates its folder watchers and reads every manifest again.
        /// </summary>
        private static void StartDownloads()
        {
            DownloadQueueService.Start();
            SteamProvisionalProducer.Attach(SteamUpdateWatcher.Instance);
            SteamUpdateWatcher.Instance.Start();
            SystemPowerNotifications.ResumeConfirmed += SteamUpdateWatcher.Instance.OnResume;
        }
    }
}
