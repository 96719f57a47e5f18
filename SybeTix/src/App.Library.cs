using SybeTix.Services;
using SybeTix.Services.Containers;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix
{
    public partial class App
    {
        /// <summary>
        /// Sets the library going before the drive watcher starts: the card facts come from the
        /// watcher, the container map refresh and the boot scan start, a card is scanned when its
        /// drive arrives (and a card that is not NTFS is told it cannot take Xbox installs), and the
        /// views read the library again when a card comes or goes.
        /// </summary>
        private static void StartLibrary(SDDriveWatcher watcher)
        {
            CardDetection.Enumerate = watcher.GetInsertedCardIdsAsync;
            CardDetection.Log = line => Logger.Instance.Log(line);
            InstallReconciler.EnsureCardsKnownAsync = () => CardDetection.EnsureKnownAsync("install reconciler");
            InstallReconciler.Start();
            watcher.DriveArrived += drive => _ = ScanCardAsync(watcher, drive);
            watcher.DriveArrived += XboxCardFormatNotice.OnDriveArrived;
            watcher.CardRemoved += cardId =>
            {
                SDCardState.NotifyRemoved(cardId);
                GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
            };

            GameContainerService.StartRefresh();
            // The boot scan runs once the inserted cards are known, so the views it refreshes show their games.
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
