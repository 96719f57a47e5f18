using SybeTix.Services;
using SybeTix.Services.Containers;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// Sets the library going before the drive watcher starts: the card facts come from the
        /// watcher, the container map refresh and the boot scan start, a card is scanned when its
        /// drive arrives, and the views read the library again when a card comes or goes.
        /// </summary>
        private static void StartLibrary(SDDriveWatcher watcher)
        {
            CardDetection.Enumerate = watcher.GetInsertedCardIdsAsync;
            CardDetection.Log = line => Logger.Instance.Log(line);
            InstallReconciler.EnsureCardsKnownAsync = () => CardDetection.EnsureKnownAsync("install reconciler");
            InstallReconciler.Start();
            watcher.DriveArrived += drive => _ = ScanCardAsync(watcher, drive);
            watcher.CardRemoved += cardId =>
            {
                SDCardState.NotifyRemoved(cardId);
                GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
            };

            GameContainerService.StartRefresh();
            // The boot scan diffs against the inserted cards, so it runs once they are known.
            _ = Task.Run(async () =>
            {
                await CardDetection.EnsureKnownAsync("boot scan");
                await GameLibraryOrchestrator.Instance.EnsureStartedAsync();
            });
        }

        /// <summary>A card's games are scanned into the library, then the card is announced.</summary>
        private static async Task ScanCardAsync(SDDriveWatcher watcher, string drive)
        {
            var card = await GameLibraryOrchestrator.Instance.RunCardScanPipelineAsync(drive);
            if (card == null) return;
            SDCardState.LearnFromScan(card.CardId);
            await watcher.NotifyCardScannedAsync(drive, card.CardId, card.IsForeignDevice);
            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
        }
    }
}
