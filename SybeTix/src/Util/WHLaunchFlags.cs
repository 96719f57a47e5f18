namespace SybeTix.Util;

/// <summary>
/// Reads the flag tokens LaunchOptionsCodec.Encode writes in front of a stored shortcut's
/// arguments (<c>--ZD_findGameWindow --ZD_foundGame --ZD_Streaming</c>) and keeps the rest as the
/// arguments.
/// </summary>
public sealed class WHLaunchFlags
{
  public bool FindGameWindow { get; }
  public bool FoundGame { get; }
  public bool IsStreaming { get; }

  /// <summary>The arguments with the flag tokens taken out, joined by single spaces.</summary>
  public string CleanArguments { get; }

  public WHLaunchFlags(string args)
  {
    var rest = new List<string>();
    foreach (var token in (args ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      if (token.Equals("--ZD_findGameWindow", StringComparison.OrdinalIgnoreCase)) FindGameWindow = true;
      else if (token.Equals("--ZD_foundGame", StringComparison.OrdinalIgnoreCase)) FoundGame = true;
      else if (token.Equals("--ZD_Streaming", StringComparison.OrdinalIgnoreCase)) IsStreaming = true;
      else rest.Add(token);
    }
    CleanArguments = string.Join(" ", rest);
  }
}
