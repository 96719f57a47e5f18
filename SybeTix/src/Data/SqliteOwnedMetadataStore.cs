using System;
using System.Data.SQLite;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Data;

/// <summary>
/// SQLite metadata store. Opens a connection per call through the injected factory.
/// Writes replace the row keyed by provider and provider game id.
/// </summary>
internal sealed class SqliteOwnedMetadataStore : IOwnedMetadataStore
{
    private readonly Func<SQLiteConnection> _open;

    /// <summary>
    /// The factory runs on every Read and Write and must return an open connection. Each connection
    /// is disposed after its call.
    /// </summary>
    public SqliteOwnedMetadataStore(Func<SQLiteConnection> open) { _open = open; }

    public OwnedMetadataRecord Read(string provider, string providerGameId)
    {
        using var connection = _open();
        return OwnedMetadataSql.Read(connection, provider, providerGameId);
    }

    public void Write(OwnedMetadataRecord record)
    {
        using var connection = _open();
        OwnedMetadataSql.Write(connection, record);
    }
}
