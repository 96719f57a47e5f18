using System;
using System.Collections.Generic;
using SybeTix.Models;

namespace SybeTix.Services;

/// <summary>
/// The folders a completed scan found, kept so a later pass can ask after them.
///
/// This is the memory the install-folder rule reads as "the scan found something".
/// A scan that finds nothing for a game leaves an earlier result for it in place
/// rather than discarding it.
/// </summary>
public sealed class ScannedInstallFolders
{
    /// <summary>
    /// Game ids from different library sources share one map, so the key carries the source and
    /// lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, string> _byKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// WhId entries are kept in a map of their own, so a game can be found even when its game id
    /// changed.
    /// </summary>
    private readonly Dictionary<int, string> _byWhId = new();

    /// <summary>
    /// A game recorded under both a key and a WhId is counted twice, so this is an entry count, not
    /// a game count.
    /// </summary>
    public int Count => _byKey.Count + _byWhId.Count;

    /// <summary>
    /// The folders each result named, folded on over the previous map, keyed by
    /// library source and game id with a WhId fallback.
    ///
    /// Entries of <paramref name="previous"/> are carried over and only overwritten by a
    /// result that names a folder, so a search that found nothing says nothing. WhIds
    /// are kept in a map of their own.
    /// </summary>
    public static ScannedInstallFolders Build(
        IEnumerable<(string LibrarySource, string GameId, int WhId, string InstallFolder)> scanned,
        ScannedInstallFolders? previous = null)
    {
        var map = new ScannedInstallFolders();

        if (previous != null)
        {
            // The previous entries are copied, not shared, so building a new map never alters the
            // old one.
            foreach (var kv in previous._byKey) map._byKey[kv.Key] = kv.Value;
            foreach (var kv in previous._byWhId) map._byWhId[kv.Key] = kv.Value;
        }

        foreach (var (librarySource, gameId, whId, installFolder) in scanned)
        {
            // A result with no folder is skipped, so it never overwrites an earlier folder for the
            // same game.
            if (string.IsNullOrWhiteSpace(installFolder)) continue;

            if (!string.IsNullOrEmpty(gameId))
                map._byKey[Key(librarySource, gameId)] = installFolder;

            // Zero and negative WhIds mean unresolved and are never stored, so they can never
            // match in Find.
            if (whId > 0)
                map._byWhId[whId] = installFolder;
        }

        return map;
    }

    /// <summary>
    /// The folder a scan named for this game, or null when it named none.
    ///
    /// The game id is tried first because it is what a scan result carries and so the
    /// safer identity; the WhId is the fallback for a row whose game id does not match
    /// the one the scan was keyed on. Returning null leaves the existing folder alone:
    /// the rule has nothing to act on.
    /// </summary>
    public string? Find(string? librarySource, string? gameId, int whId)
    {
        // A game-id hit wins over a WhId hit, even when the two name different folders.
        if (!string.IsNullOrEmpty(gameId) && _byKey.TryGetValue(Key(librarySource, gameId), out var byId))
            return byId;

        if (whId > 0 && _byWhId.TryGetValue(whId, out var byWh))
            return byWh;

        return null;
    }

    /// <summary>
    /// A null source gives ":id", which Build and Find produce alike, so lookups still agree.
    /// </summary>
    private static string Key(string? librarySource, string gameId) => $"{librarySource}:{gameId}";
}
