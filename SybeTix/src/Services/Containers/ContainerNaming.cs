using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.Containers;

/// <summary>
/// <c>ParentDisplayName</c> is the one name for the game across all of its containers; the
/// cleaned package name is used where no container names it.
/// </summary>
public static class ContainerNaming
{
    /// <summary>
    /// The container's title as its own file should store it, or null to leave the file alone.
    /// A map name replaces a stored name that differs from it; without one, a stored name is
    /// kept and a missing one takes the cleaned package name.
    /// </summary>
    public static string? NameToWrite(string? storedName, string? mapName, string? cleanPackageName)
    {
        // Blank trims the map name but not the stored one. A stored " Halo " against the map name
        // "Halo" differs, so "Halo" is written.
        var map = Blank(mapName);
        if (map is not null) return string.Equals(storedName, map, StringComparison.Ordinal) ? null : map;
        // A stored name with no map name is never overwritten.
        if (Blank(storedName) is not null) return null;
        // If all three are blank, the result is null and the file is left alone.
        return Blank(cleanPackageName);
    }

    /// <summary>
    /// The map's name when there is one, the cleaned package name otherwise.
    /// </summary>
    public static string ForScan(string? mapName, string cleanPackageName) =>
        Blank(mapName) ?? cleanPackageName;

    /// <summary>The one name across a set: the first container's non-blank parent name.</summary>
    public static string? MapName(IEnumerable<GameContainerTitle> titles) =>
        titles.Select(t => Blank(t.ParentDisplayName)).FirstOrDefault(n => n is not null);

    /// <summary>
    /// What to do with the art a store unit already has, decided from the account it is homed
    /// under now against the account that wrote it. No art, or no current account, keeps it.
    /// </summary>
    public static ArtAction ArtDecision(bool hasArt, string? artStoreId, string? currentStoreId)
    {
        var art = Blank(artStoreId);
        var current = Blank(currentStoreId);
        // Keep is decided before the art's own id is looked at.
        if (!hasArt || current is null) return ArtAction.Keep;
        // Art that records no account is taken over by the current one.
        if (art is null) return ArtAction.Adopt;
        // Account ids are compared case-insensitively after trimming.
        return string.Equals(art, current, StringComparison.OrdinalIgnoreCase) ? ArtAction.Keep : ArtAction.Drop;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public enum ArtAction { Keep, Adopt, Drop }
}
