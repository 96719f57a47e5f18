namespace SybeTix.Services.StoreAccounts.GamePass;

/// <summary>Whether a title is in the Game Pass catalogue for this account.</summary>
public enum GamePassState { Unconfirmed, Available, Unavailable }

/// <summary>How a Game Pass entry matched an owned row.</summary>
public enum GamePassMatch { None, ByStoreId, ByTitleId }
