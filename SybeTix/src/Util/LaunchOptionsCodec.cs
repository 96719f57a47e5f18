/*
 * Decode splits a stored path on "?args=", keeping the text before it as the exe path and handing
 * the segment after it to WHLaunchFlags, whose cleaned arguments and three flags fill the options.
 * A path without the separator becomes the exe path with empty arguments. Encode builds the same
 * form, writing flag tokens in a fixed order before the arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Util;

/// <summary>
/// Converts between <see cref="LaunchOptions"/> and the stored path form
/// <c>exePath?args=[flag tokens] [arguments]</c>.
/// </summary>
public static class LaunchOptionsCodec
{
  private const string Sep = "?args=";
  private const string TokFindGameWindow = "--ZD_findGameWindow";
  private const string TokFoundGame = "--ZD_foundGame";
  private const string TokStreaming = "--ZD_Streaming";

  public static LaunchOptions Decode(string? storedPath)
  {
    var path = storedPath ?? string.Empty;
    var parts = path.Split(new[] { Sep }, StringSplitOptions.None);
    if (parts.Length < 2)
      return new LaunchOptions { ExePath = path, Arguments = string.Empty };

    var flags = new WHLaunchFlags(parts[1]);
    return new LaunchOptions
    {
      ExePath = parts[0],
      Arguments = flags.CleanArguments ?? string.Empty,
      TrackSpawnedGame = flags.FindGameWindow,
      TreatLaunchedAsGame = flags.FoundGame,
      StreamingSession = flags.IsStreaming,
    };
  }

  public static string Encode(LaunchOptions options)
  {
    var exePath = options.ExePath ?? string.Empty;
    // Collapses runs of spaces, so "a  b " becomes "a b" and whitespace-only arguments become
    // empty.
    var arguments = string.Join(" ",
      (options.Arguments ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

    bool hasFlags = options.TrackSpawnedGame || options.TreatLaunchedAsGame || options.StreamingSession;
    // With no flags and no arguments the bare exe path is stored, which Decode reads back
    // unchanged.
    if (!hasFlags && arguments.Length == 0)
      return exePath;

    var tokens = new List<string>();
    if (options.TrackSpawnedGame) tokens.Add(TokFindGameWindow);
    if (options.TreatLaunchedAsGame) tokens.Add(TokFoundGame);
    if (options.StreamingSession) tokens.Add(TokStreaming);
    if (arguments.Length > 0) tokens.Add(arguments);

    // For example, TrackSpawnedGame and StreamingSession with arguments "-w" give
    // "exe?args=--ZD_findGameWindow --ZD_Streaming -w".
    return exePath + Sep + string.Join(" ", tokens);
  }
}
