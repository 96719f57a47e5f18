/*
 * Resolves (namespace, catalog item id) keys to catalog entries through a cache loader, saver and
 * fetcher that the caller supplies. ResolveAsync splits the keys into fresh cached ones and stale
 * or uncached ones. It fetches the latter per namespace in batches, parses each answer with
 * EpicLibrary.ParseCatalog and saves what came back. It returns every entry with counts that the
 * record's ToString formats for the log.
 */
using System.Text.Json;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>What a catalog resolution produced: every entry known for the asked keys, and counts for the log.</summary>
internal sealed record EpicCatalogResolution(
    IReadOnlyDictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry> Entries,
    int Cached, int Fetched, int Missing, int FailedNamespaces)
{
    public override string ToString() =>
        $"{Entries.Count} entr{(Entries.Count == 1 ? "y" : "ies")} ({Cached} cached, {Fetched} fetched), {Missing} not in the catalog, {FailedNamespaces} namespace(s) not read";
}

/// <summary>
/// Resolves library keys against the catalog: a cached entry younger than <see cref="MaxAge"/> is
/// used as it is, the others are asked for per namespace in batches and stored. A namespace whose
/// answer is refused or unreadable keeps whatever the cache had for it.
/// </summary>
internal sealed class EpicCatalogResolver
{
    /// <summary>
    /// An entry fetched 8 days ago is past this limit and is fetched again; one from 6 days ago is
    /// used as it is.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Item ids per fetch: 120 stale ids in one namespace are asked for as 50, 50 and 20.
    /// </summary>
    public const int BatchSize = 50;

    private readonly Func<Dictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry>> _load;
    private readonly Action<IEnumerable<EpicCatalogEntry>> _save;
    private readonly Func<string, IReadOnlyList<string>, CancellationToken, Task<byte[]>> _fetch;

    public EpicCatalogResolver(
        Func<Dictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry>> load,
        Action<IEnumerable<EpicCatalogEntry>> save,
        Func<string, IReadOnlyList<string>, CancellationToken, Task<byte[]>> fetch)
    {
        _load = load;
        _save = save;
        _fetch = fetch;
    }

    public async Task<EpicCatalogResolution> ResolveAsync(IReadOnlyList<(string Namespace, string CatalogItemId)> keys, CancellationToken ct)
    {
        var cache = _load();
        var now = DateTimeOffset.UtcNow;
        var entries = new Dictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry>();
        int cached = 0, fetched = 0, missing = 0, failed = 0;
        var stale = new List<(string Namespace, string CatalogItemId)>();
        foreach (var key in keys)
        {
            if (cache.TryGetValue(key, out var entry) && now - entry.FetchedAt < MaxAge)
            {
                entries[key] = entry;
                cached++;
            }
            else
                stale.Add(key);
        }

        foreach (var group in stale.GroupBy(k => k.Namespace))
        {
            var ids = group.Select(k => k.CatalogItemId).ToList();
            var fresh = new List<EpicCatalogEntry>();
            try
            {
                for (int i = 0; i < ids.Count; i += BatchSize)
                {
                    var batch = ids.Skip(i).Take(BatchSize).ToList();
                    var answer = EpicLibrary.ParseCatalog(await _fetch(group.Key, batch, ct).ConfigureAwait(false), group.Key, now);
                    // Only the ids asked for in this batch are taken from the answer. An asked id
                    // the answer lacks is counted as missing below.
                    foreach (var id in batch)
                        if (answer.TryGetValue(id, out var e)) fresh.Add(e);
                }
            }
            catch (Exception ex) when (ex is JsonException or FormatException
                                       || ex is EpicAuthException { IsTransient: false, CredentialsRejected: false })
            {
                // The cached entries of this namespace, however old, still stand.
                failed++;
                // Only parse failures, and non-transient refusals that leave the credentials
                // standing, end up here. A transient or credentials-rejected EpicAuthException,
                // and any other exception, leaves ResolveAsync.
                Logger.Instance.Log($"[EpicLibrary] catalog for namespace {group.Key} not read ({ex.GetType().Name}); cached entries kept");
                // Entries that earlier batches of the same namespace returned are neither saved
                // nor returned here, and no key of the namespace counts as fetched or missing.
                foreach (var key in group)
                    if (cache.TryGetValue(key, out var old)) entries[key] = old;
                continue;
            }
            // Each namespace is saved as soon as it completes, so namespaces finished before a
            // later exception stay stored.
            if (fresh.Count > 0) _save(fresh);
            foreach (var e in fresh)
                entries[(e.Namespace, e.CatalogItemId)] = e;
            fetched += fresh.Count;
            // Ids the catalog did not answer are counted but get no entry, so they are absent from
            // Entries.
            missing += ids.Count - fresh.Count;
        }
        return new EpicCatalogResolution(entries, cached, fetched, missing, failed);
    }
}
