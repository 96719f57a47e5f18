namespace SybeTix.Services.StoreAccounts.Xbox;

/// After our delete, suppress the picture-window Result-only blip (D-07) for the chosen entry.
public sealed class InstallSuppression
{
    /// <summary>
    /// At is the UTC time the delete was recorded and is what ages the entry out.
    /// </summary>
    private readonly record struct Entry(string Pfn, string ProductId, string InstanceId, DateTime At);
    private readonly List<Entry> _entries = new();

    public void Add(string pfn, string productId, string instanceId, DateTime nowUtc)
        => _entries.Add(new Entry(pfn, productId, instanceId, nowUtc));

    /// Remove any suppression recorded for a (pfn, productId) — called when we kick off our own
    /// install/repair of that title, so the next Result-only entry isn't wrongly suppressed.
    public void Clear(string pfn, string productId)
        => _entries.RemoveAll(e => Matches(e, null, pfn, productId));

    public bool IsSuppressed(string instanceId, string pfn, string productId, DateTime nowUtc)
    {
        // Expired entries are pruned on every query, so the list only grows between checks;
        // XboxProgressJoin.IsSuppressed decides the window from the recorded time.
        _entries.RemoveAll(e => !XboxProgressJoin.IsSuppressed(e.At, nowUtc));
        return _entries.Any(e => Matches(e, instanceId, pfn, productId));
    }

    public int Count => _entries.Count;

    /// <summary>
    /// A hit on any one non-empty key suppresses, so instance, package family name or product ID
    /// each suffice. Instance IDs compare case-sensitively; the other two ignore case. Clear passes
    /// a null instance, so it matches by title keys only.
    /// </summary>
    private static bool Matches(Entry entry, string? instanceId, string? pfn, string? productId)
        => (!string.IsNullOrEmpty(instanceId) && string.Equals(entry.InstanceId, instanceId, StringComparison.Ordinal))
           || (!string.IsNullOrEmpty(pfn) && string.Equals(entry.Pfn, pfn, StringComparison.OrdinalIgnoreCase))
           || (!string.IsNullOrEmpty(productId) && string.Equals(entry.ProductId, productId, StringComparison.OrdinalIgnoreCase));
}
