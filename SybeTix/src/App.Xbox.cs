using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// Sets the Xbox side going: the package watcher first (the install progress listens to
        /// it), then the install progress with the Recent-row installs and their provisional tiles
        /// that listen to it, and the Game Pass verdict asked again on account changes and resume.
        /// Each start runs once per process.
        /// </summary>
        private static void StartXbox()
        {
            XboxPackageWatcher.Start();
            XboxInstallProgressService.Start();
            RecentInstalls.Start();
            XboxProvisionalProducer.Start();
            GamePassAvailability.Watch();
        }
    }
}
