using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Services;
using SybeTix.Services.CloudSaves;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// The game's page over the library (Game Details): its art, title and facts, and one primary
    /// button. For an installed game the button plays it (Play → Launching → Running, back to Play
    /// when it exits, as <see cref="LaunchButtonRules"/> says), and the page shows the store
    /// achievements card, the SAVES row, an Epic update and the actions for the game's options and
    /// AutoPilot+; for an owned title that is not installed the button installs it through the
    /// store's own installer (<see cref="OwnedInstallChoice"/>). <see cref="LaunchChromeState"/>
    /// sequences the details fading away on launch and coming back after the game exits.
    /// </summary>
    public partial class GameLaunchOverlay : UserControl, INavigationZone, IInstallHost
    {
        private const string LogTag = "[GameLaunchOverlay]";

        private readonly Game _game;
        private readonly OwnedLibraryEntry? _owned;
        private readonly LaunchChromeState _chrome = new();
        private LaunchButton _state = LaunchButton.Play;
        private long _stateChangedAt;
        private bool _playWhenShown;
        private bool _installWhenShown;
        private bool _shownOnce;
        private bool _installing;
        // This page started the session the monitor is watching; its events mean nothing otherwise.
        private bool _launched;
        // While the launch waits, a store still syncing the game's saves says so on the page.
        private System.Windows.Threading.DispatcherTimer? _syncPoll;
        private DateTime _pressedAt;
        // The achievements card holds the focus instead of the primary button.
        private bool _cardFocused;
        private CloudSaveKey? _saveKey;
        // What the store's installer last said through IInstallHost, and whether its drive choice was backed out.
        private volatile string? _hostMessage;
        private volatile bool _backedOut;
        // The Xbox installer could not confirm a Game Pass install: it offers the Xbox app instead.
        private bool _offerXboxApp;

        public IVistaNavegable? Navegador { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }

        /// <summary>An installed library game.</summary>
        public GameLaunchOverlay(Game game)
        {
            InitializeComponent();
            _game = game;
            titleText.Text = game.DisplayTitle;
            heroImage.Source = Load(game.DisplayHeroPath) ?? Load(game.DisplayGridPath);
            detailText.Text = Details(notInstalled: false, game.TimePlayed, null, game.LastPlayed);
            savesLabel.Text = L("game_saves", "SAVES");
            _saveKey = CloudSaveKey.For(game.LibrarySource, game.gameId, game.PackageFamilyId);
            statsCard.Bind(game);
            statsCard.Tapped += OpenAchievements;
            Logger.Instance.Log($"{LogTag} opened '{game.DisplayTitle}' source={game.LibrarySource} dbId={game.dbId}");
        }

        /// <summary>An owned title that is not installed; <paramref name="art"/> is the tile's art, when there is one.</summary>
        public GameLaunchOverlay(OwnedLibraryEntry entry, ImageSource? art = null)
        {
            InitializeComponent();
            _owned = entry;
            _game = entry.ToStoreIdentityGame();
            titleText.Text = entry.Title;
            heroImage.Source = art ?? Load(OwnedTileFallbackArt.InstalledCover(entry.Owned));
            detailText.Text = Details(notInstalled: true, TimeSpan.Zero, entry.Owned.PlaytimeMinutes, entry.Owned.LastPlayed);
            Logger.Instance.Log($"{LogTag} opened owned '{entry.Title}' provider={entry.Provider} id={entry.ProviderGameId}");
        }

        /// <summary>Straight to play: the game starts as soon as the page is shown.</summary>
        public void PlayWhenShown() => _playWhenShown = true;

        /// <summary>The install was already asked for (the tile's click): it starts as soon as the page is shown.</summary>
        public void InstallWhenShown() => _installWhenShown = true;

        private bool NotInstalled => _owned != null;

        private static string Details(bool notInstalled, TimeSpan played, int? storeMinutes, DateTime? lastPlayed)
        {
            var culture = CultureInfo.CurrentCulture;
            var parts = new List<string>();
            if (DetailRows.ShowPlaytime(notInstalled, played, storeMinutes))
            {
                double hours = notInstalled ? storeMinutes!.Value / 60.0 : played.TotalHours;
                parts.Add(hours.ToString("N1", culture) + " h");
            }
            if (DetailRows.ShowLastPlayed(lastPlayed))
                parts.Add(lastPlayed!.Value.ToLocalTime().ToString("d", culture));
            return string.Join("  ·  ", parts);
        }

        private static ImageSource? Load(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{LogTag} art not loaded ({path}): {ex.Message}");
                return null;
            }
        }

        // ── Button state ──────────────────────────────────────────────────

        private void SetState(LaunchButton state)
        {
            if (_state != state) _stateChangedAt = Environment.TickCount64;
            _state = state;
            primaryLabel.Text = NotInstalled
                ? (_installing ? L("game_btn_installing", "Installing") : L("install", "Install"))
                : state switch
                {
                    LaunchButton.Launching => L("launching", "Launching…"),
                    LaunchButton.Running => L("running", "Playing"),
                    LaunchButton.TimedOut => L("play", "Play"),
                    _ => L("play", "Play"),
                };
            NavigationManager.Instance.RefreshActions();
        }

        private void Resync(string when)
        {
            if (NotInstalled) return;
            var (next, reason) = LaunchButtonRules.Resync(_state, GameMonitor.Instance.ActivityFor(_game));
            if (reason == null) return;
            Logger.Instance.Log(LaunchButtonRules.ResyncLine(when, _state, next, reason));
            SetState(next);
        }

        private static string L(string key, string fallback) => LocalizationManager.GetString(key) ?? fallback;

        // ── Primary action ────────────────────────────────────────────────

        private void Primary(long pressedAt)
        {
            string? rejected = LaunchButtonRules.RejectPrimaryActivation(Environment.TickCount64, _stateChangedAt, pressedAt);
            if (rejected != null || !_chrome.PlayButtonUsable)
            {
                Logger.Instance.Log(LaunchButtonRules.ActivationIgnoredLine(rejected ?? "page not usable"));
                return;
            }
            if (NotInstalled) _ = InstallAsync();
            else if (_state is LaunchButton.Play or LaunchButton.TimedOut) _ = PlayAsync();
        }

        private async Task PlayAsync()
        {
            if (!_game.IsSDCardAvailable)
            {
                statusText.Text = L("deeplink_game_not_installed_title", "Not available");
                return;
            }
            SoundsManager.Play("select");
            _pressedAt = DateTime.Now;
            SetState(LaunchButton.Launching);
            statusText.Text = string.Empty;
            Process? started = null;
            string? notice = null;
            bool ok;
            try
            {
                (ok, started, notice) = await StartAsync(_game);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{LogTag} launch of '{_game.DisplayTitle}' failed: {ex.Message}");
                ok = false;
            }
            statusText.Text = notice ?? string.Empty;
            if (!ok)
            {
                // An empty notice is the player's own cancel (a prompt before the launch): no error.
                if (notice != string.Empty) SoundsManager.Play("error");
                if (notice == null) statusText.Text = L("app_launch_failed_title", "Not available yet");
                SetState(LaunchButton.Play);
                return;
            }
            _launched = true;
            _chrome.Launch();
            AnimateDetails(LaunchChromeState.Hidden);
            GameMonitor.Instance.StartMonitoring(_game, started);
            StartSyncPoll();
            Logger.Instance.Log(_chrome.Describe($"{LogTag} launched '{_game.DisplayTitle}'"));
        }

        /// <summary>
        /// Starts the game the way its store does: an Epic copy ObdaVel installed through
        /// <see cref="EpicLaunchPreparer"/>'s plan, Steam and Epic through their clients' launch URIs,
        /// Xbox through its AppsFolder entry, anything else from its stored path and arguments.
        /// The notice is the line to show (a refusal's reason, an offline start).
        /// </summary>
        private static async Task<(bool Ok, Process? Started, string? Notice)> StartAsync(Game game)
        {
            switch (game.LibrarySource)
            {
                case "Epic" when EpicLaunchRule.IsObdaVelCopy(game.LibrarySource, game.InstalledBy):
                    return await StartEpicCopyAsync(game);
                case "Steam" when !string.IsNullOrEmpty(game.gameId):
                    return (await ProtocolHandoff.LaunchAsync(LogTag, "steam", new[] { $"steam://rungameid/{game.gameId}" }, allowShellFallback: true), null, null);
                case "Epic" when !string.IsNullOrEmpty(game.gameId):
                    return (await ProtocolHandoff.LaunchAsync(LogTag, "epic",
                        new[] { $"com.epicgames.launcher://apps/{Uri.EscapeDataString(game.gameId)}?action=launch&silent=true" }, allowShellFallback: true), null, null);
                case "Xbox" when !string.IsNullOrEmpty(game.PackageFamilyId):
                    string target = $@"shell:AppsFolder\{game.PackageFamilyId}!{(string.IsNullOrEmpty(game.PackageappId) ? "App" : game.PackageappId)}";
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = target, UseShellExecute = true });
                    Logger.Instance.Log($"{LogTag} '{game.DisplayTitle}' → {target}");
                    return (true, null, null);
            }

            var options = LaunchOptionsCodec.Decode(game.Path);
            if (string.IsNullOrEmpty(options.ExePath) || !File.Exists(options.ExePath))
            {
                Logger.Instance.LogError($"{LogTag} exe not found for '{game.DisplayTitle}': {options.ExePath}");
                return (false, null, null);
            }
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = options.ExePath,
                Arguments = options.Arguments,
                WorkingDirectory = Path.GetDirectoryName(options.ExePath) ?? string.Empty,
                UseShellExecute = true
            });
            Logger.Instance.Log($"{LogTag} '{game.DisplayTitle}' → {options.ExePath} args:'{options.Arguments}' pid={process?.Id}");
            return (process != null, options.TreatLaunchedAsGame ? process : null, null);
        }

        /// <summary>
        /// An Epic game ObdaVel installed has no Epic launcher behind it: its exe starts with the
        /// arguments the preparer's plan gives (signed in, with a ticket, or bare and offline).
        /// </summary>
        private static async Task<(bool Ok, Process? Started, string? Notice)> StartEpicCopyAsync(Game game)
        {
            // A staged update waiting for the game's exit goes in place before this launch; until it
            // has, the player may retry or cancel (EpicUpdateFinishPrompt).
            if (EpicDownloads.IsWaitingForExit(game.gameId) || EpicUpdateCommit.Pending(game.InstallFolder))
            {
                while (true)
                {
                    var commit = await Task.Run(() => EpicDownloads.FinishUpdateNow(game.gameId, game.InstallFolder, game.DisplayTitle));
                    Logger.Instance.Log($"{LogTag} '{game.DisplayTitle}' update commit before launch: {commit.Outcome}");
                    if (commit.Outcome is EpicCommitOutcome.Done or EpicCommitOutcome.NothingStaged) break;
                    if (!await EpicUpdateFinishPrompt.AskAsync(game.DisplayTitle, commit.Outcome, CancellationToken.None))
                        return (false, null, string.Empty);
                }
            }

            // Epic's launcher would install the redistributables and sync the saves; here ObdaVel does.
            var prereq = await EpicPrerequisiteRunner.EnsureAsync(new EpicPrerequisiteRequest
            {
                Folder = game.InstallFolder,
                AppName = game.gameId,
                ObdaVelCopy = true,
                Ask = (outcome, code, _) => AskPrerequisiteAsync(game.DisplayTitle, outcome, code),
                Log = line => Logger.Instance.Log(line),
            }, new EpicPrerequisiteDeps(), CancellationToken.None);
            if (!prereq.Proceed) return (false, null, string.Empty);
            var notices = new List<string>();
            if (prereq.RestartNeeded) notices.Add(L(EpicPrerequisiteMessages.RestartNeeded, "Restart after playing."));

            var account = StoreAccountManager.Get(StoreProvider.Epic) as IEpicLaunchAccount;
            if (account is { HasStoredLink: true })
            {
                var save = await EpicCloudSaveSync.BeforeLaunchAsync(
                    EpicCloudSaveUploads.RequestFor(game.gameId, game.DisplayTitle, obdaVelCopy: true),
                    new EpicCloudSaveDeps { Source = new EpicCloudSaveSource(account) }, CancellationToken.None);
                if (!save.Proceed) return (false, null, string.Empty);
                if (save.NoticeKey != null) notices.Add(L(save.NoticeKey, save.NoticeKey));
            }

            var plan = await EpicLaunchPreparer.PrepareAsync(new EpicLaunchRequest
            {
                Folder = game.InstallFolder,
                AppName = game.gameId,
                OwnershipTokenDirectory = EpicOwnershipTokenFile.DirectoryUnder(AppPaths.UserDataRoot),
                Locale = CultureInfo.CurrentUICulture.Name,
                Log = line => Logger.Instance.Log(line),
            }, account, CancellationToken.None);

            if (plan.Decision.Mode == EpicLaunchMode.Refused)
                return (false, null, L(EpicLaunchMessages.RefusalKey(plan.Decision.Reason), "This game can't start right now."));

            var start = new ProcessStartInfo { FileName = plan.Executable, WorkingDirectory = plan.WorkingDirectory ?? string.Empty, UseShellExecute = false };
            foreach (var arg in plan.Arguments ?? Array.Empty<string>()) start.ArgumentList.Add(arg);
            var process = Process.Start(start);
            // The game reads its ticket as it starts; the ticket is deleted once that process has gone.
            if (process == null) EpicOwnershipTokenFile.Delete(plan.OwnershipTokenFile);
            else
            {
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => EpicOwnershipTokenFile.Delete(plan.OwnershipTokenFile);
            }
            Logger.Instance.Log($"{LogTag} '{game.DisplayTitle}' Epic {plan.Decision.Mode} → {Path.GetFileName(plan.Executable)} pid={process?.Id}");
            if (plan.Decision.Mode == EpicLaunchMode.Bare)
                notices.AddRange(EpicLaunchMessages.BareNoticeKeys(plan.Decision.Reason).Select(k => L(k, k)));
            return (process != null, process, notices.Count > 0 ? string.Join("  ", notices) : null);
        }

        /// <summary>After a failed redistributable install: retry, play anyway, or cancel (closing the prompt cancels).</summary>
        private static Task<EpicPrerequisiteChoice> AskPrerequisiteAsync(string title, EpicPrerequisiteOutcome outcome, int? code)
        {
            var tcs = new TaskCompletionSource<EpicPrerequisiteChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var items = new System.Collections.ObjectModel.ObservableCollection<ComboOption>
                {
                    new() { Id = nameof(EpicPrerequisiteChoice.Retry), Texto = L(EpicPrerequisiteMessages.Retry, "Retry") },
                    new() { Id = nameof(EpicPrerequisiteChoice.PlayAnyway), Texto = L(EpicPrerequisiteMessages.PlayAnyway, "Play anyway") },
                    new() { Id = nameof(EpicPrerequisiteChoice.Cancel), Texto = L(EpicPrerequisiteMessages.Cancel, "Cancel") },
                };
                string body = string.Format(L(EpicPrerequisiteMessages.ReasonKey(outcome), "{0}"), code?.ToString(CultureInfo.InvariantCulture) ?? "-");
                var box = new MessageBoxOverlay(items, items[0], string.Format(L(EpicPrerequisiteMessages.FailedTitle, "{0}"), title), body);
                box.OnSelected = item => tcs.TrySetResult(item is ComboBoxItemX x && Enum.TryParse(x.id, out EpicPrerequisiteChoice c) ? c : EpicPrerequisiteChoice.Cancel);
                box.Unloaded += (_, _) => tcs.TrySetResult(EpicPrerequisiteChoice.Cancel);
                MainWindow.Instance.ShowOverlay(box, previousVisible: false);
                NavigationManager.Instance.PushOverlay(box);
            });
            return tcs.Task;
        }

        /// <summary>Installs an owned title through its store's own installer.</summary>
        private async Task InstallAsync()
        {
            if (_installing) return;
            var owned = _owned!.Owned;
            SoundsManager.Play("select");
            _installing = true;
            _offerXboxApp = false;
            statusText.Text = string.Empty;
            SetState(_state);
            bool started;
            string? messageKey;
            try
            {
                (started, messageKey) = await RunInstallerAsync(owned);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{LogTag} install of '{owned.Title}' failed: {ex.GetType().Name}: {ex.Message}");
                (started, messageKey) = (false, "steam_install_failed");
            }
            _installing = started;
            SetState(_state);
            if (messageKey == null) return;
            SoundsManager.Play("error");
            statusText.Text = L(messageKey, messageKey);
        }

        /// <summary>
        /// Steam and Xbox through their launchers (each hands off to its client where it falls
        /// back), Epic through its <see cref="IStoreInstall"/> with this page as the host, and the
        /// protocol handoff only for a store with no installer. Started: the install is under way
        /// (in the store's queue or handed to its client); the key is the sentence to show.
        /// </summary>
        private async Task<(bool Started, string? MessageKey)> RunInstallerAsync(OwnedGame owned)
        {
            string title = _owned!.Title;
            var store = StoreDownloads.For(owned.Provider) as IStoreInstall;
            switch (OwnedInstallChoice.For(owned.Provider, store != null))
            {
                case OwnedInstaller.Steam:
                    var steam = await SteamInstallLauncher.InstallAsync(owned,
                        choice => ChooseAsync<SteamLibraryTarget>(done => new SteamLibraryOverlay(title, choice, done)));
                    return (steam.Branch != SteamInstallBranch.Refused && !steam.HandoffFailed, SteamInstallMessage.KeyFor(steam));
                case OwnedInstaller.Xbox:
                    bool handoffFailed = false;
                    Action<string> onHandoffFailed = _ => handoffFailed = true;
                    XboxInstallLauncher.HandoffFailed += onHandoffFailed;
                    InstallRoute route;
                    try
                    {
                        route = await XboxInstallLauncher.InstallAsync(owned,
                            choice => ChooseAsync<InstallTargetReader.Target>(done => new InstallTargetOverlay(title, choice, done)));
                    }
                    finally { XboxInstallLauncher.HandoffFailed -= onHandoffFailed; }
                    _offerXboxApp = route == InstallRoute.Offered;
                    if (handoffFailed) return (false, "app_launch_failed_body");
                    return (route is InstallRoute.Headless or InstallRoute.Handoff, _offerXboxApp ? "library_install_failed" : null);
                case OwnedInstaller.Store:
                    _hostMessage = null;
                    _backedOut = false;
                    await store!.InstallAsync(owned, this, CancellationToken.None);
                    return (_hostMessage == null && !_backedOut, _hostMessage);
                default:
                    bool ok = await ProtocolHandoff.LaunchAsync(LogTag, owned.Provider.ToString(),
                        OwnedInstallChoice.HandoffLinks(owned.Provider, owned.ProviderGameId), allowShellFallback: true);
                    return (ok, ok ? null : "app_launch_failed_body");
            }
        }

        /// <summary>Shows a chooser over the page (from any thread) and waits for its answer; null when backed out.</summary>
        private Task<T?> ChooseAsync<T>(Func<Action<T?>, UserControl> make) where T : class
        {
            var tcs = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.InvokeAsync(() =>
            {
                var overlay = make(choice => tcs.TrySetResult(choice));
                MainWindow.Instance.ShowOverlay(overlay, false);
                NavigationManager.Instance.PushOverlay((INavigationZone)overlay);
            });
            return tcs.Task;
        }

        // ── IInstallHost (Epic's installer, called off the UI thread) ─────

        string IInstallHost.Title => _owned?.Title ?? _game.DisplayTitle;

        async Task<InstallTargetReader.Target> IInstallHost.ChooseDriveAsync(InstallTargetChoice choice)
        {
            var drive = await ChooseAsync<InstallTargetReader.Target>(done => new InstallTargetOverlay(_owned!.Title, choice, done));
            _backedOut = drive == null;
            return drive!;
        }

        void IInstallHost.SetChecking(bool checking) => Dispatcher.BeginInvoke(() =>
            statusText.Text = checking ? L("install_checking", "Checking…") : string.Empty);

        void IInstallHost.ShowMessage(string resourceKey)
        {
            // Null clears the line: the install went to the queue (or was already there).
            _hostMessage = resourceKey;
            if (resourceKey == null) Dispatcher.BeginInvoke(() => statusText.Text = string.Empty);
        }

        private void Cancel()
        {
            var activity = GameMonitor.Instance.ActivityFor(_game);
            if (LaunchButtonRules.CancelFindsNothing(_state, activity))
            {
                Logger.Instance.Log(LaunchButtonRules.CancelNothingLine(_game.DisplayTitle));
                SetState(LaunchButton.Play);
                return;
            }
            GameMonitor.Instance.CancelMonitoring();
            // A launch cancelled before the game was found raises nothing: the button follows the monitor.
            Resync("cancel");
        }

        private void Close()
        {
            SoundsManager.Play("back");
            MainWindow.Instance.HideOverlay();
        }

        // ── Monitor events (raised off the UI thread) ─────────────────────

        private void OnGameFound(object? sender, GameFoundEventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            if (!_launched) return;
            _chrome.GameFound();
            statusText.Text = string.Empty;
            Resync("game found");
        });

        private void OnGameExited(object? sender, GameExitedEventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            if (!_launched) return;
            _launched = false;
            if (_chrome.GameExited(IsVisible)) Reverse();
            Resync("game exited");
        });

        private void OnMonitoringCancelled(object? sender, MonitoringCancelledEventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            if (!_launched) return;
            _launched = false;
            if (_state == LaunchButton.Launching) SetState(LaunchButton.TimedOut);
            if (_chrome.GameExited(IsVisible)) Reverse();
            Resync("monitoring cancelled");
        });

        /// <summary>
        /// Steam and Xbox sync a game's saves as it starts; while the launch waits on that, the page
        /// shows it rather than a launch that seems stuck.
        /// </summary>
        private void StartSyncPoll()
        {
            if (CloudSaveKey.For(_game.LibrarySource, _game.gameId, _game.PackageFamilyId) is not { } key) return;
            _syncPoll?.Stop();
            _syncPoll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _syncPoll.Tick += async (_, _) =>
            {
                if (_state != LaunchButton.Launching) { _syncPoll?.Stop(); return; }
                var pressedAt = _pressedAt;
                var (syncing, cause) = await Task.Run(() => (CloudSaveStatusService.IsSyncingForLaunch(key, pressedAt, out string c), c));
                if (_state != LaunchButton.Launching || syncing == (statusText.Text.Length > 0)) return;
                // Logged on each change only, not every poll.
                statusText.Text = syncing ? L("cloudsave_syncing", "Syncing saves…") : string.Empty;
                Logger.Instance.Log($"{LogTag} '{_game.DisplayTitle}' cloud sync at launch: {(syncing ? "running" : "done")} ({cause})");
            };
            _syncPoll.Start();
        }

        private void Reverse()
        {
            AnimateDetails(LaunchChromeState.Shown);
            _chrome.ReverseRan();
        }

        private void AnimateDetails(double to)
        {
            detailPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(250)));
            statsPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(250)));
        }

        // ── Details: achievements, saves, options, AutoPilot+, Epic update ──

        private void OpenAchievements()
        {
            SoundsManager.Play("select");
            var overlay = new AchievementsOverlay(_game, heroImage.Source, statsCard.Key);
            MainWindow.Instance.ShowOverlay(overlay);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OpenOptions()
        {
            SoundsManager.Play("select");
            // The uninstall prompt reports a refusal itself (no removal callback) and hides back to this page.
            // An Xbox download's page offers its cancel (or a failed one's answers); a confirmed cancel or a retry leaves the page.
            var cancelHost = _game is XboxDownloadItem download
                ? new CancelDownloadHost(this, download.Pfn, download.Owned.StoreProductId, download.Title, cancelled => { if (cancelled) Close(); },
                    () => { Close(); GameFailedInstall.RetryFromTile(new OwnedLibraryEntry(download.Owned), heroImage.Source); })
                : null;
            var overlay = new GameOptionsOverlay(_game, ShowCustomizations, new UninstallHost(this, null), cancelHost);
            overlay.CaptureBackdrop();
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OpenSmartProfiles()
        {
            SoundsManager.Play("select");
            var overlay = new SmartProfilesOverlay(_game);
            MainWindow.Instance.ShowOverlay(overlay);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        /// <summary>A rename or new art from the options shows on the page at once.</summary>
        private void ShowCustomizations()
        {
            titleText.Text = _game.DisplayTitle;
            heroImage.Source = Load(_game.DisplayHeroPath) ?? Load(_game.DisplayGridPath) ?? heroImage.Source;
        }

        private void ShowSaves(CloudSaveStatus status)
        {
            bool shown = savesValue.Apply(status) && CloudSaveStatusValue.Text(status).Length > 0;
            savesRow.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSaveStatusChanged(CloudSaveKey key, CloudSaveStatus status)
        {
            if (key == _saveKey) Dispatcher.BeginInvoke(() => ShowSaves(status));
        }

        private bool IsEpic => !NotInstalled && _game.LibrarySource == "Epic" && !string.IsNullOrEmpty(_game.gameId);

        /// <summary>
        /// An update found for an Epic copy ObdaVel installed, with no update of it queued yet:
        /// the page offers to start it. A launcher's copy is updated by the Epic launcher.
        /// </summary>
        private bool CanStartUpdate => IsEpic && EpicLaunchRule.IsObdaVelCopy(_game.LibrarySource, _game.InstalledBy)
            && EpicUpdateStore.Instance.For(_game.gameId) is { ByLauncher: false } && EpicDownloads.UpdateJobOf(_game.gameId) == null;

        /// <summary>The update line: a queued update's state, else the update found at startup.</summary>
        private void ShowUpdate()
        {
            if (!IsEpic) return;
            var job = EpicDownloads.UpdateJobOf(_game.gameId);
            var info = EpicUpdateStore.Instance.For(_game.gameId);
            updateText.Text = job?.State switch
            {
                EpicJobState.WaitingForExit => L(EpicUpdateMessages.Ready, "Update ready"),
                EpicJobState.Queued or EpicJobState.Paused => L(EpicUpdateMessages.Waiting, "Waiting to update"),
                EpicJobState.Starting or EpicJobState.Running or EpicJobState.Downloading => L("game_btn_updating", "Updating"),
                _ when info != null => string.Join("  ", EpicUpdateMessages.KeysFor(info).Select(k => k == EpicUpdateMessages.Value
                    ? string.Format(L(k, "{0} → {1}"), info.InstalledBuild, info.LiveBuild) : L(k, k))),
                _ => string.Empty,
            };
            updateText.Visibility = updateText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            NavigationManager.Instance.RefreshActions();
        }

        private void OnUpdateChanged(string appName)
        {
            if (appName == _game.gameId) Dispatcher.BeginInvoke(ShowUpdate);
        }

        private void OnQueueChanged() => Dispatcher.BeginInvoke(ShowUpdate);

        private void StartUpdate()
        {
            bool queued = EpicDownloads.StartUpdate(_game.gameId, _game.DisplayTitle, _game.InstallFolder);
            SoundsManager.Play(queued ? "select" : "error");
            if (!queued) statusText.Text = L("steam_install_failed", "The install could not start.");
            ShowUpdate();
        }

        // ── Lifetime ──────────────────────────────────────────────────────

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            GameMonitor.Instance.GameFound += OnGameFound;
            GameMonitor.Instance.GameExited += OnGameExited;
            GameMonitor.Instance.MonitoringCancelled += OnMonitoringCancelled;

            // The entrance: hidden, then revealed; a launch asked for before the reveal ends snaps it.
            _chrome.PrepareEntrance();
            entranceRoot.Opacity = _chrome.EntranceOpacity;
            _chrome.BeginReveal();
            var reveal = new DoubleAnimation(LaunchChromeState.Shown, TimeSpan.FromMilliseconds(200));
            reveal.Completed += (_, _) => _chrome.RevealSettled();
            entranceRoot.BeginAnimation(OpacityProperty, reveal);

            SetState(_state);
            Resync("shown");
            if (_saveKey is { } saveKey)
            {
                CloudSaveStatusService.Changed += OnSaveStatusChanged;
                CloudSaveStatusService.Watch(saveKey);
                _ = Task.Run(() =>
                {
                    var status = CloudSaveStatusService.Read(saveKey);
                    Dispatcher.BeginInvoke(() => ShowSaves(status));
                });
            }
            if (IsEpic)
            {
                EpicUpdateStore.Instance.Changed += OnUpdateChanged;
                DownloadQueueService.Changed += OnQueueChanged;
                ShowUpdate();
            }
            if (_shownOnce) return;
            _shownOnce = true;
            if (_playWhenShown || _installWhenShown)
            {
                if (_chrome.StopReveal())
                {
                    entranceRoot.BeginAnimation(OpacityProperty, null);
                    entranceRoot.Opacity = LaunchChromeState.Shown;
                }
                if (_installWhenShown && NotInstalled) _ = InstallAsync();
                else if (_playWhenShown && !NotInstalled) _ = PlayAsync();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _syncPoll?.Stop();
            GameMonitor.Instance.GameFound -= OnGameFound;
            GameMonitor.Instance.GameExited -= OnGameExited;
            GameMonitor.Instance.MonitoringCancelled -= OnMonitoringCancelled;
            if (_saveKey is { } saveKey)
            {
                CloudSaveStatusService.Changed -= OnSaveStatusChanged;
                CloudSaveStatusService.Unwatch(saveKey);
            }
            EpicUpdateStore.Instance.Changed -= OnUpdateChanged;
            DownloadQueueService.Changed -= OnQueueChanged;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A session that ended while another page covered this one reverses when it is back.
            if (IsVisible && _chrome.HostBecameVisible()) Reverse();
        }

        private void PrimaryButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Primary(0);

        // ── INavigationZone ───────────────────────────────────────────────

        public void FocusFirst() => FocusCard(false);

        public void ClearSelection()
        {
            primaryButton.BorderThickness = new Thickness(0);
            statsCard.IsSelected = false;
        }

        // The primary button, and right of it the achievements card when it shows.
        public bool MoveFocus(Direction direction)
        {
            bool card = direction == Direction.Right && statsCard.CanFocus;
            if (card == _cardFocused || direction is not (Direction.Left or Direction.Right)) return false;
            FocusCard(card);
            return true;
        }

        private void FocusCard(bool card)
        {
            _cardFocused = card;
            primaryButton.BorderThickness = new Thickness(card ? 0 : 3);
            statsCard.IsSelected = card;
            NavigationManager.Instance.RefreshActions();
        }

        public List<ContextualAction> GetAvailableActions()
        {
            var actions = new List<ContextualAction>
            {
                _cardFocused
                    ? new ContextualAction { InputButton = UIAction.A, Label = L("store_capability_achievements", "Achievements"), Callback = OpenAchievements }
                    : new ContextualAction { InputButton = UIAction.A, Label = primaryLabel.Text, Callback = () => Primary(0) },
                new() { InputButton = UIAction.B, Label = L("back", "Back"), Callback = Close },
            };
            if (!NotInstalled && _state != LaunchButton.Play)
                actions.Add(new() { InputButton = UIAction.X, Label = L("cancel", "Cancel"), Callback = Cancel });
            else if (CanStartUpdate)
                actions.Add(new() { InputButton = UIAction.X, Label = L(EpicUpdateMessages.Button, "Update"), Callback = StartUpdate });
            else if (_offerXboxApp)
                actions.Add(new() { InputButton = UIAction.X, Label = L("failed_install_open_xbox", "Open in the Xbox app"),
                    Callback = () => GameFailedInstall.OpenInXboxApp(_owned!.Title, _owned.Owned.StoreProductId) });
            if (!NotInstalled)
            {
                actions.Add(new() { InputButton = UIAction.Y, Label = L("game_autopilot_plus", "AutoPilot+"), Callback = OpenSmartProfiles });
                actions.Add(new() { InputButton = UIAction.Start, Label = L("context_menu", "Options"), Callback = OpenOptions });
            }
            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }
    }
}
