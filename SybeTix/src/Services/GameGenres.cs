namespace SybeTix.Services;

/// <summary>Where a title's genres come from: a comma-joined list or a list of parts. Both print as one line.</summary>
public static class GameGenres
{
    /// <summary>How many genres print before the rest collapse into a "+N".</summary>
    public const int MaxShown = 3;

    /// <summary>
    /// Genre names as IGDB serves them, with their Spanish names.
    /// A name without an entry prints as IGDB serves it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SpanishNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Point-and-click"] = "Apuntar y clicar",
        ["Fighting"] = "Lucha",
        ["Shooter"] = "Disparos",
        ["Music"] = "Música",
        ["Platform"] = "Plataformas",
        ["Puzzle"] = "Rompecabezas",
        ["Racing"] = "Carreras",
        ["Real Time Strategy (RTS)"] = "Estrategia en tiempo real",
        ["Role-playing (RPG)"] = "Rol",
        ["Simulator"] = "Simulación",
        ["Sport"] = "Deportes",
        ["Strategy"] = "Estrategia",
        ["Turn-based strategy (TBS)"] = "Estrategia por turnos",
        ["Tactical"] = "Táctico",
        ["Hack and slash/Beat 'em up"] = "Acción y combate",
        ["Quiz/Trivia"] = "Preguntas",
        ["Pinball"] = "Pinball",
        ["Adventure"] = "Aventura",
        ["Indie"] = "Indie",
        ["Arcade"] = "Arcade",
        ["Visual Novel"] = "Novela visual",
        ["Card & Board Game"] = "Cartas y mesa",
        ["MOBA"] = "MOBA",
    };

    /// <summary>A genre's Spanish name when it's in <see cref="SpanishNames"/>, itself (trimmed) otherwise.</summary>
    public static string ToSpanish(string? name) =>
        string.IsNullOrWhiteSpace(name) ? string.Empty : SpanishNames.TryGetValue(name.Trim(), out var spanish) ? spanish : name.Trim();

    /// <summary>The names a comma-joined string holds, cleaned and in order.</summary>
    public static List<string> Split(string? raw) => Clean((raw ?? string.Empty).Split(','));

    /// <summary>
    /// The same, for lists: each element may itself be comma-joined.
    /// </summary>
    public static List<string> Split(IEnumerable<string>? items) =>
        Clean((items ?? Enumerable.Empty<string>()).SelectMany(i => (i ?? string.Empty).Split(',')));

    /// <summary>Trimmed, de-duplicated and in order, empties out.</summary>
    private static List<string> Clean(IEnumerable<string> parts)
    {
        // Duplicates are dropped without case, keeping the first spelling and position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var part in parts)
        {
            var name = (part ?? string.Empty).Trim();
            // Pieces left empty by ",," or trailing commas are skipped.
            if (name.Length != 0 && seen.Add(name))
                names.Add(name);
        }
        return names;
    }

    /// <summary>One visible line: the first names joined with " · ", "+N" left for the rest. The localization is whoever maps an IGDB name to its own language.</summary>
    public static string Format(IEnumerable<string>? genres, Func<string, string>? localize = null, int max = MaxShown)
    {
        var names = Clean(genres ?? Enumerable.Empty<string>());
        if (names.Count == 0)
            return string.Empty;

        // A max below 1 still shows one name, so a non-empty list never prints just "+N".
        if (max < 1)
            max = 1;
        // A localizer that returns null falls back to the IGDB name.
        var shown = names.Take(max).Select(n => localize?.Invoke(n) ?? n);
        var line = string.Join(" · ", shown);
        // Five names with max 3 print the first three and "+2".
        var hidden = names.Count - Math.Min(max, names.Count);
        return hidden > 0 ? $"{line} +{hidden}" : line;
    }
}
