/*
 * Tracks Xbox tiles whose download finished but which stay shown until replaced, keyed by package
 * family name ignoring case. Finished records a pfn only while its tile is still in the row;
 * Replaced drops every waiting pfn for that package name, and TryRetire removes one and returns
 * its name. DownloadEnded separately marks pfns whose tile was already gone, and
 * ReplacedBeforeTheSync reports that mark once and clears it.
 */
namespace SybeTix.Services.StoreAccounts.Xbox;

public sealed class CompletingTiles
{
    private readonly Dictionary<string, string> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _endedAfterReplacement = new(StringComparer.OrdinalIgnoreCase);

    public bool Finished(string pfn, string packageName, Func<string, bool> tileStillInRow)
    {
        _waiting[pfn] = packageName;
        // Returns true with the entry kept; if the tile is already gone, the entry is undone and
        // false returned.
        if (tileStillInRow(packageName))
            return true;
        _waiting.Remove(pfn);
        return false;
    }

    public void Replaced(string packageName)
    {
        foreach (var pfn in _waiting.Where(kv => string.Equals(kv.Value, packageName, StringComparison.OrdinalIgnoreCase))
                                    .Select(kv => kv.Key)
                                    .ToList())
            _waiting.Remove(pfn);
    }

    public bool IsWaiting(string pfn) => _waiting.ContainsKey(pfn);

    public void DownloadEnded(string pfn, bool tileStillInRow)
    {
        if (tileStillInRow)
        {
            _endedAfterReplacement.Remove(pfn);
            return;
        }
        _endedAfterReplacement.Add(pfn);
    }

    public bool ReplacedBeforeTheSync(string pfn) => _endedAfterReplacement.Remove(pfn);

    public bool TryRetire(string pfn, out string packageName)
    {
        if (_waiting.Remove(pfn, out var name))
        {
            packageName = name;
            return true;
        }
        packageName = string.Empty;
        return false;
    }
}
