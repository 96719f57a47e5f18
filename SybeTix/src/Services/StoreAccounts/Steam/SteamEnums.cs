namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>Which way a Steam install goes: refused, handed to the client by protocol, or headless.</summary>
public enum SteamInstallBranch
{
    Refused,
    Protocol,
    Headless
}

/// <summary>Which way a Steam uninstall goes; Refused when it may not run.</summary>
public enum SteamUninstallBranch
{
    Refused
}

/// <summary>Something an install launch tells the user beside its outcome.</summary>
public enum SteamInstallNotice
{
    WindowTurnedIntoProtocol
}

/// <summary>What reconciling the Steam link against the ObdaVel session decided (SteamLinkRule).</summary>
public enum SteamLinkChange
{
    None,
    NotVerified,
    Linked,
    AccountChanged,
    SignedOut
}

/// <summary>Why an owned-library read produced no payload.</summary>
public enum SteamFetchFailure
{
    Transient,
    KeyRejected,
    NotLinked,
    ProfilePrivate
}

/// <summary>The shape of a Steam art asset.</summary>
public enum SteamArtShape
{
    Portrait,
    Landscape
}

/// <summary>Where a Steam install folder name came from.</summary>
public enum InstallDirSource
{
    Catalog,
    ExistingFolder,
    Derived
}
