/*
 * Turns a stored launch command into an argument list and, for a signed-in start, appends the
 * authentication and identity switches after the game's own arguments. SplitCommand does the
 * tokenizing that Bare and SignedIn both start from, and Describe builds a log line that shows
 * only the argument count and lengths, never the values.
 */
using System.IO;

namespace SybeTix.Services.Downloads.Epic;

public static class EpicLaunchArguments
{
    /// <summary>
    /// Splits on whitespace outside double quotes and keeps the quote characters in the token: `a
    /// "b c" d` gives a, "b c" and d. Runs of spaces give no empty tokens, and an unclosed quote
    /// runs to the end of the string.
    /// </summary>
    public static List<string> SplitCommand(string command)
    {
        var args = new List<string>();
        if (string.IsNullOrEmpty(command))
            return args;

        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        foreach (var c in command)
        {
            switch (c)
            {
                case '"':
                    inQuotes = !inQuotes;
                    current.Append(c);
                    break;
                default:
                    if (char.IsWhiteSpace(c) && !inQuotes)
                    {
                        if (current.Length > 0)
                        {
                            args.Add(current.ToString());
                            current.Clear();
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }

                    break;
            }
        }

        // Flushes the last token, which has no trailing whitespace to end it.
        if (current.Length > 0)
            args.Add(current.ToString());
        return args;
    }

    public static List<string> Bare(string launchCommand) => SplitCommand(launchCommand);

    public static List<string> SignedIn(string launchCommand, string exchangeCode, string appName, string? ownershipTokenFile, string displayName, string accountId, string locale, string sandboxId)
    {
        var args = SplitCommand(launchCommand);
        // The game's own arguments come first and the switches follow; -epicovt is added only when
        // a token file path was given.
        args.Add("-AUTH_LOGIN=unused");
        args.Add("-AUTH_PASSWORD=" + exchangeCode);
        args.Add("-AUTH_TYPE=exchangecode");
        args.Add("-epicapp=" + appName);
        args.Add("-epicenv=Prod");
        if (ownershipTokenFile != null)
            args.Add("-epicovt=" + ownershipTokenFile);
        args.Add("-EpicPortal");
        args.Add("-epicusername=" + displayName);
        args.Add("-epicuserid=" + accountId);
        args.Add("-epiclocale=" + locale);
        args.Add("-epicsandboxid=" + sandboxId);
        return args;
    }

    /// <summary>
    /// Logs argument lengths instead of contents because the signed-in list carries the exchange
    /// code.
    /// </summary>
    public static string Describe(string executable, IReadOnlyList<string> args, EpicLaunchMode mode) => $"[EpicLaunch] starting {Path.GetFileName(executable)} {(mode == EpicLaunchMode.Bare ? "bare" : "signed in")}, " + $"{args.Count} argument(s), lengths [{string.Join(",", args.Select(a => a.Length))}]";
}
