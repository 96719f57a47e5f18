/*
 * Turns a JSON body into a SteamOwnedPayload. Parse reads the top-level flags and the optional
 * "games" array, and three lenient readers return null or false when a property is absent or has
 * the wrong JSON kind, instead of throwing. SteamOwnedUnavailableException carries a fetch
 * failure, and its status is mapped through SteamOwnedMapping.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Steam
{
    public static class SteamOwnedResponse
    {
        public static SteamOwnedPayload Parse(string body)
        {
            // JsonDocument.Parse throws on malformed text, and nothing here catches it, so a bad
            // body reaches the caller.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            var games = new List<SteamOwnedTitle>();
            // A missing or non-array "games" gives an empty list, and any non-object entry is
            // skipped.
            if (root.TryGetProperty("games", out var array)
                && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in array.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    // A missing appid becomes 0 and missing playtime becomes 0, while Windows
                    // playtime and lastPlayed stay null.
                    games.Add(new SteamOwnedTitle(
                        Int64Of(item, "appid") ?? 0,
                        StringOf(item, "name"),
                        (int)(Int64Of(item, "playtimeMinutes") ?? 0),
                        (int?)Int64Of(item, "playtimeWindowsMinutes"),
                        Int64Of(item, "lastPlayed"),
                        StringOf(item, "iconUrl"),
                        TrueOf(item, "hasStats"),
                        StringOf(item, "installDir")));
                }
            }

            // Linked defaults to true: only an explicit JSON false unlinks, so a missing "linked"
            // or "linked": null both read as linked.
            return new SteamOwnedPayload(
                !root.TryGetProperty("linked", out var linked) || linked.ValueKind != JsonValueKind.False,
                StringOf(root, "visibility"),
                Int64Of(root, "fetchedAt") ?? 0,
                TrueOf(root, "stale"),
                (int)(Int64Of(root, "filtered") ?? 0),
                games);
        }

        private static long? Int64Of(JsonElement parent, string name)
        {
            // TryGetInt64 fails for fractional or out-of-range numbers such as 1.5, which yields
            // null.
            return parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var number)
                    ? number
                    : null;
        }

        private static string? StringOf(JsonElement parent, string name)
        {
            return parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }

        private static bool TrueOf(JsonElement parent, string name)
        {
            // Only a literal JSON true counts; the string "true" or the number 1 gives false.
            return parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.True;
        }
    }

    /// <summary>
    /// Owned reads that could not produce a payload, carrying the facts
    /// the account status moves on rather than a string to parse.
    /// </summary>
    public sealed class SteamOwnedUnavailableException : Exception, SybeTix.Services.StoreAccounts.IExpectedAccountState
    {
        public SteamOwnedUnavailableException(SteamFetchFailure failure, string message)
            : base(message)
        {
            Failure = failure;
        }

        public SteamFetchFailure Failure { get; }

        /// <summary>
        /// The status is derived from Failure on each read rather than stored.
        /// </summary>
        public AccountStatus Status => SteamOwnedMapping.StatusFor(Failure);
    }
}
