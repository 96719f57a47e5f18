using System.IO;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// An installed Xbox game the account's owned list does not name (a Game Pass title, a package from
/// elsewhere) gets an owned row keyed on its package family, so its achievements can be asked for.
/// The title id comes from <see cref="XboxTitleIdRule.Resolve"/>: the Game Pass catalog, then the
/// package's own MicrosoftGame.Config.
/// </summary>
public static class XboxInstalledTitleRow
{
    private const string Tag = "[XboxInstalledTitleRow]";

    /// <summary>True when a row was created for <paramref name="game"/>.</summary>
    public static bool Ensure(Game game)
    {
        if (!StoreGameLookup.TryGetStoreKey(game, out var provider, out var pfn) || provider != StoreProvider.Xbox)
            return false;
        // Only for a linked account, and never over a row the owned list already wrote.
        if (DatabaseHelper.GetStoreAccount(StoreProvider.Xbox)?.Status != AccountStatus.Linked
            || DatabaseHelper.GetOwnedGame(StoreProvider.Xbox, pfn) != null)
            return false;

        XboxGameConfig config = null;
        try
        {
            string path = string.IsNullOrEmpty(game.InstallFolder) ? null : Path.Combine(game.InstallFolder, XboxTitleIdRule.ConfigFileName);
            if (path != null && File.Exists(path)) config = XboxGameConfig.Parse(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} config of '{pfn}' unreadable: {ex.Message}");
        }

        string storeId = !string.IsNullOrWhiteSpace(game.StoreId) ? game.StoreId : config?.StoreId;
        string catalogTitleId = string.IsNullOrWhiteSpace(storeId) ? null : GamePassCatalogService.Entries
            .FirstOrDefault(e => string.Equals(e.StoreId, storeId, StringComparison.OrdinalIgnoreCase))?.XboxTitleId;
        var answer = XboxTitleIdRule.Resolve(null, catalogTitleId, config?.TitleId);
        // Without a title id there is nothing to ask the achievements service with.
        if (!answer.Known) return false;

        bool written = DatabaseHelper.UpsertOwnedGames(new[]
        {
            new OwnedGame
            {
                Provider = StoreProvider.Xbox,
                ProviderGameId = pfn,
                Title = game.DisplayTitle,
                StoreProductId = storeId,
                ProviderTitleId = answer.TitleId,
                SupportsAchievements = true,
            }
        }) > 0;
        if (written)
            Logger.Instance.Log($"{Tag} '{game.DisplayTitle}' {pfn}: row added, title id {answer.TitleId} from {answer.Origin}");
        return written;
    }

    /// <summary>Runs <see cref="Ensure"/> for every installed Xbox row that has no owned row yet.</summary>
    public static void EnsureInstalled()
    {
        if (DatabaseHelper.GetStoreAccount(StoreProvider.Xbox)?.Status != AccountStatus.Linked) return;
        var owned = DatabaseHelper.GetOwnedGamesIndexed(StoreProvider.Xbox);
        foreach (var pfn in DatabaseHelper.GetKnownXboxPackageFamilyIds())
        {
            if (owned.ContainsKey((StoreProvider.Xbox, pfn))) continue;
            var game = DatabaseHelper.FindGameByPackageFamily(pfn);
            if (game != null) Ensure(game);
        }
    }
}
