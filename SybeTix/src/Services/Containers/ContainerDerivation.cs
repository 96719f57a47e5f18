using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Models;

namespace SybeTix.Services.Containers;

// Which titles the store shows under an installed parent, derived from its content packs.
public static class ContainerDerivation
{
    // The first whitespace-delimited word of a pack's display name, trimmed; null when the
    // name is empty.
    public static string? PrefixOf(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        // Null separators split on any whitespace; the count of 2 leaves the rest of the name
        // unsplit, so "Halo  Infinite Pack" gives "Halo".
        var parts = displayName.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        return parts[0];
    }

    // The PrefixOf of every non-stub content pack under the parent, compared without case.
    public static IReadOnlySet<string> DetectedKeys(
        IEnumerable<XboxContentPack> packs, string parentIdentity)
    {
        // Keys are case-insensitive here, so "halo" and "HALO" from two packs count once.
        var detected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in packs)
        {
            // Stubs and packs of other parents add no key, so a placeholder pack never makes a
            // title appear installed.
            if (pack.IsStub ||
                !string.Equals(pack.ParentIdentity, parentIdentity, StringComparison.OrdinalIgnoreCase))
                continue;
            var key = PrefixOf(pack.DisplayName);
            if (key != null) detected.Add(key);
        }
        return detected;
    }

    // What the store shows, of our titles: those always present, and those whose key was
    // detected among the installed content packs.
    public static List<GameContainerTitle> Children(
        IReadOnlyList<GameContainerTitle> titles, IReadOnlySet<string> detected)
        => titles.Where(t => t.AlwaysPresent || detected.Contains(t.TitleKey)).ToList();

    // Detected keys that name no known title, in ordinal order. Logged; never invented.
    public static List<string> UnknownKeys(
        IReadOnlyList<GameContainerTitle> titles, IReadOnlySet<string> detected)
    {
        // Known keys match detected ones without case, the same comparer as DetectedKeys, or a
        // case difference would log a known title as unknown.
        var known = new HashSet<string>(titles.Select(t => t.TitleKey), StringComparer.OrdinalIgnoreCase);
        return detected
            .Where(k => !known.Contains(k))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();
    }

    // The identity of one title row under its parent: the parent identity, '#', the title key.
    public static string ChildGameId(string parentIdentity, string titleKey)
        => parentIdentity + "#" + titleKey;

    // The inverse of ChildGameId: null for anything that is not one of this parent's
    // children, never a guess.
    public static string? TitleKeyOf(string? childGameId, string parentIdentity)
    {
        if (childGameId == null) return null;
        // The '#' is part of the prefix, so parent "A" does not claim "AB#x".
        var prefix = parentIdentity + "#";
        // A bare "parent#" has no key and gives null rather than an empty key.
        return childGameId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               childGameId.Length > prefix.Length
            ? childGameId[prefix.Length..]
            : null;
    }
}
