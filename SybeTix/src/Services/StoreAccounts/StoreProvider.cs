namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// The store a game, account or download belongs to. Stored by name (ToString) in the database.
/// </summary>
public enum StoreProvider
{
    Xbox,
    Steam,
    Epic,
    ObdaVel,
    Local
}

/// <summary>Where a store account stands; stored by name in StoreAccounts.Status.</summary>
public enum AccountStatus
{
    NotLinked,
    Linked,
    ProfilePrivate,
    ProviderDown,
    TokenExpired,
    LinkExpired,
    Unlinked
}

/// <summary>Why a link attempt ended; None when it linked.</summary>
public enum LinkFailureReason
{
    None,
    Cancelled,
    Network,
    NetworkError,
    ProviderRejected,
    NoXboxProfile,
    ChildAccount,
    Failed,
    Unknown
}

/// <summary>Where a store sync run is.</summary>
public enum StoreSyncPhase
{
    Idle,
    Syncing,
    Saving,
    Done,
    Failed
}

/// <summary>Which tier an owned tile's art came from (OwnedTileArt).</summary>
public enum OwnedTileArtFrom
{
    None,
    OwnedRow,
    InstalledCover,
    CatalogSession
}

/// <summary>
/// The third-party launcher an Xbox catalog entry installs through. Kept under 10: XboxCatalog packs it
/// into the stored package state.
/// </summary>
public enum InstallLauncher
{
    None,
    EaApp,
    UbisoftConnect,
    BattleNet,
    RiotClient
}

/// <summary>How an entitlement is held.</summary>
public enum EntitlementKind
{
    Unknown,
    Purchase,
    Subscription
}

/// <summary>The unit an account's achievement points are counted in; None draws no points.</summary>
public enum AchievementPointsUnit
{
    None,
    Gamerscore,
    Xp
}

/// <summary>An achievement's state; parsed by name from the store's answer.</summary>
public enum AchievementState
{
    NotStarted,
    Achieved
}

/// <summary>Whether an install target volume can take an install.</summary>
public enum InstallTargetState
{
    Ready,
    NeedsSetup,
    Unsupported
}
