using System.Linq;

namespace SybeTix.Util;

/// <summary>
/// What to run, and how ObdaVel should treat it afterwards. Decoded from a
/// stored shortcut <c>path</c> value by <see cref="LaunchOptionsCodec.Decode"/>:
/// this shape is the stable one, the on-disk format is not.
/// </summary>
public sealed class LaunchOptions
{
  /// <summary>Path as typed. ObdaVel does not resolve it; that is the caller's business.</summary>
  public string ExePath { get; init; } = string.Empty;

  /// <summary>Never null.</summary>
  public string Arguments { get; init; } = string.Empty;

  /// <summary>
  /// The window that opens is a child of what was launched, not the launch
  /// target itself, so find it rather than trusting what Start() returned.
  /// </summary>
  public bool TrackSpawnedGame { get; init; }

  /// <summary>
  /// The launch target's own window is the game's window.
  /// </summary>
  public bool TreatLaunchedAsGame { get; init; }

  /// <summary>
  /// Marks the launch as a streaming session.
  /// </summary>
  public bool StreamingSession { get; init; }
}
