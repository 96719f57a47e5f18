using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// What the user sees while a store sync runs. Names are canonical in
/// OwnedGameStatusScreen.json; panels render from enum + payload, never freeform copy.
/// </summary>
public sealed record StoreSyncProgress(
    StoreProvider Provider,
    StoreSyncPhase Phase,
    int GameCount);
