using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// One store's account: link, status, unlink, owned games and achievements. Steam, Xbox and Epic
/// implement it; StoreAccountManager finds them by Provider.
/// </summary>
public interface IStoreAccountProvider
{
    StoreProvider Provider { get; }

    StoreCapabilities Capabilities { get; }

    /// <summary>True when the store is read through the ObdaVel server rather than directly.</summary>
    bool RequiresServerProxy { get; }

    /// <summary>Whether the account can be unlinked from here; StoreUnlink does nothing otherwise.</summary>
    bool OffersUnlink => false;

    // UI-only fields: read instead of testing the provider by name.
    AchievementPointsUnit PointsUnit => AchievementPointsUnit.None;

    bool ProgressIsPercent => false;

    Task<AccountStatus> GetStatusAsync();

    Task<LinkResult> LinkAsync(LinkOptions options, CancellationToken ct);

    Task UnlinkAsync();

    Task<IReadOnlyList<OwnedGame>> GetOwnedGamesAsync(CancellationToken ct);

    Task<IReadOnlyList<Achievement>> GetAchievementsAsync(string providerGameId, CancellationToken ct);
}

/// <summary>
/// An exception that ends a sync with a known account state rather than an error; the sync service
/// records <see cref="Status"/> and keeps the stored rows.
/// </summary>
public interface IExpectedAccountState
{
    AccountStatus Status { get; }
}
