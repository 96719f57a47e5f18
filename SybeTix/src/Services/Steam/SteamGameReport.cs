namespace SybeTix.Services.Steam;

  /// <summary>
  /// The user-facing results of asking Steam about one installed game: how big
  /// it is on disk, and which build is installed. Either may be unknown.
  /// </summary>
  public readonly record struct SteamGameReport(
    string AppId,
    string? Name,
    string? InstallDir,
    long? SizeOnDiskBytes,
    long? BuildId)
  {
    /// <summary>Whether the manifest carried anything worth reporting.</summary>
    public bool HasAnything => InstallDir is not null || SizeOnDiskBytes is not null;
  }
