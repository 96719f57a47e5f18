using HidLibrary;
using Microsoft.Win32;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.UI.ViewManagement;
using SybeTix.Header;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services
{
    public class GameScanner
    {
        IGDBService igdbService;
        DirectorySizeCache xbox_SizeCache;
        public async Task<List<Game>> GetInstalledGamesAsync()
        {
            Logger.Instance.Log($"GameScanner GetInstalledGamesAsync init");

            // The size cache must exist before the Xbox scan, which reads it through
            // xbox_SizeCache.
            string directorySizeCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imageCache/", "directorySize.json");
            xbox_SizeCache = new DirectorySizeCache(directorySizeCache);

            var games = new List<Game>();
            // Sources are scanned one after another and simply concatenated; the same game found
            // by two sources appears twice. Each scanner catches its own errors, so a failing
            // store contributes an empty list instead of aborting.
            games.AddRange(await ScanSteamGamesAsync());
            games.AddRange(await ScanSteamShortcutsAsync());
            games.AddRange(await ScanEpicGamesAsync());
            games.AddRange(await ScanXboxGamesAsync());
            return games;
        }

        private async Task<List<Game>> ScanSteamShortcutsAsync()
        {
            Logger.Instance.Log("ScanSteamShortcutsAsync started");

            var games = new List<Game>();
            try
            {
                var activeSte3Id = SteamAccountDetector.GetActiveSteamID();
                if (activeSte3Id == null)
                {
                    Logger.Instance.Log("ScanSteamShortcutsAsync - Could not find Steam ID automatically.");
                    return games;
                }
                // The detected ID is a 64-bit Steam ID; subtracting the individual-account base
                // gives the 32-bit account ID that names the userdata folder. For example
                // 76561197960265729 becomes "1". long.Parse throws on non-numeric input, which
                // lands in the outer catch and returns no shortcuts.
                var activeSteamId = (long.Parse(activeSte3Id) - 76561197960265728L).ToString();
                string steamPath = @"C:\Program Files (x86)\Steam";
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null && key.GetValueNames().Contains("SteamPath"))
                    {
                        string rawPath = key.GetValue("SteamPath")?.ToString();
                        if (!string.IsNullOrEmpty(rawPath))
                        {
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
                    if (shortcut != null)
                    {
                        // LaunchOptions is split on the "IsHidden" marker and only the text before
                        // it is kept as arguments. Split always returns at least one element, so
                        // index 0 is present even when the marker is absent.
                        string[] launchOptions = shortcut.LaunchOptions.Split(new[] { "IsHidden" }, StringSplitOptions.None);

                        string exeName = Path.GetFileName(shortcut.Exe);
                        string args = "";

                        if (launchOptions.Length > 0 && launchOptions[0].Length > 0)
                        {
                            // Arguments are appended to the executable path after a "?args="
                            // marker rather than stored separately, so whatever launches Path has
                            // to split on that marker.
                            args = "?args=" + launchOptions[0];
                        }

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

        private async Task<List<Game>> ScanSteamGamesAsync()
        {
            Logger.Instance.Log("ScanSteamGamesAsync started");

            var steamGames = new List<Game>();

            try
            {
                // Check Windows registry for Steam location
                string steamBasePath = @"C:\Program Files (x86)\Steam\steamapps";   // Default Steam path
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key == null)
                    {
                        Logger.Instance.Log("[GameScanner] - Steam registry path could not be found.");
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

                        Logger.Instance.Log("[GameScanner] - Steam registry path: " + steamBasePath);
                    }
                }

                string libraryFoldersFile = Path.Combine(steamBasePath, "libraryfolders.vdf");
                // The base library is always scanned first. If libraryfolders.vdf also lists it,
                // its manifests are parsed twice and the game appears twice.
                List<string> steamLibraries = new List<string> { steamBasePath };

                if (File.Exists(libraryFoldersFile))
                {
                    foreach (var line in File.ReadAllLines(libraryFoldersFile))
                    {
                        // This is a plain substring match, so any line containing "path" is tried.
                        // Lines that do not yield an existing directory are dropped by the
                        // Directory.Exists check.
                        if (line.Contains("path"))
                        {
                            string libraryPath = ExtractLibraryPath(line);
                            if (Directory.Exists(libraryPath))
                            {
                                steamLibraries.Add(Path.Combine(libraryPath, "steamapps"));
                            }
                        }
                    }
                }

                foreach (var libraryPath in steamLibraries)
                {
                    // If any listed library folder lacks steamapps, GetFiles throws and the outer
                    // catch ends the whole Steam scan, dropping games already collected.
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

        private async Task<Game?> ParseGameManifestAsync(string manifestPath)
        {
            try
            {
                var lines = File.ReadAllLines(manifestPath);
                string name = string.Empty;
                DateTime lastUpdated = DateTime.MinValue;
                string steamAppId = string.Empty;

                foreach (var line in lines)
                {
                    if (line.Contains("\"name\""))
                    {
                        name = ExtractValue(line);
                    }
                    // Only a LastUpdated value that parses as a whole number of seconds is used;
                    // otherwise LastPlayed stays DateTime.MinValue.
                    if (line.Contains("\"LastUpdated\"") && long.TryParse(ExtractValue(line), out long lastUpdatedTimestamp))
                    {
                        // FromUnixTimeSeconds gives UTC, and .DateTime drops the offset, so the
                        // stored time is UTC with an Unspecified kind.
                        lastUpdated = DateTimeOffset.FromUnixTimeSeconds(lastUpdatedTimestamp).DateTime;
                    }
                    if (line.Contains("\"appid\""))
                    {
                        steamAppId = ExtractValue(line);
                    }
                }

                // A manifest with no appid is skipped, as are redistributable packages. int.Parse
                // throws on a non-numeric appid, and the catch below turns that into a null
                // result.
                if (!string.IsNullOrEmpty(steamAppId) && !name.Contains("Common Redistributables"))
                {
                    int intSteamAppId = int.Parse(steamAppId);
                    name = StringUtils.RemoveCopyrightCharacters(name);
                    Logger.Instance.Log($"Steam game found - ID:{intSteamAppId} Title:'{name}'");

                    // This combined title with this app ID is dropped by name and ID together;
                    // LoadGameMetadata looks up the same app ID under a different name, so the two
                    // checks must stay consistent.
                    if (name.Equals("Call of Duty: Modern Warfare II | Warzone 2.0") && intSteamAppId == 1938090)
                    {
                        Logger.Instance.Log($"Ignoring game '{name}'");
                        return null;
                    }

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
            // In a line such as "path"  "D:\\Games", splitting on quotes puts the value at index
            // 3. The VDF file doubles backslashes, so they are collapsed here. Lines with fewer
            // than four parts give an empty string, which fails the Directory.Exists check in the
            // caller.
            return parts.Length > 3 ? parts[3].Replace("\\\\", "\\") : string.Empty;
        }

        private string ExtractValue(string line)
        {
            var parts = line.Split('"');
            // Same quote split as ExtractLibraryPath but the value is returned as-is; lines
            // without a quoted value give an empty string.
            return parts.Length > 3 ? parts[3] : string.Empty;
        }

        private static string GetBlurredImagePath(string originalPath)
        {
            string dir = Path.GetDirectoryName(originalPath);
            string nameNoExt = Path.GetFileNameWithoutExtension(originalPath);
            string ext = Path.GetExtension(originalPath);

            // If the base name ends in "_hero" convert to "_hero_blur"
            string blurBase = nameNoExt.Replace("_hero", "_hero_blur");

            return Path.Combine(dir, blurBase + ext);
        }

        private static void ApplyGaussianBlur(string inputPath, string outputPath)
        {
            // std dev value adjusts the blur strength
            using (var image = Image.Load(inputPath))
            {
                // The sigma value sets the blur strength; larger values give a softer backdrop and
                // take longer to process.
                image.Mutate(x => x.GaussianBlur(75f));

                try
                {
                    // Only IOException on save is absorbed, so a locked output leaves the previous
                    // blurred file in place. Load errors still propagate to the caller.
                    image.Save(outputPath);
                }
                catch (IOException e)
                {
                    Logger.Instance.Log("ApplyGaussianBlur - " + outputPath + " Blur image used by another process");
                }
            }
        }

        private async Task<string> saveImage(string imageUrl, int? igdb_id, string imgType)
        {
            Console.WriteLine("Downloading image from: " + imageUrl);

            using var httpClient = new HttpClient();

            byte[] imageBytes = await httpClient.GetByteArrayAsync(imageUrl);
            var imageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imageCache");

            if (!Directory.Exists(imageDirectory))
                Directory.CreateDirectory(imageDirectory);

            var imageExtension = Path.GetExtension(new Uri(imageUrl).AbsolutePath);

            // The cache file name is keyed by catalogue game ID and image type, so a later
            // download for the same game overwrites the earlier file. The extension comes from the
            // URL path and can be empty.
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

        private async Task<Game> LoadGameMetadata(Game _game)
        {
            Logger.Instance.Log($"LoadGameMetadata - ID:{_game.gameId} Title:'{_game.Title}'");
            string gameName = _game.Title;
            // Steam app 1938090 is looked up under a different title so the catalogue match
            // follows the name given here, not the manifest name.
            if (_game.gameId == "1938090")
            {
                gameName = "Call of Duty: Black Ops 6";
            }

            Dictionary<string, object> res = new Dictionary<string, object>
            {
                { "name", gameName },
                { "store", _game.LibrarySource },
            };
            // Manual, Epic and Steam send their own ID as store_id; Xbox sends the package name as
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

            GameData gameData = await SybeTixebAPI.GetGameWHID(res);

            Logger.Instance.Log($"LoadGameMetadata - ID:{_game.gameId} Title:'{_game.Title}' - gameData = null {gameData == null} Game:{gameData?.Game == null} Add:{gameData?.Add}");

            try
            {
                if (gameData != null)
                {
                    if (gameData.Game != null)
                    {
                        string logoImagePath = "";
                        string gridImagePath = "";
                        string heroImagePath = "";
                        // For each type, the last matching image in the list wins. Images with an
                        // ID build a catalogue URL and support only grid and hero; the logo type
                        // is only taken from a direct URL.
                        if (gameData.Game.Images.Count > 0)
                        {
                            foreach (var image in gameData.Game.Images)
                            {
                                if (image.ImageId != "")
                                {
                                    switch (image.Type)
                                    {
                                        case 1:
                                            gridImagePath = await saveImage($"https://images.igdb.com/igdb/image/upload/t_cover_big/" + image.ImageId + ".jpg", gameData.Game.Id, "grid");
                                            break;
                                        case 2:
                                            heroImagePath = await saveImage($"https://images.igdb.com/igdb/image/upload/t_1080p/" + image.ImageId + ".jpg", gameData.Game.Id, "hero");
                                            break;
                                    }
                                }
                                else if (image.ImageUrl != "")
                                {
                                    switch (image.Type)
                                    {
                                        case 0:
                                            logoImagePath = await saveImage(image.ImageUrl, gameData.Game.Id, "logo");
                                            break;
                                        case 1:
                                            gridImagePath = await saveImage(image.ImageUrl, gameData.Game.Id, "grid");
                                            break;
                                        case 2:
                                            heroImagePath = await saveImage(image.ImageUrl, gameData.Game.Id, "hero");
                                            break;
                                    }
                                }
                            }
                        }

                        string bluredHeroImagePath = "";
                        // A blurred copy is produced only when a hero image was saved; otherwise
                        // BlurredHeroImagePath stays empty.
                        if (!string.IsNullOrEmpty(heroImagePath))
                        {
                            bluredHeroImagePath = GetBlurredImagePath(heroImagePath);
                            ApplyGaussianBlur(heroImagePath, bluredHeroImagePath);
                        }

                        _game.AvgColor = "";

                        _game.libraryAdd = gameData.Add == 1;
                        _game.whId = gameData.Game.Id;
                        _game.igdbId = gameData.Game.IgdbId;
                        _game.AutoPilot_Plus = gameData.Game.AutoPilot_Plus;
                        _game.DisplayConfigPath = gameData.Game.DisplayConfigPath;
                        _game.Description = gameData.Game.Synopsis;
                        _game.HeroImagePath = heroImagePath;
                        _game.GridImagePath = gridImagePath;
                        _game.LogoImagePath = logoImagePath;
                        _game.BlurredHeroImagePath = bluredHeroImagePath;
                        // Genres is a comma-separated string and is split into trimmed entries; an
                        // empty string yields one empty entry.
                        _game.Genre = gameData.Game.Genres.Split(',').Select(g => g.Trim()).ToList();
                        _game.Developer = gameData.Game.Developer;
                        _game.Publisher = gameData.Game.Publisher;

                        if (!string.IsNullOrWhiteSpace(gameData.Game.ReleaseDate))
                        {
                            // ReleaseDate must be exactly yyyy-MM-dd. Any other form throws, and
                            // the catch below leaves the remaining fields unset.
                            DateTime releaseDateTime = DateTime.ParseExact(gameData.Game.ReleaseDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            _game.ReleaseDate = releaseDateTime.ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            _game.ReleaseDate = "N/A";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("LoadGameMetadata - Exception: " + (_game.Title ?? "Unknown") + ": " + ex.Message);
            }
            return _game;
        }

        private async Task<List<Game>> ScanXboxGamesAsync()
        {
            Logger.Instance.Log("ScanXboxGamesAsync started");

            var games = new List<Game>();
            PackageManager pkgMgr = new PackageManager();

            // 300 MB is 300 × 1024 × 1024 = 314572800 bytes. Smaller installed packages are
            // treated as apps, not games.
            long minSizeBytes = 314572800;  //300MB

            //Replacement game names
            var gameReplacements = new Dictionary<string, string>
            {
                { "38985CA0.COREBase", "Call of Duty: Black Ops 6" },
                { "Microsoft.MinecraftUWP", "Minecraft" },
                { "39C668CD.TombRaiderDefinitiveEdition", "Tomb Raider: Definitive Edition" }
            };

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
            foreach (var package in pkgMgr.FindPackages())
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
                        if (package.InstalledLocation != null)
                        {
                            string installPath = package.InstalledLocation?.Path;

                            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                            {
                                Logger.Instance.LogError("ScanXboxGamesAsync: Invalid install path for package " + package.Id.FamilyName + ": " + installPath);
                                continue;
                            }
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

                            // The size comes from a cache file under imageCache, which avoids
                            // walking every package folder on each scan.
                            long sizeBytes = xbox_SizeCache.GetDirectorySize(installPath);
                            if (sizeBytes < minSizeBytes)
                            {
                                continue;
                            }

                            // Try to get application ID from manifest
                            string manifestPath;
                            // Bundles keep their manifest under AppxMetadata; ordinary packages
                            // keep it at the install root.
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
                            // ReadWrite sharing lets the manifest be read while another process
                            // has it open.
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

                            if (appNode?.Attributes["Id"] == null)
                            {
                                Logger.Instance.LogError("ScanXboxGamesAsync: Application Id not found in manifest for " + package.Id.Name);
                                continue;
                            }

                            string appId = appNode.Attributes["Id"].Value.ToString();

                            Logger.Instance.Log("ScanXboxGamesAsync - Game Found: " + package.Id.Name + " - " + displayName);

                            bool ignore = false;
                            foreach (var ignorePackage in ignorePackages)
                            {
                                // The ignore list matches the package name by prefix; the
                                // system-prefix check above matches the family name instead.
                                if (package.Id.Name.StartsWith(ignorePackage, StringComparison.Ordinal))
                                {
                                    ignore = true;
                                }
                            }

                            Logger.Instance.Log($"ScanXboxGamesAsync - Game {package.Id.Name} - {displayName} ignoring {ignore}");

                            if (!ignore)
                            {
                                displayName = xbox_replaceGameName(package.Id.Name, StringUtils.RemoveCopyrightCharacters(displayName), gameReplacements);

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

        public static string xbox_replaceGameName(string name, string gameName, Dictionary<string, string> replacements)
        {
            if (string.IsNullOrEmpty(name))
                return gameName;

            foreach (var kvp in replacements)
            {
                // The first replacement whose key prefixes the package name wins, so dictionary
                // order matters if keys overlap. An empty name keeps the given title.
                if (name.StartsWith(kvp.Key, StringComparison.Ordinal))
                    return kvp.Value;
            }

            return gameName;
        }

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
                // This comparison is case-insensitive, unlike the ordinal ignore-list match in the
                // scan loop.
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
                                // A missing or deleted install folder means the manifest is stale,
                                // so the entry is skipped without logging.
                                if (string.IsNullOrEmpty(installationDirectory) || !Directory.Exists(installationDirectory))
                                {
                                    continue;
                                }

                                string windowsPath = StringUtils.FixSeparators(installationDirectory);
                                if (!Directory.Exists(windowsPath))
                                {
                                    Logger.Instance.LogError($"Epic game: {manifest.DisplayName} installation directory {windowsPath} not detected.");
                                    continue;
                                }

                                Logger.Instance.Log("ScanEpicGamesAsync - Search Metadata: " + manifest.AppName + " - " + manifest.DisplayName);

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
