/*
 * Builds a fake Steam install in a temporary folder, with a library list, app manifests and one
 * game folder. It checks that a game folder is found only when every step of that chain holds, and
 * how a path template expands.
 */
using BRITEZA.PlatformControl.Steam;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class SteamTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own tree and Dispose removes
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("steam").FullName;
    private readonly string _steam, _lib, _gameDir;

    public SteamTests()
    {
        _steam = Path.Combine(_root, "Steam");
        _lib = Path.Combine(_root, "Lib");
        _gameDir = Path.Combine(_lib, "steamapps", "common", "dota 2 beta");
        Directory.CreateDirectory(Path.Combine(_steam, "steamapps"));
        Directory.CreateDirectory(Path.Combine(_lib, "steamapps"));
        // Library 0 is the Steam folder holding app 10, and library 1 holds apps 570 and 620.
        File.WriteAllText(Path.Combine(_steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n" +
            $"  \"0\" {{ \"path\" \"{_steam}\" \"apps\" {{ \"10\" \"100\" }} }}\n" +
            $"  \"1\" {{ \"path\" \"{_lib}\" \"apps\" {{ \"570\" \"200\" \"620\" \"300\" }} }}\n}}\n");
        File.WriteAllText(Path.Combine(_lib, "steamapps", "appmanifest_570.acf"),
            "\"AppState\"\n{\n  \"appid\" \"570\"\n  \"installdir\" \"dota 2 beta\"\n}\n");
        // No Portal 2 folder is ever created, so this manifest points nowhere.
        File.WriteAllText(Path.Combine(_lib, "steamapps", "appmanifest_620.acf"),
            "\"AppState\"\n{\n  \"installdir\" \"Portal 2\"\n}\n");
        Directory.CreateDirectory(_gameDir);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void MissingStepsGiveNull()
    {
        Assert.Null(SteamGameLocator.TryGetGameDir(_steam, 999));   // in no library
        Assert.Null(SteamGameLocator.TryGetGameDir(_steam, 10));    // no manifest
        Assert.Null(SteamGameLocator.TryGetGameDir(_steam, 620));   // manifest left after uninstall
        Assert.Null(SteamGameLocator.TryGetGameDir(_root, 570));    // no libraryfolders.vdf
    }

    [Fact]
    public void TemplateExpandsSteamPlaceholdersCaseInsensitively()
    {
        string sep = Path.DirectorySeparatorChar.ToString();
        // Both placeholders expand regardless of case, and the forward slashes become the platform
        // separator.
        Assert.Equal(_gameDir + sep + "cfg" + sep + "570.cfg",
            SteamPathTemplate.Expand("%STEAMGAMEDIR%/cfg/%appid%.cfg", _steam, 570));
    }
}
