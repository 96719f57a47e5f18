using System;
using System.Threading.Tasks;

namespace SybeTix.Services.StoreAccounts
{
    // Unlinking a store account: only offered by providers that support it,
    // and only for an account that is not already unlinked.
    public static class StoreUnlink
    {
        public static bool CanOffer(bool offersUnlink, AccountStatus status)
        {
            return offersUnlink && status != AccountStatus.NotLinked;
        }

        public static async Task<bool> RunAsync(IStoreAccountProvider provider, Action cancelRunningSync, Func<Task> clearStoredRows, Action raiseNotLinked, Action<string> log)
        {
            if (!provider.OffersUnlink)
            {
                log($"{provider.Provider} does not offer unlink; nothing cleared, the account stays linked");
                return false;
            }
            // The sync is stopped first, and rows are cleared only after UnlinkAsync returns.
            // NotLinked is raised last. If UnlinkAsync throws, nothing is cleared.
            cancelRunningSync();
            await provider.UnlinkAsync();
            await clearStoredRows();
            log($"{provider.Provider} unlinked");
            raiseNotLinked();
            return true;
        }
    }
}
