using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Containers;

/// <summary>
/// Tells a title's variant packages apart by the <c>.XXX.</c> suffix in a file name, where
/// XXX is the variant's ConfigSuffix.
/// </summary>
public static class ContainerSuffixRule
{
    /// <summary>The title whose ConfigSuffix appears as <c>.XXX.</c> in the given file
    /// name. Null when no suffix matches.</summary>
    public static GameContainerTitle? Resolve(string? fileName, IEnumerable<GameContainerTitle> titles)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        // Only the file name is searched, so a dotted folder in the path cannot match.
        var name = Path.GetFileName(fileName);
        // First match in the given order wins; a suffix contained in another's dots depends on
        // list order.
        foreach (var title in titles)
        {
            var suffix = title.ConfigSuffix;
            // The dots on both sides stop "EU" matching inside ".EUR.".
            if (!string.IsNullOrWhiteSpace(suffix) &&
                name.Contains($".{suffix.Trim()}.", StringComparison.OrdinalIgnoreCase))
                return title;
        }
        return null;
    }

    public enum Move { None, Reassign, Switch }

    /// <summary>What to do with an adopted title's row once its real folder is known: a row
    /// with no title key yet is reassigned, a key that disagrees with the resolved one is
    /// switched, a matching key stays.</summary>
    public static Move Decide(string? currentTitleKey, string? resolvedTitleKey)
    {
        // Null and empty differ: an empty key is not null, so it is switched, not reassigned.
        if (currentTitleKey == null) return Move.Reassign; // still the parent's URL
        return !string.Equals(currentTitleKey, resolvedTitleKey, StringComparison.OrdinalIgnoreCase)
            ? Move.Switch // folder and key disagree, the folder knows better
            : Move.None;
    }

    /// <summary>Resolves a catalog configuration directory to a fully qualified path, with
    /// its placeholders expanded. Null when it is empty, still holds a placeholder after
    /// expansion, or is not a valid path.</summary>
    public static string? ExpandDir(string? configDir, Func<string, string> expand)
    {
        if (string.IsNullOrWhiteSpace(configDir)) return null;
        var expanded = expand(configDir.Trim());
        // A '%' left after expansion means an unresolved placeholder, so no path is guessed.
        if (expanded.Contains('%')) return null;
        // GetFullPath throws on invalid characters or an empty result; both give null.
        try { return Path.GetFullPath(expanded); }
        catch (Exception) { return null; }
    }
}
