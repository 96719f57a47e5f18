namespace SybeTix.Services;

/// <summary>What an install lookup found (InstalledFlipWatch): an installed row, a row not installed, or no row.</summary>
public enum InstallLookupResult
{
    RowFound,
    NotInstalled,
    NotFound
}
