/*
 * Holds the OwnedGameMetadata table definition and the two statements that read and upsert one row
 * keyed by provider and provider game id, always on a connection the caller opens and disposes.
 * Read maps result columns by position, so the select list and the reader indices must change
 * together. Write turns a missing Text into NULL strings and zero playtimes, and Read turns a row
 * with nothing in it back into a null Text. The table must exist before either call.
 */
using System;
using System.Data.SQLite;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Data;

/// <summary>
/// The OwnedGameMetadata queries, on a caller's connection.
/// </summary>
internal static class OwnedMetadataSql
{
    /// <summary>
    /// The composite primary key gives each provider and provider game id pair a single row, which
    /// the upsert relies on to overwrite instead of adding duplicates.
    /// </summary>
    public const string CreateTable = "\r\n" +
        "CREATE TABLE IF NOT EXISTS OwnedGameMetadata (\r\n" +
        "    Provider              TEXT NOT NULL,\r\n" +
        "    ProviderGameId        TEXT NOT NULL,\r\n" +
        "    WhId                  INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    IgdbId                INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    Description           TEXT,\r\n" +
        "    Developer             TEXT,\r\n" +
        "    Publisher             TEXT,\r\n" +
        "    ReleaseDate           TEXT,\r\n" +
        "    Genre                 TEXT,\r\n" +
        "    PlaytimeMain          INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    PlaytimeExtra         INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    PlaytimeCompletionist INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    FetchedAt             INTEGER NOT NULL,\r\n" +
        "    PRIMARY KEY (Provider, ProviderGameId)\r\n" +
        ");";

    /// <summary>
    /// The reader indices in Read follow this list: 0 WhId, 1 IgdbId, 2 to 6 the text fields, 7 to
    /// 9 playtimes, 10 FetchedAt.
    /// </summary>
    private const string SelectOne = "\r\n" +
        "SELECT WhId, IgdbId, Description, Developer, Publisher, ReleaseDate, Genre, PlaytimeMain, PlaytimeExtra, PlaytimeCompletionist, FetchedAt\r\n" +
        "FROM OwnedGameMetadata WHERE Provider = @Provider AND ProviderGameId = @ProviderGameId;";

    /// <summary>
    /// INSERT OR REPLACE replaces a conflicting row outright, so every column comes from the new
    /// record and none is kept from the old one.
    /// </summary>
    private const string Upsert = "\r\n" +
        "INSERT OR REPLACE INTO OwnedGameMetadata\r\n" +
        "    (Provider, ProviderGameId, WhId, IgdbId, Description, Developer, Publisher, ReleaseDate, Genre, PlaytimeMain, PlaytimeExtra, PlaytimeCompletionist, FetchedAt)\r\n" +
        "VALUES\r\n" +
        "    (@Provider, @ProviderGameId, @WhId, @IgdbId, @Description, @Developer, @Publisher, @ReleaseDate, @Genre, @PlaytimeMain, @PlaytimeExtra, @PlaytimeCompletionist, @FetchedAt);";

    public static OwnedMetadataRecord Read(SQLiteConnection connection, string provider, string providerGameId)
    {
        using var cmd = new SQLiteCommand(SelectOne, connection);
        cmd.Parameters.AddWithValue("@Provider", provider);
        cmd.Parameters.AddWithValue("@ProviderGameId", providerGameId);
        using var reader = cmd.ExecuteReader();
        // No row for the key returns null.
        if (!reader.Read())
            return null;

        // The text columns allow NULL, and this maps NULL to null rather than calling GetString on
        // it.
        string Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        var text = new GameMetadataText(
            Text(2), Text(3), Text(4), Text(5), Text(6),
            reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9));
        // When no text field or playtime is set, Text comes back null, the same shape Write stores
        // for a null Text.
        return new OwnedMetadataRecord(
            provider, providerGameId,
            reader.GetInt32(0), reader.GetInt64(1),
            text.HasAny ? text : null,
            reader.GetInt64(10));
    }

    public static void Write(SQLiteConnection connection, OwnedMetadataRecord row)
    {
        GameMetadataText t = row.Text;
        using var cmd = new SQLiteCommand(Upsert, connection);
        cmd.Parameters.AddWithValue("@Provider", row.Provider);
        cmd.Parameters.AddWithValue("@ProviderGameId", row.ProviderGameId);
        cmd.Parameters.AddWithValue("@WhId", row.WhId);
        cmd.Parameters.AddWithValue("@IgdbId", row.IgdbId);
        // The object cast lets the null-coalescing step pick between a string and DBNull, so a
        // null Text or field is stored as NULL.
        cmd.Parameters.AddWithValue("@Description", t?.Description ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Developer", t?.Developer ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Publisher", t?.Publisher ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ReleaseDate", t?.ReleaseDate ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Genre", t?.Genre ?? (object)DBNull.Value);
        // A null Text stores 0 for each playtime.
        cmd.Parameters.AddWithValue("@PlaytimeMain", t?.PlaytimeMain ?? 0);
        cmd.Parameters.AddWithValue("@PlaytimeExtra", t?.PlaytimeExtra ?? 0);
        cmd.Parameters.AddWithValue("@PlaytimeCompletionist", t?.PlaytimeCompletionist ?? 0);
        cmd.Parameters.AddWithValue("@FetchedAt", row.FetchedAt);
        cmd.ExecuteNonQuery();
    }
}
