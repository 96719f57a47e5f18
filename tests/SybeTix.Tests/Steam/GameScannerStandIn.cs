// Test-side stand-in for SybeTix.Services.GameScanner (the full scanner needs the database and the
// devices); SteamLibraryReader names it, and its LibraryPathsProbe hook replaces it in the tests.
namespace SybeTix.Services;

public sealed class GameScanner
{
    public GameScanner(bool preloadDb = false, bool rescanAllDevices = false, bool isSilentMode = false) { }
    public List<string> GetSteamLibraryPaths() => throw new NotSupportedException();
}
