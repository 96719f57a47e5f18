using System.Net.Http;
using System.IO;
using System.Text.Json;
using ObdaVel.Notifications;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Processes;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Epic;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.Downloads.Epic;

// The Epic downloader. It hosts the durable queue and drives the download screen's controls. It is
// the entry point for installs and updates, uninstalls owned titles, publishes unfinished installs
// and updates at startup, and keeps the Home tiles of Epic downloads.
internal sealed class EpicDownloads : IStoreDownloads, IStoreInstall, IStoreInstallSize, IEpicQueueHost
{
    // The downloader's tag in the diagnostics file.
    private const string Tag = "[EpicDownloads]";

    // The durable queue. Persistence, scheduling, the one active lane, retry and recovery live in
    // EpicDownloadQueue, and the mechanics live in EpicDownloadEngine. This class adapts the queue
    // to the shared download queue service and to its surfaces.
    private readonly EpicDownloadQueue _queue;

    // The mount an install last ran on, so a repeat starts where it was before. Only the drive
    // picker's single-threaded entry changes it.
    private string? _lastMount;

    // Register runs once.
    private int _registered;

    /// <summary>
    /// The interval between checks for updates parked behind a running game.
    /// </summary>
    private static readonly TimeSpan CommitCheck = TimeSpan.FromSeconds(30);

    // Periodically retries the commit of updates that finished behind a running game.
    private System.Threading.Timer? _commitTimer;

    /// <summary>
    /// The single instance owns the one queue and hands itself to it as the host.
    /// </summary>
    private EpicDownloads() { _queue = new EpicDownloadQueue(this); }

    public static EpicDownloads Instance { get; } = new();

    // Registers the downloader and watches the queue for its Epic rows. Updates parked behind a
    // running game are committed when a game exits and on a periodic check.
    public static void Register()
    {
        // A second call returns here, so the Changed and GameExited handlers and the timer are
        // attached only once.
        if (Interlocked.Exchange(ref Instance._registered, 1) == 1) return;
        StoreDownloads.Register(Instance);
        DownloadQueueService.Changed += Instance.SyncHomeTiles;
        GameMonitor.Instance.GameExited += (_, _) => TryCommitWaiting("game exited");
        // The timer is kept in a field. A System.Threading.Timer with no live reference can be
        // collected and stop firing. The first check comes one interval after Register.
        Instance._commitTimer = new System.Threading.Timer(_ => TryCommitWaiting("periodic check"), null,
            CommitCheck, CommitCheck);
        Logger.Instance.Log($"{Tag} registered");
    }

