/*
 * Picks the running process most likely to be a game's window. CalculateScore rates one process by
 * matching the game name's non-stop words against its window title and process name. It subtracts
 * points for excluded text and for "Launcher", and adds points for a large working set.
 * FindBestCandidate cleans the name and returns the top-scoring windowed process if that score
 * reaches minScore. FindFallbackCandidate skips scoring and takes the first windowed process that
 * passes the exclusion and launcher checks.
 */
using System.Diagnostics;

namespace SybeTix.Util;

public static class GameProcessScorer
{
    /// <summary>
    /// Example: game "The Witcher 3", title "The Witcher 3", process "witcher3" using 1500 MB.
    /// Title words give +2, process-name substrings give +4 and memory gives +4, for a total of 10.
    /// Any exception is swallowed, and the score reached up to that point is logged and returned.
    /// </summary>
    public static int CalculateScore(Process process, string gameName, List<string> excludedStrings)
    {
        int score = 0;

        try
        {
            var gameWords = gameName
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.ToLowerInvariant())
                .Where(w => !StopWords.Contains(w))
                .ToList();

            var titleWords = process.MainWindowTitle?
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.ToLowerInvariant())
                .ToList() ?? [];

            string processNameLower = process.ProcessName.ToLowerInvariant();

            // +1 punto por cada palabra relevante en el título
            foreach (var word in gameWords)
            {
                // Title words must equal a game word exactly after lowercasing, while the loop
                // below only needs the game word to appear anywhere inside the process name.
                if (titleWords.Contains(word))
                    score += 1;
            }

            // +2 puntos si alguna palabra aparece en el nombre del proceso
            foreach (var word in gameWords)
            {
                if (processNameLower.Contains(word))
                    score += 2;
            }

            // Penalizacion por texto excluido en el nombre del proceso
            if (excludedStrings.Any(ex => processNameLower.Contains(ex.ToLowerInvariant())))
                score -= 20;

            // Penalizacion si tiene "Launcher" en título
            if (process.MainWindowTitle.Contains("Launcher", StringComparison.OrdinalIgnoreCase))
                score -= 10;

            // Penalizacion si tiene "Launcher" en el nombre del proceso
            if (process.ProcessName.Contains("Launcher", StringComparison.OrdinalIgnoreCase))
                score -= 20;

            long memoryInMb = process.WorkingSet64 / 1024 / 1024;

            // The thresholds are strict and the MB value is floored, so exactly 2000 MB earns +4,
            // not +6.
            if (memoryInMb > 2000)
                score += 6;
            else if (memoryInMb > 1000)
                score += 4;
            else if (memoryInMb > 500)
                score += 2;

        }
        catch
        {
            // Ignoramos procesos que no se pueden acceder
        }

        Logger.Instance.Log($"GameProcessScorer - {process.ProcessName} - score:{score}");

        return score;
    }

    public static Process? FindBestCandidate(IEnumerable<Process> processes, string gameName, List<string> excludedStrings, int minScore = 1)
    {
        var gameNameWork = StringUtils.RemoveCopyrightCharacters(gameName);
        string gameNameForFiltering = gameNameWork.Replace(":","").Replace("'","").Replace("’","");

        // OrderByDescending is stable, so tied processes keep their input order. Because the list
        // is sorted, FirstOrDefault returns the top process, or null when even the top score is
        // below minScore.
        return processes
            .Where(p => p.MainWindowHandle != IntPtr.Zero)
            .Select(p => new
            {
                Process = p,
                Score = CalculateScore(p, gameNameForFiltering, excludedStrings)
            })
            .OrderByDescending(p => p.Score)
            .FirstOrDefault(p => p.Score >= minScore)?.Process;
    }

    public static Process? FindFallbackCandidate(IEnumerable<Process> processes, List<string> excludedStrings)
    {
        // Excluded strings are matched case-insensitively against the process name, and the first
        // match in input order wins.
        return processes
            .FirstOrDefault(p =>
                p.MainWindowHandle != IntPtr.Zero &&
                !excludedStrings.Any(ex => p.ProcessName.Contains(ex, StringComparison.OrdinalIgnoreCase)) &&
                !p.MainWindowTitle.Contains("Launcher", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The default comparer is case-sensitive, which is why game words are lowercased before this
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        "the", "of", "and", "a", "an", "in", "on", "to", "with", "at", "by", "for"
    };
}
