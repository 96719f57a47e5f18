namespace SybeTix.Services.StoreAccounts
{
    /// <summary>
    /// Where owned-game overview metadata is cached, one record per provider and provider game id.
    /// </summary>
    public interface IOwnedMetadataStore
    {
        /// <summary>The stored record, or null when there is none.</summary>
        OwnedMetadataRecord Read(string provider, string providerGameId);

        /// <summary>Stores the record, replacing any under the same key.</summary>
        void Write(OwnedMetadataRecord record);
    }
}