    // Tries to commit every download that is parked for a commit. The durable queue decides for
    // each job, and a job whose game is still up stays parked.
    private static void TryCommitWaiting(string why)
    {
        // The timer and GameExited callbacks return at once, and the commits run on the thread
        // pool. Any exception is logged here, because nothing observes this task.
        Task.Run(() =>
        {
            try
            {
                // A commit is never for a launch here, so a job whose game still runs stays
                // parked. A null result means another attempt already holds that job.
                foreach (string app in Instance._queue.Waiting()) Instance._queue.TryCommit(app, false);
            }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} commit attempt ({why}) failed ({ex.GetType().Name})"); }
        });
    }

    // The queued update job of an Epic title, or none. The owned-game menu reads this to offer that
    // job's controls.
    public static (EpicJob Job, EpicJobState State)? UpdateJobOf(string? appName)
    {
        if (string.IsNullOrEmpty(appName)) return null;
        foreach ((EpicJob job, EpicJobState state) in Instance._queue.Snapshot())
            if (job.IsUpdate && string.Equals(job.AppName, appName, StringComparison.Ordinal))
                return (job, state);
        return null;
    }

    // True while that title's update waits for the game's exit.
    public static bool IsWaitingForExit(string? appName) => UpdateJobOf(appName) is { State: EpicJobState.WaitingForExit };

    // Commits a finished update now, for a launch. If the folder has no queued update job, it is
    // first adopted as a waiting one.
    public static EpicCommitResult FinishUpdateNow(string appName, string folder, string title)
    {
        if (UpdateJobOf(appName) == null)
        {
            EpicInstallRecord? record = null;
            try { record = EpicInstalledGames.ReadRecord(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
                { /* An unreadable record leaves the catalog ids empty. */ }
            // The adopted job's total is zero. An unreadable record leaves the ids empty and the
            // token flag null.
            Instance._queue.AddWaiting(new EpicJob(appName, title, record?.Namespace ?? "", record?.CatalogItemId ?? "",
                folder, record?.OwnershipTokenRequired, true), 0);
        }
        // A launch commit may go ahead where MayCommit allows it for a launch. A null result means
        // another attempt is running.
        return Instance._queue.TryCommit(appName, true)
            ?? new EpicCommitResult(EpicCommitOutcome.Stopped, "a commit attempt is already running", null);
    }

    // The user starts an update of an owned title. Returns false when the title is refused, when
    // the install record is unreadable, when the record names another product, or when the queue
    // already holds the title.
    public static bool StartUpdate(string appName, string title, string folder)
    {
        if (EpicDownloadRules.IsRefusedApp(appName)) return false;
        EpicInstallRecord record;
        try { record = EpicInstalledGames.ReadRecord(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Logger.Instance.Log($"{Tag} update of {appName}: install record unreadable ({ex.GetType().Name})");
            return false;
        }
        // A record for another product means the folder is not this title's install.
        if (record == null || !string.Equals(record.AppName, appName, StringComparison.Ordinal))
            return false;
        EpicJob job = new(appName, title, record.Namespace, record.CatalogItemId, folder, record.OwnershipTokenRequired, true);
        bool queued = Instance._queue.Enqueue(job);
        Logger.Instance.Log($"{Tag} update of {appName} ({record.BuildVersion}) {(queued ? "queued" : "not queued: the queue already holds it")}");
        return queued;
    }

    // The startup scan. Each unfinished install on a ready drive that has an owned Epic row becomes
    // a paused queue row. Each unfinished update becomes a waiting or a paused row, and the waiting
    // ones are offered a commit.
    public static void PublishUnfinished()
    {
        Task.Run(() =>
        {
            try
            {
                // The drive list is read once and shared by the install and update scans.
                List<string> roots = ReadyDriveRoots();
                List<EpicUnfinishedInstall> unfinished = EpicUnfinishedInstalls.Find(roots, Instance._queue,
                    line => Logger.Instance.Log(line));
                int published = 0;
                foreach (EpicUnfinishedInstall item in unfinished)
                {
                    // The catalog pins the namespace and the item id to the title, and the token
                    // comes from the same catalog read.
                    OwnedGame? owned = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, item.AppName);
                    string? ns = owned?.CatalogNamespace;
                    string? itemId = owned?.CatalogItemId;
                    // The job cannot be fetched without the namespace and the item id, so the
                    // install is skipped.
                    if (string.IsNullOrEmpty(ns) || string.IsNullOrEmpty(itemId))
                    {
                        Logger.Instance.Log($"{Tag} unfinished install of {item.AppName} in {item.TargetFolder} left alone: no owned Epic row to resume it with");
                        continue;
                    }
                    // A missing catalog entry leaves the ownership token null.
                    DatabaseHelper.LoadEpicCatalog().TryGetValue((ns, itemId), out EpicCatalogEntry? entry);
                    EpicJob job = new(item.AppName, TitleOf(owned!), ns, itemId, item.TargetFolder,
                        entry?.OwnershipToken, false);
                    // Only rows the queue accepts are counted as published.
                    if (Instance._queue.AddPaused(job, item.Written, item.Total)) published++;
                }
                Logger.Instance.Log($"{Tag} startup: {unfinished.Count} unfinished install(s) found, {published} published as paused");
                List<EpicUnfinishedUpdate> unfinishedUpdates = EpicUnfinishedUpdates.Find(roots, Instance._queue,
                    line => Logger.Instance.Log(line));
                int waiting = 0, restarted = 0;
                foreach (EpicUnfinishedUpdate item in unfinishedUpdates)
                {
                    EpicInstallRecord? record = null;
                    // Only IO and JSON failures are absorbed here. Any other exception ends the
                    // rest of the scan through the outer catch.
                    try { record = EpicInstalledGames.ReadRecord(item.TargetFolder); }
                    catch (Exception ex) when (ex is IOException or JsonException)
                        { /* An unreadable record leaves the catalog ids empty. */ }
                    OwnedGame? owned = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, item.AppName);
                    string title = owned != null ? TitleOf(owned) : item.AppName;
                    EpicJob job = new(item.AppName, title,
                        record?.Namespace ?? "", record?.CatalogItemId ?? "",
                        item.TargetFolder, record?.OwnershipTokenRequired, true);
                    // A waiting row carries only its total. A paused row also keeps the bytes
                    // written, so a resume continues from them.
                    if (item.Waiting ? Instance._queue.AddWaiting(job, item.Total) : Instance._queue.AddPaused(job, item.Written, item.Total))
                    {
                        if (item.Waiting) waiting++; else restarted++;
                    }
                }
                Logger.Instance.Log($"{Tag} startup: {unfinishedUpdates.Count} unfinished update(s) found, {waiting} waiting for their commit, {restarted} published as paused");
                // A commit is offered only when waiting rows were accepted in this scan.
                if (waiting > 0) EpicDownloads.TryCommitWaiting("startup");
            }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} startup scan failed ({ex.GetType().Name})"); }
        });
    }

    // App close: the running job is paused, waiting at most the given time. A job that does not
    // stop in time resumes from its last saved state.
    public static void PauseForShutdown(TimeSpan wait)
    {
        try
        {
            // A timeout does not cancel the pause, and it goes on running. A faulted pause task
            // surfaces as an exception in the catch below.
            if (!Instance._queue.PauseForShutdownAsync().Wait(wait))
                Logger.Instance.Log($"{Tag} app closing: the download did not stop within {wait.TotalSeconds:0} s; it resumes from its last saved state");
        }
        catch (Exception ex) { Logger.Instance.LogError($"{Tag} app closing: pause failed ({ex.GetType().Name})"); }
    }

    // The drives a download can live on: ready fixed and removable drives.
    private static List<string> ReadyDriveRoots()
    {
        List<string> roots = new();
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // The drive type is tested before IsReady, so readiness is read only for fixed
                    // and removable drives.
                    if (drive.DriveType is DriveType.Fixed or DriveType.Removable && drive.IsReady)
                        roots.Add(drive.Name);
                }
                catch (IOException) { /* A drive that is not ready is simply skipped. */ }
            }
        }
        catch (Exception ex) { Logger.Instance.LogError($"{Tag} drives unreadable ({ex.GetType().Name})"); }
        // The list is empty when the drives cannot be read, and the startup scans then find
        // nothing.
        return roots;
    }

    // ---- IStoreDownloads ----

    public SybeTix.Services.StoreAccounts.StoreProvider Provider => SybeTix.Services.StoreAccounts.StoreProvider.Epic;
    public DownloadProfile Profile => StoreDownloads.Epic;

    public DownloadQueueRow? LiveRowFor(OwnedGame owned) => DownloadQueueService.LiveRowFor("Epic", owned.ProviderGameId);
    public bool IsHeldForFlush(OwnedGame owned) => DownloadQueueService.IsHeldForFlush("Epic", owned.ProviderGameId);
    public bool HasCompletedRow(OwnedGame owned) => DownloadQueueService.HasCompletedRow("Epic", owned.ProviderGameId);

    // The install size comes from the Epic account provider. There is none without a provider.
    public Task<long?> InstallSizeAsync(OwnedGame owned, CancellationToken ct)
    {
        EpicAccountProvider? provider = StoreAccountManager.Get(StoreProvider.Epic) as EpicAccountProvider;
        return provider == null ? Task.FromResult<long?>(null) : provider.InstallSizeAsync(owned, ct);
    }

    public DownloadView ViewFor(DownloadTarget target) =>
        EpicDownloadRules.ViewOf(RowOf(target.Key));

    // Pause, resume and cancel go to the durable queue. The job's state decides whether a control
    // is offered.
    public bool QueueIsActive(DownloadTarget target) => target.Key is { } k
        && _queue.StateOf(k) is EpicJobState.Starting or EpicJobState.Downloading or EpicJobState.Paused;
    public bool CanCancel(DownloadTarget target) => QueueIsActive(target);
    public bool IsFailed(DownloadTarget target) => RowOf(target.Key)?.State == DownloadQueueState.Failed;
    public DownloadControlResult Pause(DownloadQueueRow row) => _queue.Pause(row.ProviderGameId);
    public DownloadControlResult Resume(DownloadQueueRow row) => _queue.Resume(row.ProviderGameId);

    public bool ConfirmCancel(DownloadQueueRow row, object? anchor)
    {
        string app = row.ProviderGameId;
        // No dialog opens for a missing or failed job. True means only that the dialog opened,
        // whatever the user then chooses.
        if (_queue.StateOf(app) is null or EpicJobState.Failed) return false;
        GameCancelDownload.ConfirmFor(row.Title, anchor as SybeTix.Interface.INavigationZone, () =>
        {
            // The cancel is noted as made here before the queue cancels the job.
            DownloadQueueService.NoteCancelledHere("Epic", app);
            return _queue.Cancel(app);
        });
        return true;
    }

    public void OpenInStore(DownloadQueueRow row) { }

    public async Task<bool> UninstallAsync(string key, string title)
    {
        // An earlier refusal is cleared, so LastUninstallRefusal reports only this attempt.
        _refusals.TryRemove(key, out _);
        // True only when monitoring has started and the current game is this Epic title.
        bool exited = GameMonitor.Instance.MonitoringStarted()
                      && GameMonitor.Instance.CurrentGame is { } current
                      && string.Equals(current.LibrarySource, "Epic", StringComparison.Ordinal)
                      && current.gameId == key;
        EpicJobState? state = _queue.StateOf(key);
        string? precondition = EpicUninstallRule.RefusalFor(exited, state);
        if (precondition != null)
            return Refuse(precondition, exited ? "the game is running" : $"a download of it is {state.ToString().ToLowerInvariant()}");
        Game? game = await Task.Run(() => DatabaseHelper.FindGameByStoreKey("Epic", key)).ConfigureAwait(false);
        // Only copies that this launcher installed may be removed here.
        if (game == null || !EpicLaunchRule.IsObdaVelCopy(game.LibrarySource, game.InstalledBy))
            return Refuse("uninstall_failed_body", "not a ObdaVel install");
        string folder = game.InstallFolder;
        if (!EpicInstallPathRule.IsInstallFolder(folder))
            return Refuse("uninstall_failed_body", $"'{folder}' is not a folder under ObdaVel\\Epic");
        // Only one removal of a key runs at a time. The finally below frees the key even when the
        // engine throws, and HasOperation reports the key meanwhile.
        if (!_uninstalling.TryAdd(key, 0))
            return Refuse("uninstall_failed_body", "already being removed");
        EpicUninstallResult result;
        try
        {
            Logger.Instance.Log($"{Tag} '{title}' ({key}) uninstall from {folder}");
            result = await Task.Run(() => EpicDownloadEngine.Uninstall(folder, key,
                line => Logger.Instance.Log(line))).ConfigureAwait(false);
        }
        finally { _uninstalling.TryRemove(key, out _); }
        if (!result.Succeeded)
            return Refuse(result.Reason == EpicDownloadReason.WriteFailed ? "steam_uninstall_files_in_use" : "uninstall_failed_body", $"{result.Reason} ({result.Detail})");
        GameLibraryOrchestrator.Instance.RefreshAfterRunningScanAsync($"{key} uninstalled");
        return true;

        // The refusal key is kept for LastUninstallRefusal and stays until the next uninstall of
        // the same key.
        bool Refuse(string reasonKey, string why)
        {
            _refusals[key] = reasonKey;
            Logger.Instance.Log($"{Tag} '{title}' uninstall refused: {why} (message {reasonKey})");
            return false;
        }
    }
    /// <summary>
    /// Paused and waiting jobs do not count as an operation. Only a running job or an uninstall
    /// does.
    /// </summary>
    public bool HasOperation(string key) => _queue.StateOf(key) is EpicJobState.Starting or EpicJobState.Downloading
        || _uninstalling.ContainsKey(key);

    public string? LastUninstallRefusal(string key) => _refusals.TryGetValue(key, out string? reasonKey) ? reasonKey : null;

    // The folder a download completed in. GameForAsync builds a title adopted from its finished
    // folder: the metadata comes from the install record and the stored owned row, and the poster
    // and a 1920-pixel hero come from the cache.
    public static string? FinishedFolderOf(string appName) => Instance._finished.TryGetValue(appName, out string? folder) ? folder : null;
    internal static async Task<Game> GameForAsync(EpicDetectedInstall install)
    {
        EpicInstallRecord r = install.Record;
        string? title = null, poster = null, hero = null;
        try
        {
            OwnedGame? owned = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, r.AppName);
            title = owned?.Title;
            // Title order: the owned row, then the catalog entry, then the AppName.
            if (string.IsNullOrWhiteSpace(title) && DatabaseHelper.LoadEpicCatalog()
                    .TryGetValue((r.Namespace, r.CatalogItemId), out EpicCatalogEntry? entry))
                title = entry.Title;
            if (owned != null)
            {
                // The poster is asked at 400 and the hero at 1920. A failure leaves both paths
                // empty, and the hero also stands in for the blurred hero.
                poster = await ArtCache.EnsureCachedAsync(OwnedArtUrl.ForOwnedTile(owned, 400)).ConfigureAwait(false);
                hero = await ArtCache.EnsureCachedAsync(OwnedArtUrl.ForTile(owned.HeroUrl, 1920)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { Logger.Instance.LogError($"{Tag} {r.AppName}: title or art not read ({ex.GetType().Name})"); }
        // A Game is always returned, even when the title or the art could not be read.
        return new Game
        {
            Title = string.IsNullOrWhiteSpace(title) ? r.AppName : title,
            gameId = r.AppName, whId = 0, igdbId = 0,
            Description = "", Developer = "", Publisher = "", ReleaseDate = "",
            TimePlayed = TimeSpan.Zero, LastPlayed = DateTime.MinValue,
            LibrarySource = "Epic", PackageFamilyId = "", PackageappId = "",
            InstallFolder = install.Folder, Path = install.ExecutablePath,
            InstalledBy = "ObdaVel", InstalledAt = r.InstalledAt.UtcDateTime,
            GridImagePath = poster ?? "", HeroImagePath = hero ?? "", BlurredHeroImagePath = hero ?? "",
            AutoPilot_Plus_ConfigId = 0, AutoPilot_Plus = 0, DisplayConfigPath = "", AutoPilot_Plus_UserChoice = 0
        };
    }

    /// <summary>
    /// This takes the first Epic row whose id matches by ordinal comparison, or none for a null
    /// name.
    /// </summary>
    private static DownloadQueueRow? RowOf(string? appName) => appName == null ? null
        : DownloadQueueService.Snapshot().FirstOrDefault(r =>
            r.Provider == "Epic" && string.Equals(r.ProviderGameId, appName, StringComparison.Ordinal));

    // ---- IStoreInstall ----
    public async Task InstallAsync(OwnedGame owned, IInstallHost host, CancellationToken ct)
    {
        string appName = owned.ProviderGameId, title = TitleOf(owned);
        if (EpicDownloadRules.IsRefusedApp(appName)) { Refuse(host, title, "epic_install_fortnite", "Fortnite is not installed through ObdaVel"); return; }

        // INSTALL on a title with held progress continues that download, because the durable
        // queue picks the job up again. INSTALL on a running job does nothing.
        switch (_queue.StateOf(appName))
        {
            // A held job is queued again with its own folder. If the queue has no job object, the
            // break falls through to a fresh install.
            case EpicJobState.Paused or EpicJobState.WaitingForExit:
                // The queue holds the job, and the planned folder comes from the job itself.
                if (_queue.JobOf(appName) is { } job)
                { Logger.Instance.Log($"{Tag} '{title}' INSTALL continues the held download in {job.TargetFolder}"); _queue.Enqueue(job); return; }
                break;
            case EpicJobState.Starting or EpicJobState.Downloading:
                // A running job is left alone, and no message is shown.
                return;
        }

        // The row must carry the catalog ids that the fetch needs. A row without them predates the
        // column, and the library sync fills them on the next arrival.
        if (string.IsNullOrEmpty(owned.CatalogNamespace) || string.IsNullOrEmpty(owned.CatalogItemId))
        { Refuse(host, title, "steam_install_failed", "the owned row has no catalog ids; a library sync fills them"); return; }

        // The finally below clears the checking state on every return, including each refusal.
        host.SetChecking(true);
        EpicCatalogEntry? entry;
        try
        {
            if (StoreAccountManager.Get(StoreProvider.Epic) is not EpicAccountProvider provider)
            { Refuse(host, title, "epic_install_not_linked", "no Epic account provider"); return; }
            AccountStatus status = await provider.GetStatusAsync().ConfigureAwait(false);
            if (status != AccountStatus.Linked)
            { Refuse(host, title, status == AccountStatus.Unlinked ? "epic_install_not_linked" : "epic_install_link_expired", $"account {status}"); return; }
            try
            {
                // The catalog entry is read at the moment of the INSTALL. Its folder name names
                // the target folder below.
                entry = await provider.CatalogEntryForInstallAsync(owned.CatalogNamespace, owned.CatalogItemId, ct)
                    .ConfigureAwait(false);
            }
            catch (EpicAuthException ex)
            {
                // Rejected credentials map to link expired and transient errors to network error.
                // Anything else gets the generic install failure.
                Refuse(host, title, ex.CredentialsRejected ? "epic_install_link_expired"
                     : ex.IsTransient ? "store_link_failed_networkerror" : "steam_install_failed",
                    $"catalog not read ({ex.Message})");
                return;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or HttpRequestException)
            {
                Refuse(host, title, "store_link_failed_networkerror", $"catalog not read ({ex.GetType().Name})");
                return;
            }
        }
        finally { host.SetChecking(false); }

        // The folder name comes from the catalog entry, or from the appName when the entry has
        // none.
        string folderName = EpicInstallFolderRule.FolderNameFor(entry?.FolderName, appName);
        List<InstallTargetReader.Target> drives = await InstallTargetReader.ReadFileDrivesAsync().ConfigureAwait(false);
        if (drives.Count == 0) { Refuse(host, title, "epic_install_folder_unusable", "no ready NTFS, exFAT or ReFS drive"); return; }
        // This stays null when no listed drive is the system drive.
        string? systemMount = drives.FirstOrDefault(t => t.Facts.Kind == DiskKind.System)?.Facts.Mount;
        InstallTargetReader.Target? drive = await host.ChooseDriveAsync(new InstallTargetChoice(
            (System.Collections.Generic.IReadOnlyList<InstallTargetReader.Target>)drives, _lastMount, systemMount,
            null)).ConfigureAwait(false);
        if (drive == null) { Logger.Instance.Log($"{Tag} '{title}' drive choice backed out; nothing installed"); return; }
        string mount = drive.Facts.Mount;
        // The mount is kept before the existence check, so a drive that has gone is still offered
        // first next time.
        _lastMount = mount;
        // The drive root is the mount with a backslash added.
        string drivePath = mount + "\\";
        if (!Directory.Exists(drivePath)) { Refuse(host, title, "steam_install_drive_gone", $"{mount} is gone"); return; }
        string target = EpicInstallFolderRule.TargetFor(drivePath, folderName);
        EpicFolderUse usage;
        // Classify reads the folder and can throw, so an unreadable target is refused, not
        // classified.
        try { usage = EpicInstallFolderRule.Classify(target, appName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Refuse(host, title, "epic_install_folder_unusable", $"{target} unreadable ({ex.GetType().Name})"); return; }
        // A finished copy of this title is not downloaded again. A library scan picks it up
        // instead.
        if (usage == EpicFolderUse.FinishedSameInstall)
        {
            Logger.Instance.Log($"{Tag} '{title}' already installed in {target}; detecting it instead of installing");
            host.ShowMessage(null);
            GameLibraryOrchestrator.Instance.RefreshAfterRunningScanAsync($"{appName} found installed on INSTALL");
            return;
        }
        // Only a new folder or an unfinished install of the same title gets past this point.
        if (usage == EpicFolderUse.Taken) { Refuse(host, title, "epic_install_folder_taken", $"{target} already holds something other than an unfinished install of {appName}"); return; }

        // A job built here is always a fresh install, never an update.
        EpicJob job2 = new(appName, title, owned.CatalogNamespace, owned.CatalogItemId, target, entry?.OwnershipToken, false);
        Logger.Instance.Log($"{Tag} '{title}' ({appName}) install to {target} " +
                            $"(folder name from {(entry?.FolderName != null ? "the catalog" : "the appName")}, " +
                            $"{(usage == EpicFolderUse.ResumesSameInstall ? "continuing an unfinished install" : "new")})");
        host.ShowMessage(null);
        // The durable queue.
        _queue.Enqueue(job2);
    }

    private static void Refuse(IInstallHost host, string title, string key, string why) { Logger.Instance.Log($"{Tag} '{title}' install refused: {why} (message {key})"); host.ShowMessage(key); }
    private static string TitleOf(OwnedGame owned) => string.IsNullOrWhiteSpace(owned.Title) ? owned.ProviderGameId : owned.Title;

    // The queue host: the queue drives the engine through these members, and scheduling and retry
    // stay in EpicDownloadQueue.
    // ---- IEpicQueueHost ----

    // Runs one job's engine pass. The re-authorization and the ownership-token rebuild belong to
    // the engine. A fallback rebuild to a fresh target folder belongs to the queue, based on this
    // result.
    public Task<EpicDownloadResult> RunAsync(EpicJob job, Action<EpicDownloadProgress> progress, EpicDownloadStop stop)
    {
        // A missing provider becomes an Authorization result, not an exception, so the queue
        // handles it like any failed pass.
        if (StoreAccountManager.Get(StoreProvider.Epic) is not EpicAccountProvider provider)
            return Task.FromResult(new EpicDownloadResult(EpicDownloadReason.Authorization, "no Epic account provider", null, false, false));
        // The job's IsUpdate flag alone chooses between the update and the install pass.
        Func<EpicInstallRequest, CancellationToken, EpicDownloadOptions?, Task<EpicDownloadResult>> engine =
            job.IsUpdate ? EpicDownloadEngine.UpdateAsync : EpicDownloadEngine.InstallAsync;
        return engine(new EpicInstallRequest
        {
            Namespace = job.Namespace,
            CatalogItemId = job.CatalogItemId,
            AppName = job.AppName,
            TargetFolder = job.TargetFolder,
            Requests = provider.DownloadRequests,
            Progress = progress,
            // The engine checks this through the queue's stop intent.
            StopIntent = () => stop.Intent,
            OwnershipTokenRequired = job.OwnershipTokenRequired,
            Log = line => Logger.Instance.Log(line)
        }, stop.Token, null);
    }

    /// <summary>
    /// The same flag decides whether the update or the install leftovers are discarded.
    /// </summary>
    public EpicDownloadResult Discard(EpicJob job) => job.IsUpdate
        ? EpicDownloadEngine.DiscardUpdate(job.TargetFolder, line => Logger.Instance.Log(line))
        : EpicDownloadEngine.Discard(job.TargetFolder, line => Logger.Instance.Log(line));

    public EpicCommitResult Commit(EpicJob job, bool forLaunch)
    {
        Game? running = GameMonitor.Instance.CurrentGame;
        // The title counts as running only when it is this Epic title and its activity is not
        // Stopped.
        bool gameRunning = running is { LibrarySource: "Epic" } && string.Equals(running.gameId, job.AppName, StringComparison.Ordinal)
            && GameMonitor.Instance.ActivityFor(running) != GameActivity.None;
        if (!EpicUpdateCommit.MayCommit(gameRunning, forLaunch))
        {
            Logger.Instance.Log($"[EpicDownloads] {job.AppName}: the game is running; the update's commit waits for it to exit");
            return new EpicCommitResult(EpicCommitOutcome.InUse, "the game is running", null);
        }
        EpicCommitResult outcome = EpicUpdateCommit.Commit(job.TargetFolder, job.AppName,
            line => Logger.Instance.Log(line), null, null);
        // The stored update state is cleared only after a successful commit.
        if (outcome.Succeeded) EpicUpdateStore.Instance.Clear(job.AppName);
        return outcome;
    }

    // Renders one job reading for the screens and the Home section.
    public void Publish(EpicRowReading r)
    {
        if (r.CancelledHere) DownloadQueueService.NoteCancelledHere("Epic", r.Job.AppName);
        // The finished folder is recorded before the row is published, so readers of that row find
        // it. Only this line writes _finished.
        if (r.Reading.StoreSaysEnded.GetValueOrDefault() == DownloadQueueState.Completed) _finished[r.Job.AppName] = r.Job.TargetFolder;
        DownloadQueueService.Publish(StoreProvider.Epic, r.Job.AppName, r.Job.Title, r.Reading, r.Controls,
            reopen: r.Reopen);
    }

    public Task DelayAsync(TimeSpan wait, CancellationToken ct) => Task.Delay(wait, ct);
    public void Log(string line) => Logger.Instance.Log(line);

    // Shows a failed job's message as a toast. The text is localized, or is the key itself when no
    // text is found.
    public void ShowFailure(EpicJob job, string messageKey)
    {
        try
        {
            ToastManager.Show(job.Title, LocalizationManager.GetString(messageKey) ?? messageKey, null, 3500);
        }
        catch (Exception ex) { Logger.Instance.LogError($"[EpicDownloads] failure message not shown ({ex.GetType().Name})"); }
    }

    // The downloader's live Home section and the registry that drives it. Each Epic row of the
    // service gets a record in its state, with the holder's art, until the download completes.
    private readonly object _tilesGate = new();
    private readonly HashSet<string> _homeTiles = new(StringComparer.Ordinal);
    /// <summary>
    /// _finished maps each title to its completed folder, and _refusals maps each title to its last
    /// uninstall message key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _finished = new(StringComparer.Ordinal), _refusals = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of keys being removed, so the byte value is unused.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _uninstalling = new(StringComparer.Ordinal);

    // The service retires a completed update from its table, so without this step the library
    // would still hold the pre-update record. The queue-changed hook refreshes each Epic title
    // whose download completed, once per completion.
    private readonly HashSet<string> _refreshedCompleted = new(StringComparer.Ordinal);

    private void SyncHomeTiles()
    {
        try
        {
            List<DownloadQueueRow> epicRows = DownloadQueueService.Snapshot()
                .Where(r => r.Provider == "Epic").ToList();
            // Live, completed and failed rows keep a tile. All other Epic rows lose theirs.
            HashSet<string> wanted = epicRows.Where(r =>
                    DownloadQueueService.CountsAsLive(r) || r.State is DownloadQueueState.Completed or DownloadQueueState.Failed)
                .Select(r => r.ProviderGameId).ToHashSet(StringComparer.Ordinal);
            RefreshForCompleted(epicRows);
            List<string> add, remove;
            // Only the set difference is taken under the lock. Store calls and tile building run
            // outside it.
            lock (_tilesGate)
            {
                add = wanted.Where(appName => !_homeTiles.Contains(appName)).ToList();
                remove = _homeTiles.Where(appName => !wanted.Contains(appName)).ToList();
                foreach (string appName in add) _homeTiles.Add(appName);
                foreach (string appName in remove) _homeTiles.Remove(appName);
            }
            foreach (string appName in remove) ProvisionalInstallStore.Instance.Remove("Epic", appName);
            // Tiles are built on the thread pool, because they read the database and the art
            // cache.
            if (add.Count > 0) Task.Run(() => AddHomeTiles(add));
        }
        catch (Exception ex) { Logger.Instance.LogError($"{Tag} Home tile sync failed ({ex.GetType().Name})"); }
    }
    private void RefreshForCompleted(List<DownloadQueueRow> epicRows)
    {
        List<string> refresh;
        lock (_tilesGate)
        {
            HashSet<string> completed = epicRows.Where(r => r.State == DownloadQueueState.Completed)
                .Select(r => r.ProviderGameId).ToHashSet(StringComparer.Ordinal);
            // Add returns true only for a name not yet in the set, so each completion triggers one
            // refresh. ToList runs the Add calls inside the lock. Example: rows {A completed}
            // refresh A once, and a second sync with the same rows refreshes nothing.
            refresh = completed.Where(_refreshedCompleted.Add).ToList();
            // Names whose rows are no longer completed are dropped here, so a later completion of
            // the same title refreshes the library again.
            _refreshedCompleted.IntersectWith(completed);
        }
        foreach (string appName in refresh)
            GameLibraryOrchestrator.Instance.RefreshAfterRunningScanAsync($"{appName} download finished");
    }
    private void AddHomeTiles(List<string> appNames)
    {
        foreach (string appName in appNames)
        {
            try
            {
                OwnedGame? owned = DatabaseHelper.GetOwnedGame(StoreProvider.Epic, appName);
                // A title with no owned row gets no tile. Its name stays in _homeTiles, so later
                // syncs do not try again until the name is removed.
                if (owned == null) continue;
                XboxDownloadArtSet art = XboxDownloadArt.For(owned, ArtCache.GetCachedPath, File.Exists);
                // This is checked again after the slow owned-row and art lookups. A tile removed
                // meanwhile is skipped, so a download that ended in between gets no stale tile.
                lock (_tilesGate)
                    if (!_homeTiles.Contains(appName)) continue;
                ProvisionalInstallStore.Instance.Add(new EpicDownloadItem(owned, art, DateTime.UtcNow));
            }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} Home tile for {appName} not added ({ex.GetType().Name})"); }
        }
    }

    // The art cache for the download art of owned titles, kept in the owned-art cache folder.
    private static readonly RemoteImageCache ArtCache = new("[EpicDownloadArt]", () => AppPaths.OwnedArtCacheDir,
        false, 2097152L);
}
