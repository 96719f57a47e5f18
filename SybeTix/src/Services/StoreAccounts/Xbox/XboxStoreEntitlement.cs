using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>One product's answer in a batched store check.</summary>
public readonly record struct StoreEntitlement(string ProductId, bool IsEntitled, EntitlementKind Kind)
{
    /// <summary>
    /// Fixed lower-case true/false and kind tokens keep log lines stable.
    /// </summary>
    public string ForLog() => $"productId={ProductId} entitled={(IsEntitled ? "true" : "false")} kind={Kind.ToString().ToLowerInvariant()}";

    public override string ToString() => ForLog();
}

/// <summary>
/// The answer to a batched store check: either the entitlements, or a failure reason with
/// an optional HRESULT.
/// </summary>
public sealed record StoreBatchAnswer(
    IReadOnlyList<StoreEntitlement>? Entitlements,
    string? Failure,
    int? ErrorHResult)
{
    /// <summary><c>true</c> when the store returned entitlements.</summary>
    public bool Answered => Entitlements is not null;

    /// <summary>
    /// Entitlements without a failure, so Answered is true.
    /// </summary>
    public static StoreBatchAnswer Of(IReadOnlyList<StoreEntitlement> entitlements) => new(entitlements, null, null);

    /// <summary>
    /// No entitlements, so Answered is false even when a reason is empty.
    /// </summary>
    public static StoreBatchAnswer Failed(string why, int? hresult = null) => new(null, why, hresult);
}

/// <summary>
/// Classification for the licensing fact, kept pure so the entitlement shapes are
/// unit-testable without a live <c>StoreContext</c>.
/// </summary>
public static class XboxEntitlement
{
    /// <summary>
    /// Whether this storefront account is licensed for <paramref name="productId"/>, and how.
    /// <paramref name="collectionJson"/> is the product's extended JSON data from the user collection.
    /// </summary>
    public static StoreEntitlement From(string productId, bool isInUserCollection, string? collectionJson)
    {
        // Items outside the collection are never classed, so Kind is Unknown whatever the JSON
        // says.
        if (!isInUserCollection) return new(productId, false, EntitlementKind.Unknown);
        return new(productId, true, KindOf(collectionJson));
    }

    private static EntitlementKind KindOf(string? collectionJson)
    {
        // An owned item with no usable payload still counts as entitled, with kind Unknown.
        if (string.IsNullOrWhiteSpace(collectionJson)) return EntitlementKind.Unknown;
        try
        {
            using var doc = JsonDocument.Parse(collectionJson);
            // A valid JSON array or scalar cannot carry the fields, so it is Unknown, not
            // Purchase.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return EntitlementKind.Unknown;

            // An empty or whitespace recurrence id counts as none.
            var hasRecurrence = doc.RootElement.TryGetProperty("recurrenceId", out var rec)
                                && rec.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(rec.GetString());
            var autoRenew = doc.RootElement.TryGetProperty("autoRenew", out var ar)
                            && ar.ValueKind == JsonValueKind.True;

            // A recurrence id marks a subscription, with or without auto-renew.
            if (hasRecurrence && autoRenew) return EntitlementKind.Subscription;
            // autoRenew does not change the result; any recurrence id gives Subscription.
            if (hasRecurrence) return EntitlementKind.Subscription;
            // Any readable object without a recurrence id, including {}, counts as a purchase.
            return EntitlementKind.Purchase;
        }
        catch
        {
            // Malformed JSON gives Unknown rather than an exception.
            return EntitlementKind.Unknown;
        }
    }

    /// <summary>
    /// One compact log line for a store answer — shapes only, never identity, and never
    /// the whole collection payload.
    /// </summary>
    public static string ProbeLine(string productId, bool isInUserCollection, string? collectionJson, int? errorHResult)
    {
        string? status = null, ownership = null, productKind = null;
        if (!string.IsNullOrWhiteSpace(collectionJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(collectionJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Only these three fields are read, filtered through SafeField, so the rest of
                    // the payload is never logged.
                    status = SafeField(doc.RootElement, "status");
                    ownership = SafeField(doc.RootElement, "ownershipType");
                    productKind = SafeField(doc.RootElement, "productKind");
                }
            }
            catch { status = "unreadable"; }
        }
        var line = $"productId={productId} inCollection={(isInUserCollection ? "true" : "false")} " +
                   $"status={status ?? "none"} ownershipType={ownership ?? "none"} productKind={productKind ?? "none"}";
        // The HRESULT prints as 8 hex digits; a negative value shows its two's-complement form,
        // e.g. -1 gives 0xFFFFFFFF.
        return errorHResult is { } h ? line + $" hresult=0x{h:X8}" : line;
    }

    /// <summary>
    /// A string field reduced to a short, enum-like token, or <c>null</c> when absent or empty.
    /// </summary>
    private static string? SafeField(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        // Only short, enum-like tokens.
        var s = new string((v.GetString() ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(32).ToArray());
        // A value with nothing left after filtering reads as absent.
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// The stored words must match FromStorage exactly; changing one turns saved values into
    /// Unknown.
    /// </summary>
    public static string ToStorage(EntitlementKind kind) => kind switch
    {
        EntitlementKind.Purchase => "purchase",
        EntitlementKind.Subscription => "subscription",
        _ => "unknown",
    };

    /// <summary>
    /// Exact, case-sensitive match; null or any other text gives Unknown.
    /// </summary>
    public static EntitlementKind FromStorage(string? stored) => stored switch
    {
        "purchase" => EntitlementKind.Purchase,
        "subscription" => EntitlementKind.Subscription,
        _ => EntitlementKind.Unknown,
    };
}
