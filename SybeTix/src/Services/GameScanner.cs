/*
 * Finds installed games in Steam libraries, Steam shortcuts, Epic launcher manifests plus
 * ObdaVel's own Epic installs, and Windows packages, and turns each into a Game whose metadata
 * comes from preloaded database rows or from the web API, with art cached on disk.
 * GetInstalledGamesAsync runs the four store scans in a fixed order. Each scan passes install
 * paths through Wanted, which reads the shared _drive, _rescanAllDevices and lazily built _cards
 * state to decide whether an install belongs to this scan. GetInstalledGamesForDriveAsync narrows
 * a full scan to one drive by setting _drive around the call, then records the result in that
 * drive's .ZDCard manifest. RemoveFromCardManifests later deletes entries from those manifests.
 * Because _drive is instance state, one scanner should not run two scans at once.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.UI.ViewManagement;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.Steam;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix.Services
{
    /// <summary>
    /// Holds one scan's settings and caches. The DB rows and the card map are each read once and
    /// kept, so a fresh instance is needed to see changes to either.
    /// </summary>
    public class GameScanner
    {
        IGDBService igdbService;
        /// <summary>
        /// Per-folder size cache backed by imageCache/directorySize.json. It is recreated at the
        /// start of each GetInstalledGamesAsync, and the package scan uses it to skip small
        /// installs.
        /// </summary>
        DirectorySizeCache xbox_SizeCache;

        // Library rows by "LibrarySource:gameId", loaded when the scan is to reuse what the DB knows.
        private readonly Dictionary<string, Game> _known;
        private readonly bool _rescanAllDevices;
        private readonly bool _isSilentMode;
        // Set while one drive is scanned: only installs on it are taken.
        private string _drive;
        // The inserted cards by drive root, read once a scan asks: their installs are taken under their CardId.
        private Dictionary<string, string> _cards;

        /// <summary>
        /// preloadDb: a scan takes what the DB already knows of each game instead of asking the server
        /// (a game the DB does not know stays whId 0 for enrichment). rescanAllDevices: removable drives
        /// are scanned too; otherwise their installs are left to the card scan. isSilentMode: no log lines
        /// for the library read.
        /// </summary>
        public GameScanner(bool preloadDb = false, bool rescanAllDevices = false, bool isSilentMode = false)
        {
            _rescanAllDevices = rescanAllDevices;
            _isSilentMode = isSilentMode;
            // Only with preloadDb is _known built; LoadGameMetadata treats a null _known as the
            // signal to ask the server.
            if (preloadDb)
            {
                _known = new Dictionary<string, Game>(StringComparer.OrdinalIgnoreCase);
                // Rows come sorted by InstalledDevice descending, then by dbId, and TryAdd keeps
                // the first row for a key. When two rows share a source and id, the one with the
                // larger InstalledDevice wins, then the lower dbId. Keys ignore case, so Steam:570
                // and steam:570 are one entry. Rows with no gameId are skipped because they could
                // never match a scanned game.
                foreach (var row in DatabaseHelper.GetGamesWithLimitAndFilter("ORDER BY InstalledDevice DESC, dbId", 0))
                    if (!string.IsNullOrEmpty(row.gameId)) _known.TryAdd(row.LibrarySource + ":" + row.gameId, row);
            }
        }

        /// <summary>The drive roots that are ready (mounted and readable).</summary>
        public static List<string> ReadyDriveRoots()
            => DriveInfo.GetDrives().Where(d => { try { return d.IsReady; } catch { return false; } })
                .Select(d => d.RootDirectory.FullName).ToList();

        // Whether an install at this path belongs to this scan.
        private bool Wanted(string path)
        {
            // Launch paths and start folders can arrive wrapped in quotes, so the quotes are
            // trimmed before any prefix or root test.
            path = path?.Trim('"');
            // A game with no usable path is kept by a full scan but dropped by a single-drive
            // scan, since it cannot be shown to live on that drive.
            if (string.IsNullOrEmpty(path)) return _drive == null;
            // A drive scan uses a plain prefix test: with _drive E:\, the path E:\Games\X is taken
            // and D:\Games\X is not.
            if (_drive != null) return path.StartsWith(_drive, StringComparison.OrdinalIgnoreCase);
            if (_rescanAllDevices) return true;
            // In a full scan without rescanAllDevices, fixed and network drives are taken. A
            // removable drive is taken only if it carries an inserted card, so installs on unknown
            // sticks are left to the card scan. If the root cannot be inspected because the path
            // is bad or DriveInfo throws, the install is kept rather than lost.
            try { return new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Removable || CardOf(path) != null; }
            catch { return true; }
        }

        // The CardId of the inserted card (SDCardState) whose drive holds this path, else null.
        private string CardOf(string path)
        {
            // The card map is built on the first call and kept for the life of this scanner, so a
            // card inserted afterwards is not seen until a new GameScanner is made.
            if (_cards == null)
            {
                var cards = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        string manifestPath = Path.Combine(d.RootDirectory.FullName, CardManifestFileName);
                        // Only ready removable drives with a manifest at their root are read; for
                        // other drives the path is built but nothing is opened.
                        if (d.DriveType != DriveType.Removable || !d.IsReady || !File.Exists(manifestPath)) continue;
                        // Only ids that SDCardState reports as inserted enter the map, keyed by
                        // drive root such as E:\. A failure on one drive is logged and the others
                        // are still read.
                        string cardId = ZDCardManifestFile.Parse(File.ReadAllBytes(manifestPath), out _)?.CardId;
                        if (SDCardState.IsInserted(cardId)) cards[d.RootDirectory.FullName] = cardId;
                    }
                    catch (Exception ex) { Logger.Instance.LogError($"GameScanner - card on {d.Name} not read: {ex.Message}"); }
                }
                _cards = cards;
            }
            // The lookup key is the path's root as Path.GetPathRoot gives it: E:\Games\X gives
            // E:\, which equals that drive's RootDirectory.FullName. An empty path or a relative
            // path with no root returns null.
            string root = string.IsNullOrEmpty(path) ? null : Path.GetPathRoot(path.Trim('"'));
            return !string.IsNullOrEmpty(root) && _cards.TryGetValue(root, out var id) ? id : null;
        }

        /// <summary>Result of one drive's scan: the card it is, whether another device wrote it, and its games.</summary>
        public sealed record DriveScanResult(string CardId, bool IsForeignDevice, List<Game> Games);

        /// <summary>
        /// Name of the card manifest kept at a drive's root; both the card lookup and the drive
        /// scan read it there.
        /// </summary>
        private const string CardManifestFileName = ".ZDCard";

        /// <summary>
        /// Scans one removable drive. A drive with games becomes a card: its .ZDCard manifest is made
        /// when missing and lists the games found. A drive without a manifest and without games has no
        /// CardId.
        /// </summary>
        public async Task<DriveScanResult> GetInstalledGamesForDriveAsync(string drivePath)
        {
            // An existing manifest keeps the drive's CardId and DeviceId across scans; one that
            // fails to parse is logged and treated as absent.
            string manifestPath = Path.Combine(drivePath, CardManifestFileName);
            ZDCardManifest manifest = null;
            if (File.Exists(manifestPath))
            {
                manifest = ZDCardManifestFile.Parse(await File.ReadAllBytesAsync(manifestPath), out string problem);
                if (manifest == null) Logger.Instance.Log($"GameScanner - {drivePath}: .ZDCard unreadable ({problem})");
            }

            List<Game> games;
            // Setting _drive makes every store scan keep only installs under this root, and it
            // stops GetInstalledGamesAsync from assigning card ids itself. The finally block
            // restores the full-scan state even if a store scan throws.
            _drive = drivePath;
            try { games = await GetInstalledGamesAsync(); }
            finally { _drive = null; }

            // A drive with neither a readable manifest nor games is left untouched: no file is
            // written and the result has a null CardId. A drive whose manifest exists but has no
            // games found is still rewritten below, with an empty list.
            if (manifest == null && games.Count == 0)
                return new DriveScanResult(null, false, games);
            // A new card is made only here. It gets a fresh 32-hex-digit id (format N has no
            // dashes), the creation time in round-trip form, and this machine as the writing
            // device.
            manifest ??= new ZDCardManifest
            {
                CardId = Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.UtcNow.ToString("o"),
                DeviceId = ZDCardManifest.LocalDeviceId,
                DeviceLabel = Environment.MachineName,
            };
            // Every game shares one scan timestamp. The manifest's game list is replaced
            // wholesale, so games no longer on the drive drop out of it.
            string now = DateTime.UtcNow.ToString("o");
            // This is where a drive scan sets CardId: every game found on the drive gets the
            // manifest's id.
            foreach (var g in games) g.CardId = manifest.CardId;
            // Missing fields are stored as empty strings; the install path prefers the install
            // folder and falls back to the launch path.
            manifest.Games = games.Select(g => new ZDCardGame
            {
                GameId = g.gameId ?? string.Empty,
                Title = g.Title ?? string.Empty,
                Platform = g.LibrarySource ?? string.Empty,
                InstallPath = g.InstallFolder ?? g.Path ?? string.Empty,
                LastScanned = now,
            }).ToList();
            // A failed write is only logged. The result still carries the card id and games, even
            // for a card created in this call whose manifest was not saved.
            Exception failed = await ZDCardManifestFile.WriteAsync(manifest, manifestPath);
            if (failed != null) Logger.Instance.LogError($"GameScanner - {drivePath}: .ZDCard not written: {failed.Message}");
            // Foreign means the manifest names a DeviceId other than this machine's. A manifest
            // created in this call always matches, so a card can be foreign only when its manifest
            // was read from the drive.
            bool foreign = !string.Equals(manifest.DeviceId, ZDCardManifest.LocalDeviceId, StringComparison.OrdinalIgnoreCase);
            Logger.Instance.Log($"GameScanner - {drivePath}: cardId={manifest.CardId} {games.Count} game(s){(foreign ? ", foreign device" : "")}");
            return new DriveScanResult(manifest.CardId, foreign, games);
        }

        /// <summary>
        /// Takes games out of the manifests of the inserted cards they were on.
        /// </summary>
        public static async Task RemoveFromCardManifests(IEnumerable<(string CardId, string GameId, string Store, string Title)> entries, bool log)
        {
            // Entries without a CardId cannot be matched to any manifest and are dropped. The rest
            // are grouped per card, ignoring case, and the input is enumerated only once, here.
            var byCard = entries.Where(e => !string.IsNullOrEmpty(e.CardId))
                .GroupBy(e => e.CardId, StringComparer.OrdinalIgnoreCase).ToList();
            // With nothing to remove, no drive is touched.
            if (byCard.Count == 0) return;
            // Each ready drive's root manifest is checked, so the card's current drive letter need
            // not be known.
            foreach (string root in ReadyDriveRoots())
            {
                try
                {
                    string manifestPath = Path.Combine(root, CardManifestFileName);
                    if (!File.Exists(manifestPath)) continue;
                    var manifest = ZDCardManifestFile.Parse(await File.ReadAllBytesAsync(manifestPath), out _);
                    // A manifest that does not parse gives a null CardId, which matches no group
                    // because every key is non-empty, so that drive is skipped.
                    var gone = byCard.FirstOrDefault(c => string.Equals(c.Key, manifest?.CardId, StringComparison.OrdinalIgnoreCase));
                    if (gone == null) continue;
                    // A manifest game is removed when some entry for that card has the same GameId
                    // and a Store equal to the game's Platform, both ignoring case. For example,
                    // the entry (card A, 570, Steam) removes GameId 570 with Platform steam, but
                    // not GameId 570 with Platform Epic.
                    int removed = manifest.Games.RemoveAll(g => gone.Any(e =>
                        string.Equals(e.GameId, g.GameId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(e.Store, g.Platform, StringComparison.OrdinalIgnoreCase)));
                    // The file is rewritten only when something was actually removed.
                    if (removed == 0) continue;
                    Exception failed = await ZDCardManifestFile.WriteAsync(manifest, manifestPath);
                    // With log false, both the success line and the write-failure line are silent;
                    // a thrown exception is still logged below.
                    if (log)
                        Logger.Instance.Log(failed == null
                            ? $"[CardGames] cardId={manifest.CardId}: {removed} game(s) removed from the manifest ({string.Join(", ", gone.Select(e => e.Title))})"
                            : $"[CardGames] cardId={manifest.CardId}: manifest not written: {failed.Message}");
                }
                catch (Exception ex)
                {
                    // An unreadable or locked drive is logged, and the remaining drives are still
                    // processed.
                    Logger.Instance.LogError($"[CardGames] manifest on {root} not updated: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Runs the Steam, shortcut, Epic and package scans in that order and concatenates their
        /// results, with no de-duplication across stores. In a full scan without rescanAllDevices,
        /// each game then gets the CardId of the inserted card holding its install folder (or its
        /// launch path when there is no folder), or null. A drive scan or a rescan of all devices
        /// leaves CardId to others.
        /// </summary>
        public async Task<List<Game>> GetInstalledGamesAsync()
        {
            Logger.Instance.Log($"GameScanner GetInstalledGamesAsync init");

            // A new cache object is made for this path on each call, before the package scan that
            // uses it.
            string directorySizeCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imageCache/", "directorySize.json");
            xbox_SizeCache = new DirectorySizeCache(directorySizeCache);

            var games = new List<Game>();
            games.AddRange(await ScanSteamGamesAsync());
            games.AddRange(await ScanSteamShortcutsAsync());
            games.AddRange(await ScanEpicGamesAsync());
            games.AddRange(await ScanXboxGamesAsync());
            // A game the full scan found on an inserted card is that card's; one found off every card has none.
            if (_drive == null && !_rescanAllDevices)
                foreach (var g in games)
                    g.CardId = CardOf(g.InstallFolder ?? g.Path);
            return games;
        }

        /// <summary>
        /// Reads the active Steam user's shortcuts.vdf and makes a Manual game for each shortcut
        /// whose start folder passes Wanted. No Steam id, no file, or any exception ends the scan
        /// with the games collected so far.
        /// </summary>
        private async Task<List<Game>> ScanSteamShortcutsAsync()
        {
            Logger.Instance.Log("ScanSteamShortcutsAsync started");

            var games = new List<Game>();
            try
            {
                var activeSteamId64 = SteamAccountDetector.GetActiveSteamID();
                if (activeSteamId64 == null)
                {
                    Logger.Instance.Log("ScanSteamShortcutsAsync - Could not find Steam ID automatically.");
                    return games;
                }
                // The userdata folder is named by an account number: the detected 64-bit id minus
                // this fixed base. For example, an id ending ...265738 gives 10. A non-numeric id
                // makes long.Parse throw, and the catch below turns that into an empty result.
                var activeSteamId = (long.Parse(activeSteamId64) - 76561197960265728L).ToString();
                // Fallback install folder, used when the registry has no SteamPath value.
                string steamPath = @"C:\Program Files (x86)\Steam";
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null && key.GetValueNames().Contains("SteamPath"))
                    {
                        string rawPath = key.GetValue("SteamPath")?.ToString();
                        if (!string.IsNullOrEmpty(rawPath))
                        {
                            // The registry stores the path with forward slashes; they are turned
                            // into backslashes before the userdata path is built.
                            steamPath = rawPath.Replace('/', '\\');
                            Logger.Instance.Log($"ScanSteamShortcutsAsync - Steam registry path: {steamPath}");
                        }
                    }
                }
                string userSteamPath = Path.Combine(steamPath, "userdata", activeSteamId, "config", "shortcuts.vdf");
                if (File.Exists(userSteamPath))
                {
                    Logger.Instance.Log($"ScanSteamShortcutsAsync - Found shortcuts.vdf file for the active account.");
                }
                else
                {
                    Logger.Instance.Log($"ScanSteamShortcutsAsync - Could not find shortcuts.vdf file for the active account.");
                    return games;
                }
                SteamShortcutManager steamShortcutManager = new SteamShortcutManager(userSteamPath);
                Logger.Instance.Log($"ScanSteamShortcutsAsync - Games found in shortcuts: {steamShortcutManager.Shortcuts.Count}");
                foreach (var shortcut in steamShortcutManager.Shortcuts)
                {
                    // Non-null shortcuts whose start folder is not wanted are skipped; null ones
                    // fall through to the log in the else branch.
                    if (shortcut != null && !Wanted(shortcut.StartDir)) continue;
                    if (shortcut != null)
                    {
                        // Launch options are cut at the first IsHidden, and only the part before
                        // it becomes arguments: -fullscreen IsHidden 1 gives -fullscreen plus its
                        // trailing space. Options that start with IsHidden leave an empty first
                        // piece and no arguments.
                        string[] launchOptions = shortcut.LaunchOptions.Split(new[] { "IsHidden" }, StringSplitOptions.None);

                        string exeName = Path.GetFileName(shortcut.Exe);
                        string args = "";

                        if (launchOptions.Length > 0 && launchOptions[0].Length > 0)
                        {
                            // Arguments ride on the launch path as a ?args= suffix, for example
                            // C:\G\game.exe?args=-fullscreen.
                            args = "?args=" + launchOptions[0];
                        }

                        // The id is a SHA-256 hash of the shortcut's name: the same name gives the
                        // same id on every scan, and renaming the shortcut makes it a different
                        // game. LastPlayed is set to three days before the scan.
                        var game = new Game
                        {
                            gameId = StringUtils.Sha256Hash(shortcut.AppName),
                            Title = shortcut.AppName,
                            whId = 0,
                            igdbId = 0,
                            Description = "",
                            Developer = "",
                            Publisher = "",
                            ReleaseDate = "",
                            TimePlayed = TimeSpan.Zero,
                            LastPlayed = DateTime.Now.AddDays(-3.0),
                            LibrarySource = "Manual",
                            PackageFamilyId = "",
                            PackageappId = "",
                            InstallFolder = shortcut.StartDir,
                            Path = shortcut.Exe + args,
                            AutoPilot_Plus_ConfigId = -1,
                            AutoPilot_Plus = 0,
                            DisplayConfigPath = "", // Placeholder Exe logo
                            AutoPilot_Plus_UserChoice = 0,
                            dynamicLighting = false
                        };

                        // Metadata is applied before the game is added: from the DB rows when
                        // preloaded, otherwise from the web API.
                        games.Add(await LoadGameMetadata(game));
                        Logger.Instance.Log($"ScanSteamShortcutsAsync - Game Added: " + shortcut.AppName + " - ExeName: " + exeName + " - Path:" + shortcut.Exe);
                    }
                    else
                    {
                        Logger.Instance.Log("ScanSteamShortcutsAsync - shortcut = NULL");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("Error scanning Steam shortcut games: " + ex.Message + " StackTrace:" + ex.StackTrace);
            }

            Logger.Instance.Log("ScanSteamShortcutsAsync ended");
            return games;
        }

        /// <summary>
        /// The steamapps folders of every Steam library: the base install first, then those
        /// libraryfolders.vdf lists.
        /// </summary>
        public List<string> GetSteamLibraryPaths()
        {
            // Check Windows registry for Steam location
            string steamBasePath = @"C:\Program Files (x86)\Steam\steamapps";   // Default Steam path
            // A missing key is only logged, and the default path stays in use; key?. below keeps
            // the missing key from throwing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                if (key == null)
                {
                    if (!_isSilentMode) Logger.Instance.Log("[GameScanner] - Steam registry path could not be found.");
                }

                string raw = key?.GetValue("SteamPath") as string;
                if (raw != null)
                {
                    raw = raw.Replace('/', '\\');

                    // If it actually points to …\Steam\steamapps already, keep it;
                    // otherwise append steamapps
                    if (!raw.EndsWith("steamapps", StringComparison.OrdinalIgnoreCase))
                        steamBasePath = Path.Combine(raw, "steamapps");
                    else
                        steamBasePath = raw;

                    if (!_isSilentMode) Logger.Instance.Log("[GameScanner] - Steam registry path: " + steamBasePath);
                }
            }

            string libraryFoldersFile = Path.Combine(steamBasePath, "libraryfolders.vdf");
            // The base library is always scanned first; libraryfolders.vdf normally lists it too,
            // and a folder already in the list is not added again.
            List<string> steamLibraries = new List<string> { steamBasePath };

            if (File.Exists(libraryFoldersFile))
            {
                // libraryfolders.vdf is read line by line rather than parsed; any line containing
                // path is taken as a library entry.
                foreach (var line in File.ReadAllLines(libraryFoldersFile))
                {
                    if (line.Contains("path"))
                    {
                        // The line "path" "D:\\SteamLibrary" splits on quotes into five pieces.
                        // Piece 3 is D:\\SteamLibrary, and its doubled backslashes are collapsed
                        // to D:\SteamLibrary.
                        string libraryPath = ExtractLibraryPath(line);
                        // A folder that no longer exists, or a line with no value (empty string),
                        // is skipped. Otherwise the folder's steamapps subfolder is added, unless
                        // SamePath finds it already listed.
                        if (Directory.Exists(libraryPath) && !steamLibraries.Any(l => StoreAccounts.Steam.SteamLibraryFolders.SamePath(l, Path.Combine(libraryPath, "steamapps"))))
                        {
                            steamLibraries.Add(Path.Combine(libraryPath, "steamapps"));
                        }
                    }
                }
            }

            return steamLibraries;
        }

        /// <summary>
        /// Collects one game per appmanifest_*.acf in each wanted Steam library. A manifest that
        /// does not parse or is filtered out gives null and is left out. An exception from any
        /// library ends the scan, returning the games added before it.
        /// </summary>
        private async Task<List<Game>> ScanSteamGamesAsync()
        {
            Logger.Instance.Log("ScanSteamGamesAsync started");

            var steamGames = new List<Game>();

            try
            {
                List<string> steamLibraries = GetSteamLibraryPaths();
                // The catalog is told which games these libraries hold (once per change, on the thread pool).
                SteamGameReportService.ReportInstalled(steamLibraries.Where(Wanted));

                // Wanted is applied to the steamapps folder, so in a drive scan a library on
                // another drive is never listed.
                foreach (var libraryPath in steamLibraries.Where(Wanted))
                {
                    var appManifests = Directory.GetFiles(libraryPath, "appmanifest_*.acf");
                    foreach (var manifestFile in appManifests)
                    {
                        var game = await ParseGameManifestAsync(manifestFile);
                        if (game != null)
                        {
                            steamGames.Add(game);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error scanning Steam games: {ex.Message} StackTrace:{ex.StackTrace}");
            }

            Logger.Instance.Log("ScanSteamGamesAsync ended");
            return steamGames;
        }

        /// <summary>
        /// Pulls name, LastUpdated, appid and installdir out of one app manifest by testing each
        /// line for the quoted key; a key seen on several lines keeps the last value. Returns null
        /// for redistributables, a missing appid, the one excluded app, or any read or parse error.
        /// </summary>
        private async Task<Game?> ParseGameManifestAsync(string manifestPath)
        {
            try
            {
                var lines = File.ReadAllLines(manifestPath);
                string name = string.Empty;
                DateTime lastUpdated = DateTime.MinValue;
                string steamAppId = string.Empty;
                string installDir = string.Empty;

                foreach (var line in lines)
                {
                    if (line.Contains("\"name\""))
                    {
                        name = ExtractValue(line);
                    }
                    // LastUpdated is in Unix seconds; a non-numeric value leaves LastPlayed at
                    // DateTime.MinValue.
                    if (line.Contains("\"LastUpdated\"") && long.TryParse(ExtractValue(line), out long lastUpdatedTimestamp))
                    {
                        lastUpdated = DateTimeOffset.FromUnixTimeSeconds(lastUpdatedTimestamp).DateTime;
                    }
                    if (line.Contains("\"appid\""))
                    {
                        steamAppId = ExtractValue(line);
                    }
                    if (line.Contains("\"installdir\""))
                    {
                        installDir = ExtractValue(line);
                    }
                }

                // Entries without an appid, or whose name contains Common Redistributables, are
                // not games and fall through to return null.
                if (!string.IsNullOrEmpty(steamAppId) && !name.Contains("Common Redistributables"))
                {
                    // int.Parse throws on a non-numeric appid; the catch logs it and the manifest
                    // yields no game.
                    int intSteamAppId = int.Parse(steamAppId);
                    name = StringUtils.RemoveCopyrightCharacters(name);
                    Logger.Instance.Log($"Steam game found - ID:{intSteamAppId} Title:'{name}'");

                    // This title and app id pair is dropped only on an exact match of both;
                    // LoadGameMetadata looks the same app id up under another name.
                    if (name.Equals("Call of Duty: Modern Warfare II | Warzone 2.0") && intSteamAppId == 1938090)
                    {
                        Logger.Instance.Log($"Ignoring game '{name}'");
                        return null;
                    }

                    // InstallFolder sits beside the manifest under common, for example
                    // D:\SteamLibrary\steamapps\common\MyGame. With no installdir it stays null,
                    // and because Path is unset too, the full-scan card lookup finds no card for
                    // the game.
                    Game game = new Game
                    {
                        gameId = steamAppId,
                        Title = name,
                        whId = 0,
                        igdbId = 0,
                        Description = "",
                        Developer = "",
                        Publisher = "",
                        ReleaseDate = "",
                        TimePlayed = TimeSpan.Zero,
                        LastPlayed = lastUpdated,
                        LibrarySource = "Steam",
                        PackageFamilyId = "",
                        PackageappId = "",
                        InstallFolder = installDir.Length > 0 ? Path.Combine(Path.GetDirectoryName(manifestPath), "common", installDir) : null,
                        AutoPilot_Plus_ConfigId = 0,
                        AutoPilot_Plus = 0,
                        DisplayConfigPath = "",
                        AutoPilot_Plus_UserChoice = 0
                    };
                    return await LoadGameMetadata(game);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error parsing manifest {manifestPath}: {ex.Message}");
            }
            return null;
        }

        private async Task<string?> GetSteamGridDBImageAsync(string gameName, string type)
        {
            try
            {
                using var client = new HttpClient();
                string searchUrl = $"https://www.steamgriddb.com/search/{gameName}";

                var response = await client.GetAsync(searchUrl);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    int imgStart = content.IndexOf($"class=\"{type}\"");

                    if (imgStart != -1)
                    {
                        int srcStart = content.IndexOf("src=\"", imgStart) + 5;
                        int srcEnd = content.IndexOf("\"", srcStart);
                        string imageUrl = content.Substring(srcStart, srcEnd - srcStart);
                        return imageUrl.StartsWith("http") ? imageUrl : "https://www.steamgriddb.com" + imageUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching image from SteamGridDB for {gameName}: {ex.Message}");
            }
            return "https://via.placeholder.com/400x600";
        }

        private string ExtractLibraryPath(string line)
        {
            var parts = line.Split('"');
            return parts.Length > 3 ? parts[3].Replace("\\\\", "\\") : string.Empty;
        }

        /// <summary>
        /// Returns the fourth quote-delimited piece: a line "appid" "570" gives 570. A line with
        /// fewer than four pieces gives an empty string.
        /// </summary>
        private string ExtractValue(string line)
        {
            var parts = line.Split('"');
            return parts.Length > 3 ? parts[3] : string.Empty;
        }

        /// <summary>
        /// Maps imageCache\42_hero.jpg to imageCache\42_hero_blur.jpg; the replace applies to every
        /// _hero in the name.
        /// </summary>
        private static string GetBlurredImagePath(string originalPath)
        {
            string dir = Path.GetDirectoryName(originalPath);
            string nameNoExt = Path.GetFileNameWithoutExtension(originalPath);
            string ext = Path.GetExtension(originalPath);

            // If the base name ends in "_hero" convert to "_hero_blur"
            string blurBase = nameNoExt.Replace("_hero", "_hero_blur");

            return Path.Combine(dir, blurBase + ext);
        }

        /// <summary>
        /// Loads the whole image, blurs it in place, and saves it in the format implied by the
        /// output extension. A locked output file is logged and the existing blur file is left as
        /// it is. Load failures reach the caller.
        /// </summary>
        private static void ApplyGaussianBlur(string inputPath, string outputPath)
        {
            // std dev value adjusts the blur strength
            using (var image = Image.Load(inputPath))
            {
                image.Mutate(x => x.GaussianBlur(75f));

                try
                {
                    image.Save(outputPath);
                }
                catch (IOException e)
                {
                    Logger.Instance.Log("ApplyGaussianBlur - " + outputPath + " Blur image used by another process");
                }
            }
        }

        /// <summary>
        /// Downloads the whole image into memory and stores it in imageCache as {id}_{type}{ext}:
        /// id 42, type grid and a .jpg URL give 42_grid.jpg, and a null id gives _grid.jpg.
        /// Download failures reach the caller. If the target file is locked, the bytes go to
        /// 42_grid_update.jpg instead, but the returned path is still the main one.
        /// </summary>
        private async Task<string> saveImage(string imageUrl, int? igdb_id, string imgType)
        {
            Console.WriteLine("Downloading image from: " + imageUrl);

            using var httpClient = new HttpClient();

            byte[] imageBytes = await httpClient.GetByteArrayAsync(imageUrl);
            var imageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imageCache");

            if (!Directory.Exists(imageDirectory))
                Directory.CreateDirectory(imageDirectory);

            // The extension comes from the URL path alone, so a query string is ignored, and a URL
            // without an extension gives a file without one.
            var imageExtension = Path.GetExtension(new Uri(imageUrl).AbsolutePath);

            var imagePath = Path.Combine(imageDirectory, $"{igdb_id}_{imgType}{imageExtension}");
            var blockedImagePath = Path.Combine(imageDirectory, $"{igdb_id}_{imgType}_update{imageExtension}");

            try
            {
                await File.WriteAllBytesAsync(imagePath, imageBytes);
            }
            catch (IOException e)
            {
                Logger.Instance.Log("Using temporary image " + blockedImagePath);
                await File.WriteAllBytesAsync(blockedImagePath, imageBytes);
            }

            return imagePath;
        }

        /// <summary>
        /// Fills in a scanned game's metadata and returns the same object. Without preloaded rows
        /// it asks the web API for the game by name, store and store id and applies what comes
        /// back; when the server has nothing, the game stays at whId 0. The API call sits outside
        /// the try, so its exceptions reach the scan loops.
        /// </summary>
        public async Task<Game> LoadGameMetadata(Game _game)
        {
            // A preloaded scan asks no server: a game the DB knows takes its stored metadata,
            // any other stays whId 0 for enrichment.
            if (_known != null)
            {
                // The key has the constructor's form, such as Steam:570, matched ignoring case. A
                // game with no id or no matching row is returned unchanged.
                if (!string.IsNullOrEmpty(_game.gameId) && _known.TryGetValue(_game.LibrarySource + ":" + _game.gameId, out var row))
                    FromKnown(_game, row);
                return _game;
            }
            Logger.Instance.Log($"LoadGameMetadata - ID:{_game.gameId} Title:'{_game.Title}'");
            string gameName = _game.Title;
            // This app id is looked up under a different title. Only the lookup name changes; the
            // game's own Title is kept.
            if (_game.gameId == "1938090")
            {
                gameName = "Call of Duty: Black Ops 6";
            }

            Dictionary<string, object> res = new Dictionary<string, object>
            {
                { "name", gameName },
                { "store", _game.LibrarySource },
            };
            // Manual, Epic and Steam games send their id as store_id, and Xbox games as
            // package_family_id. Any other source sends only name and store.
            switch (_game.LibrarySource)
            {
                case "Manual":
                    res.Add("store_id", _game.gameId);
                    break;
                case "Epic":
                case "Steam":
                    res.Add("store_id", _game.gameId);
                    break;
                case "Xbox":
                    res.Add("package_family_id", _game.gameId);
                    break;
            }

            GameData gameData = await SybeTixWebAPI.GetGameWHID(res);

            Logger.Instance.Log($"LoadGameMetadata - ID:{_game.gameId} Title:'{_game.Title}' - gameData = null {gameData == null} Game:{gameData?.Game == null} Add:{gameData?.Add}");

            try
            {
                if (gameData != null)
                {
                    if (gameData.Game != null)
                    {
                        // libraryAdd is true only when the server's Add flag is exactly 1.
                        _game.libraryAdd = gameData.Add == 1;
                        // Art download and date parsing failures are caught below and logged. The
                        // game is still returned, possibly with only part of the server data
                        // applied.
                        await ApplyServerMetadataAsync(_game, gameData.Game);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("LoadGameMetadata - Exception: " + (_game.Title ?? "Unknown") + ": " + ex.Message);
            }
            return _game;
        }

        /// <summary>
        /// Applies a server game record to a game: art downloaded into the image cache (with a blurred
        /// hero), WHId, catalogue ids, compatibility and the text fields. Throws on a failed download or
        /// a malformed release date, leaving the rest unset.
        /// </summary>
        public async Task ApplyServerMetadataAsync(Game _game, ApiGame apiGame)
        {
        // The three paths start empty, so a record lacking one kind of art stores an empty path
        // for it.
        string logoImagePath = "";
        string gridImagePath = "";
        string heroImagePath = "";
        if (apiGame.Images.Count > 0)
        {
            foreach (var image in apiGame.Images)
            {
                // An IGDB image id becomes a CDN URL for a cover (type 1) or a 1080p hero (type
                // 2); a type 0 entry with an id is ignored. Otherwise a full ImageUrl is
                // downloaded as logo (0), grid (1) or hero (2). Several images of one type write
                // the same file, so the last one wins.
                if (image.ImageId != "")
                {
                    switch (image.Type)
                    {
                        case 1:
                            gridImagePath = await saveImage($"https://images.igdb.com/igdb/image/upload/t_cover_big/" + image.ImageId + ".jpg", apiGame.Id, "grid");
                            break;
                        case 2:
                            heroImagePath = await saveImage($"https://images.igdb.com/igdb/image/upload/t_1080p/" + image.ImageId + ".jpg", apiGame.Id, "hero");
                            break;
                    }
                }
                else if (image.ImageUrl != "")
                {
                    switch (image.Type)
                    {
                        case 0:
                            logoImagePath = await saveImage(image.ImageUrl, apiGame.Id, "logo");
                            break;
                        case 1:
                            gridImagePath = await saveImage(image.ImageUrl, apiGame.Id, "grid");
                            break;
                        case 2:
                            heroImagePath = await saveImage(image.ImageUrl, apiGame.Id, "hero");
                            break;
                    }
                }
            }
        }

        string blurredHeroImagePath = "";
        // The blurred copy is made only when a hero was saved, and it runs synchronously before
        // any field is set.
        if (!string.IsNullOrEmpty(heroImagePath))
        {
            blurredHeroImagePath = GetBlurredImagePath(heroImagePath);
            ApplyGaussianBlur(heroImagePath, blurredHeroImagePath);
        }

        _game.AvgColor = "";

        _game.whId = apiGame.Id;
        _game.igdbId = apiGame.IgdbId;
        _game.AutoPilot_Plus = apiGame.AutoPilot_Plus;
        _game.DisplayConfigPath = apiGame.DisplayConfigPath;
        _game.Description = apiGame.Synopsis;
        _game.HeroImagePath = heroImagePath;
        _game.GridImagePath = gridImagePath;
        _game.LogoImagePath = logoImagePath;
        _game.BlurredHeroImagePath = blurredHeroImagePath;
        // Genres arrive as one comma-separated string: Action, RPG becomes [Action, RPG], and an
        // empty string gives a single empty entry.
        _game.Genre = apiGame.Genres.Split(',').Select(g => g.Trim()).ToList();
        _game.Developer = apiGame.Developer;
        _game.Publisher = apiGame.Publisher;

        // The release date must be in yyyy-MM-dd form and is redisplayed as month abbreviation,
        // day and year, so month 03 day 05 reads Mar 05 followed by the year. Any other format
        // throws, and a blank value gives N/A.
        if (!string.IsNullOrWhiteSpace(apiGame.ReleaseDate))
        {
            DateTime releaseDateTime = DateTime.ParseExact(apiGame.ReleaseDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            _game.ReleaseDate = releaseDateTime.ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            _game.ReleaseDate = "N/A";
        }
        }

        // Takes what the DB knows of a scanned game; where and how it is installed stay the scan's.
        private static void FromKnown(Game g, Game row)
        {
            g.dbId = row.dbId;
            g.whId = row.whId;
            g.igdbId = row.igdbId;
            g.libraryAdd = row.libraryAdd;
            // The DB title replaces the scanned one unless the row's title is empty.
            g.Title = string.IsNullOrEmpty(row.Title) ? g.Title : row.Title;
            g.CustomTitle = row.CustomTitle;
            g.Description = row.Description;
            g.Developer = row.Developer;
            g.Publisher = row.Publisher;
            g.ReleaseDate = row.ReleaseDate;
            g.Genre = row.Genre;
            g.PlaytimeMain = row.PlaytimeMain;
            g.PlaytimeExtra = row.PlaytimeExtra;
            g.PlaytimeCompletionist = row.PlaytimeCompletionist;
            g.AutoPilot_Plus = row.AutoPilot_Plus;
            g.AutoPilot_Plus_ConfigId = row.AutoPilot_Plus_ConfigId;
            g.AutoPilot_Plus_UserChoice = row.AutoPilot_Plus_UserChoice;
            g.AutoPilot_Plus_PowerGPU = row.AutoPilot_Plus_PowerGPU;
            g.DisplayConfigPath = row.DisplayConfigPath;
            g.GridImagePath = row.GridImagePath;
            g.HeroImagePath = row.HeroImagePath;
            g.BlurredHeroImagePath = row.BlurredHeroImagePath;
            g.LogoImagePath = row.LogoImagePath;
            g.CustomGridPath = row.CustomGridPath;
            g.CustomHeroPath = row.CustomHeroPath;
            g.TimePlayed = row.TimePlayed;
            g.IsHidden = row.IsHidden;
            g.MetadataSyncedAt = row.MetadataSyncedAt;
            // The store id comes from the row only when the scan left it null. InstallFolder,
            // Path, LibrarySource, package ids, LastPlayed and CardId are never touched, so the
            // install data stays the scan's.
            g.StoreId ??= row.StoreId;
        }

        /// <summary>
        /// Walks every package installed for the current user and keeps those that look like games.
        /// A kept package has an existing install folder wanted by this scan, is neither a system
        /// nor an ignored package, reaches the minimum size, and has a manifest naming an
        /// application id. Each failed check skips the package, and an exception skips only that
        /// package.
        /// </summary>
        private async Task<List<Game>> ScanXboxGamesAsync()
        {
            Logger.Instance.Log("ScanXboxGamesAsync started");

            var games = new List<Game>();
            // Creating the package manager and enumerating packages happen outside any try, so a
            // failure there ends this scan and reaches the caller.
            PackageManager pkgMgr = new PackageManager();

            long minSizeBytes = 314572800;  //300MB

            //Replacement game names
            var gameReplacements = new Dictionary<string, string>
            {
                { "38985CA0.COREBase", "Call of Duty: Black Ops 6" },
                { "Microsoft.MinecraftUWP", "Minecraft" },
                { "39C668CD.TombRaiderDefinitiveEdition", "Tomb Raider: Definitive Edition" }
            };

            // Packages whose Id.Name starts with one of these, compared case-sensitively, are
            // logged and skipped after their manifest is read.
            List<string> ignorePackages = new List<string>
                {
                    "Microsoft.Paint",
                    "Microsoft.Whiteboard",
                    "Microsoft.MicrosoftJournal",
                    "SpotifyAB.SpotifyMusic",
                    "Microsoft.GamingApp",
                    "Microsoft.YourPhone",
                    "B9ECED6F.ArmouryCrateSE",
                    "TheBrowserCompany.Arc",
                    "AppleInc.AppleMusicWin",
                    "12030rocksdanister.LivelyWallpaper",
                    "AppleInc.iTunes",
                    "AD2F1837.HPPrinterControl",
                    "Microsoft.SkypeApp"
                };

            // Get list of packages
            foreach (var package in pkgMgr.FindPackagesForUser(string.Empty))
            {
                try
                {
                    if (package == null)
                    {
                        Logger.Instance.LogError("ScanXboxGamesAsync: package is NULL, skipping...");
                        continue;
                    }
                    if (package.Id == null)
                    {
                        Logger.Instance.LogError("ScanXboxGamesAsync: package.Id is NULL for package " + (package?.DisplayName ?? "Unknown"));
                        continue;
                    }
                    if (package.Id.FamilyName == null)
                    {
                        Logger.Instance.LogError("ScanXboxGamesAsync: package.Id.FamilyName is NULL for package " + package.Id.Name);
                        continue;
                    }

                    try
                    {
                        // Any exception from the install location or the steps below is caught by
                        // the inner handler, which logs it and moves on to the next package.
                        if (package.InstalledLocation != null)
                        {
                            string installPath = package.InstalledLocation?.Path;

                            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                            {
                                Logger.Instance.LogError("ScanXboxGamesAsync: Invalid install path for package " + package.Id.FamilyName + ": " + installPath);
                                continue;
                            }
                            // The wanted test comes before the size check, so packages on other
                            // drives never cost a folder size lookup.
                            if (!Wanted(installPath)) continue;
                            // Filter out system packages
                            if (xbox_IsSystemPackage(package?.Id.FamilyName!))
                            {
                                continue;
                            }

                            string displayName = package.DisplayName;
                            if (string.IsNullOrWhiteSpace(displayName))
                            {
                                displayName = package.Id.Name;
                            }

                            // Installs below minSizeBytes are skipped as too small to be games;
                            // the size comes from xbox_SizeCache.
                            long sizeBytes = xbox_SizeCache.GetDirectorySize(installPath);
                            if (sizeBytes < minSizeBytes)
                            {
                                continue;
                            }

                            // Try to get application ID from manifest
                            string manifestPath;
                            // A bundle keeps its manifest under AppxMetadata; a single package
                            // keeps it at the root of the install folder.
                            if (package.IsBundle)
                            {
                                manifestPath = @"AppxMetadata\AppxBundleManifest.xml";
                            }
                            else
                            {
                                manifestPath = @"AppxManifest.xml";
                            }

                            manifestPath = Path.Combine(package.InstalledLocation.Path, manifestPath);
                            if (!File.Exists(manifestPath))
                            {
                                Logger.Instance.LogError("ScanXboxGamesAsync: Manifest file not found for " + package.Id.Name + ": " + manifestPath);
                                continue;
                            }

                            XmlDocument doc = new XmlDocument();
                            // FileShare.ReadWrite lets the manifest be read while another process
                            // holds it open for writing.
                            using (var fs = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                doc.Load(fs);
                            }
                            // Find the first application ID
                            var appNode = doc.SelectSingleNode(
                                "/*[local-name() = 'Package']" +
                                "/*[local-name() = 'Applications']" +
                                "//*[local-name() = 'Application'][1]"
                            );

                            // The XPath matches by local-name, so it works whatever XML namespace
                            // the manifest declares, and it takes the first Application under
                            // Applications. No node, or no Id attribute, skips the package.
                            if (appNode?.Attributes["Id"] == null)
                            {
                                Logger.Instance.LogError("ScanXboxGamesAsync: Application Id not found in manifest for " + package.Id.Name);
                                continue;
                            }

                            string appId = appNode.Attributes["Id"].Value.ToString();

                            Logger.Instance.Log("ScanXboxGamesAsync - Game Found: " + package.Id.Name + " - " + displayName);

                            // Every ignore prefix is checked even after a match; only whether any
                            // prefix matched is kept.
                            bool ignore = false;
                            foreach (var ignorePackage in ignorePackages)
                            {
                                if (package.Id.Name.StartsWith(ignorePackage, StringComparison.Ordinal))
                                {
                                    ignore = true;
                                }
                            }

                            Logger.Instance.Log($"ScanXboxGamesAsync - Game {package.Id.Name} - {displayName} ignoring {ignore}");

                            if (!ignore)
                            {
                                displayName = xbox_replaceGameName(package.Id.Name, StringUtils.RemoveCopyrightCharacters(displayName), gameReplacements);

                                // The package name is the game id, so LoadGameMetadata sends it as
                                // package_family_id, while the family name is stored separately in
                                // PackageFamilyId.
                                var game = new Game
                                {
                                    gameId = package.Id.Name,
                                    Title = displayName ?? string.Empty,
                                    whId = 0,
                                    igdbId = 0,
                                    Description = "",
                                    Developer = "",
                                    Publisher = "",
                                    ReleaseDate = "",
                                    TimePlayed = TimeSpan.Zero,
                                    LastPlayed = DateTime.Now.AddDays(-3.0),
                                    LibrarySource = "Xbox",
                                    PackageFamilyId = package.Id.FamilyName,
                                    PackageappId = appId,
                                    InstallFolder = installPath,
                                    AutoPilot_Plus_ConfigId = 0,
                                    AutoPilot_Plus = 0,
                                    DisplayConfigPath = "",
                                    AutoPilot_Plus_UserChoice = 0
                                };
                                Game gameInfo = await LoadGameMetadata(game);

                                Logger.Instance.Log("ScanXboxGamesAsync - Game Added: " + package.Id.Name + " - " + displayName);
                                games.Add(gameInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"ScanXboxGamesAsync - Could not find install location: DisplayName: {package?.DisplayName ?? "Unknown"} Id:{package.Id.FullName}: {ex.Message}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"ScanXboxGamesAsync: Error processing package ({(package?.Id.FamilyName) ?? "Unknown"}): EX:{ex.Message} StackTrace:{ex.StackTrace}");
                }
            }

            Logger.Instance.Log("ScanXboxGamesAsync ended");

            return games;
        }

        /// <summary>
        /// Returns the replacement for the first key that is a case-sensitive prefix of the package
        /// name, in the dictionary's enumeration order. With no match, or an empty package name,
        /// the given display name comes back unchanged.
        /// </summary>
        public static string xbox_replaceGameName(string name, string gameName, Dictionary<string, string> replacements)
        {
            if (string.IsNullOrEmpty(name))
                return gameName;

            foreach (var kvp in replacements)
            {
                if (name.StartsWith(kvp.Key, StringComparison.Ordinal))
                    return kvp.Value;
            }

            return gameName;
        }

        /// <summary>
        /// True when the family name starts with any listed prefix, ignoring case; the bare Windows
        /// prefix alone covers every family name that begins with Windows.
        /// </summary>
        private bool xbox_IsSystemPackage(string familyName)
        {
            string[] systemPrefixes = new[]
            {
                "Microsoft.Windows",
                "Microsoft.NET",
                "Microsoft.VCLibs",
                "Microsoft.Advertising",
                "Microsoft.XboxIdentityProvider",
                "Windows",
                "Microsoft.PowerAutomateDesktop",
                "AdvancedMicroDevicesInc-2.AMDRadeonSoftware"
            };

            foreach (var prefix in systemPrefixes)
            {
                if (familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private long xbox_GetDirectorySize(string directoryPath)
        {
            try
            {
                long size = 0;
                string[] files = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories);

                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    size += fileInfo.Length;
                }

                return size;
            }
            catch
            {
                // Return 0 if we cannot access the directory
                return 0;
            }
        }
        /// <summary>
        /// Builds Epic games from two sources: the launcher's .item manifests under ProgramData,
        /// and ObdaVel's own installs found on ready, wanted drives. A bad manifest is logged and
        /// skipped. Any other exception ends the scan with the games gathered so far.
        /// </summary>
        private async Task<List<Game>> ScanEpicGamesAsync()
        {
            Logger.Instance.Log("ScanEpicGamesAsync started");

            var epicGames = new List<Game>();
            try
            {
                var manifestsPath = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";

                if (Directory.Exists(manifestsPath))
                {
                    var manifestFiles = Directory.GetFiles(manifestsPath, "*.item");

                    foreach (var manifestFile in manifestFiles)
                    {
                        try
                        {
                            var manifestContent = await File.ReadAllTextAsync(manifestFile);
                            // Manifests are JSON; one that deserializes to null or has no
                            // DisplayName is skipped silently.
                            var manifest = JsonConvert.DeserializeObject<EpicGameManifest>(manifestContent);

                            if (manifest != null && !string.IsNullOrEmpty(manifest.DisplayName))
                            {
                                // Skip UE projects and built-in UE programs
                                if (manifest.AppCategories?.Any(a => a == "plugins" || a == "plugins/engine") == true ||
                                    manifest.CompatibleApps?.Any(a => a.StartsWith("UE_")) == true ||
                                    manifest.TechnicalType?.Contains("plugins/engine") == true)
                                {
                                    continue;
                                }

                                if (manifest.DisplayName.Contains("Common Redistributables"))
                                {
                                    continue;
                                }

                                string installationDirectory = manifest.InstallLocation;
                                // A missing or deleted install folder skips the game before its
                                // path is normalized.
                                if (string.IsNullOrEmpty(installationDirectory) || !Directory.Exists(installationDirectory))
                                {
                                    continue;
                                }

                                // FixSeparators gives the Windows form of the launcher's path, and
                                // that form is what Wanted and the second existence check then
                                // test.
                                string windowsPath = StringUtils.FixSeparators(installationDirectory);
                                if (!Wanted(windowsPath)) continue;
                                if (!Directory.Exists(windowsPath))
                                {
                                    Logger.Instance.LogError($"Epic game: {manifest.DisplayName} installation directory {windowsPath} not detected.");
                                    continue;
                                }

                                Logger.Instance.Log("ScanEpicGamesAsync - Search Metadata: " + manifest.AppName + " - " + manifest.DisplayName);

                                // The launch path is the launcher's URI for this AppName, asking
                                // it to launch silently; LastPlayed stays at DateTime.MinValue.
                                var game = new Game
                                {
                                    Title = manifest.DisplayName,
                                    gameId = manifest.AppName,
                                    whId = 0,
                                    igdbId = 0,
                                    Description = "",
                                    Developer = "",
                                    Publisher = "",
                                    ReleaseDate = "",
                                    TimePlayed = TimeSpan.Zero,
                                    LastPlayed = DateTime.MinValue,
                                    LibrarySource = "Epic",
                                    PackageFamilyId = "",
                                    PackageappId = "",
                                    InstallFolder = windowsPath,
                                    Path = "com.epicgames.launcher://apps/" + manifest.AppName + "?action=launch&silent=true",
                                    AutoPilot_Plus_ConfigId = 0,
                                    AutoPilot_Plus = 0,
                                    DisplayConfigPath = "",
                                    AutoPilot_Plus_UserChoice = 0
                                };

                                Game gameInfo = await LoadGameMetadata(game);

                                Logger.Instance.Log("ScanEpicGamesAsync - Game Added: " + manifest.AppName + " - " + manifest.DisplayName);
                                epicGames.Add(gameInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.LogError($"ScanEpicGamesAsync - Error processing Epic manifest {manifestFile}: {ex.Message} Stacktrace: {ex.StackTrace}");
                        }
                    }

                }

                // Copies ObdaVel installed (ObdaVel\Epic on each drive, with their install record) have no
                // launcher manifest: each becomes a row, and a launcher entry of the same app gives way to it.
                var ours = EpicInstalledGames.Find(ReadyDriveRoots().Where(Wanted), line => Logger.Instance.Log(line),
                    app => DownloadQueueService.IsHeldForFlush("Epic", app));
                // gameId is the key for comparing launcher entries with ObdaVel's installs; the
                // out result is not used here.
                epicGames = EpicInstalledGames.DropLauncherCopies(epicGames, g => g.gameId, ours, out _);
                // Each ObdaVel install is turned into a Game by EpicDownloads and then gets
                // metadata like a launcher game. An exception here ends the Epic scan but keeps
                // the games already gathered.
                foreach (var install in ours)
                    epicGames.Add(await LoadGameMetadata(await EpicDownloads.GameForAsync(install)));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error scanning Epic games: {ex.Message} Stacktrace: {ex.StackTrace}");
            }

            Logger.Instance.Log($"ScanEpicGamesAsync ended - {epicGames.Count}");
            return epicGames;
        }
    }
}
