namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>One entry of the account's library pages; a missing field reads as "".</summary>
public sealed record EpicLibraryRecord(string Namespace, string CatalogItemId, string AppName)
{
    /// <summary>Only a record with all three ids can be asked about and installed.</summary>
    public bool IsComplete => Namespace.Length > 0 && CatalogItemId.Length > 0 && AppName.Length > 0;
}
