using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Networking.Connectivity;
using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Services.CloudSaves
{
    /// <summary>
    /// Reads a game's cloud save state from disk: the Xbox containers.index, and Steam's
    /// cloud_log.txt, cloud_log.previous.txt and remotecache.vdf. Anything that cannot be read
    /// is Unknown.
    /// </summary>
    public static class CloudSaveStatusService
    {
        private const string Tag = "[CloudSave]";
        private const string SyncedAtKeyPrefix = "CloudSaveSyncedAt:";
        private const int PollMs = 1000;
        /// <summary>
        /// This is 1 MB, the most either Steam log is read from its end on a fresh start.
        /// </summary>
        private const long SteamTailBytes = 1048576L;
        private static readonly object Gate = new();
        private static readonly Dictionary<CloudSaveKey, CloudSaveStatus> LastLogged = new();
        private static readonly Dictionary<CloudSaveKey, int> Watchers = new();
        private static readonly Dictionary<CloudSaveKey, CloudSaveStatus> LastPublished = new();
        private static readonly HashSet<string> OnceLogged = new(StringComparer.Ordinal);
        private static readonly Dictionary<CloudSaveKey, DateTime?> StoredSyncedAt = new();
        private static readonly Dictionary<string, CachedIndex> IndexCache = new(StringComparer.OrdinalIgnoreCase);

        // Lines kept from cloud_log.previous.txt, the previous client session's log.
        private static IReadOnlyList<SteamCloudLine> PreviousLines = [];

        // Parsed remotecache.vdf per AppID, reused while the file is unchanged.
        private static readonly Dictionary<string, (IndexStamp Stamp, IReadOnlyList<SteamRemoteFile> Files)> RemoteCache = new(StringComparer.Ordinal);

        /// <summary>There is one Steam log; it is followed from where the last read ended.</summary>
        private static readonly SteamCloudLogTail SteamTail = new();
        /// <summary>
        /// This guards SteamTail, PreviousLines and _previousStamp. Gate guards the dictionaries
        /// and the offline time.
        /// </summary>
        private static readonly object SteamTailIo = new();
        private static System.Threading.Timer? _poll;
        private static int _polling;
        private static DateTime? _offlineSince;

        /// <summary>cloud_log.previous.txt's write time and length when it was last read.</summary>
        private static (DateTime Created, long Length) _previousStamp;
        /// <summary>Raised by the poll when a watched game's state changes.</summary>
        public static event Action<CloudSaveKey, CloudSaveStatus>? Changed;

        /// <summary>Overrides the Steam logs folder when set.</summary>
        public static Func<string?>? SteamLogFolderProbe { get; set; }

        /// <summary>Overrides the packages folder when set.</summary>
        public static Func<string?>? PackagesRootProbe { get; set; }

        private readonly record struct IndexStamp(string Path, DateTime WriteUtc, long Length);
        private sealed record CachedIndex(IndexStamp Stamp, XboxSaveIndex? Index, string? Error);

        /// <summary>
        /// The current state of a game's saves, read from disk because there is no event to
        /// listen to. <see cref="CloudSaveStatus.Unknown"/> when the source could not be read.
        /// </summary>
        public static CloudSaveStatus Read(CloudSaveKey key)
        {
            // Unlike Poll, an unreadable source is reported here as Unknown rather than skipped.
            var raw = key.Provider == CloudSaveProvider.Xbox
                ? ReadXbox(key.Id, uploadsSince: null)
                : ReadSteam(key.Id, since: null);
            if (raw == null) return CloudSaveStatus.Unknown("source unreadable this time");
            var s = WithSyncedTime(key, raw.Value);
            LogIfChanged(key, s);
            return s;
        }

        /// <summary>
        /// The game's state since <paramref name="exitAt"/>, counting only what was read after it.
        /// </summary>
        public static CloudSaveStatus? ReadSinceExit(CloudSaveKey key, DateTime exitAt)
            => key.Provider == CloudSaveProvider.Xbox
                ? ReadXbox(key.Id, exitAt)
                : ReadSteam(key.Id, exitAt);

        /// <summary>
        /// Whether the game's launch-time cloud sync is still running: for Steam from
        /// cloud_log.txt since the press, for Xbox from the Gaming Services trace written since
        /// the press.
        /// </summary>
        public static bool IsSyncingForLaunch(CloudSaveKey key, DateTime pressedAt, out string cause)
        {
            cause = "nothing read";
            try
            {
                if (key.Provider == CloudSaveProvider.Steam) lock (SteamTailIo)
                {
                    var tail = TailSteam();
                    if (tail == null) { cause = "no cloud_log"; return false; }
                    // From one second before the press, in cloud_log's whole seconds.
                    var fold = tail.Fold(key.Id, Floor(pressedAt).AddSeconds(-1));
                    cause = fold.LaunchCause ?? "no AC Launch sync since the press";
                    return fold.LaunchDownloadInProgress;
                }
                var root = PackagesRoot();
                var folder = Path.Combine(root, "Microsoft.GamingServices_8wekyb3d8bbwe",
                    "LocalState", "Logs", "GamingServicesUI", "DiagOutputDir");
                if (!Directory.Exists(folder)) { cause = "no Gaming Services trace folder"; return false; }
                var trace = new DirectoryInfo(folder).GetFiles("GamingServicesUITraces_*.txt")
                    .Where(f => f.CreationTime >= pressedAt.AddSeconds(-2))
                    .OrderByDescending(f => f.CreationTime).FirstOrDefault();
                if (trace == null) { cause = "no trace for this launch yet"; return false; }
                // The phase alone decides the result; only Syncing counts as running.
                var (phase, stateOnly) = GamingServicesLaunchTrace.Read(ReadShared(trace.FullName), key.Id);
                cause = $"{trace.Name}: {phase} ({stateOnly})";
                return phase == XboxLaunchSyncPhase.Syncing;
            }
            catch (Exception ex) { cause = ex.GetType().Name; return false; }
        }

        /// <summary>Begin polling a game's state; the poll starts with the first watcher.</summary>
        public static void Watch(CloudSaveKey key)
        {
            lock (Gate)
            {
                // Watches are counted per key, so each Watch needs a matching Unwatch.
                Watchers[key] = Watchers.TryGetValue(key, out int c) ? c + 1 : 1;
                // The first tick comes one PollMs after the first watcher, and the timer is
                // created only while none exists.
                _poll ??= new System.Threading.Timer(_ => Poll(), null, PollMs, PollMs);
            }
        }

        /// <summary>Stop tracking; the poll stops with the last watcher.</summary>
        public static void Unwatch(CloudSaveKey key)
        {
            lock (Gate)
            {
                // An Unwatch for a key that was never watched does nothing.
                if (!Watchers.TryGetValue(key, out int c)) return;
                if (c > 1) { Watchers[key] = c - 1; return; }
                Watchers.Remove(key);
                // Dropping the published state means a later Watch raises Changed again on its
                // first poll.
                LastPublished.Remove(key);
                if (Watchers.Count == 0) { _poll?.Dispose(); _poll = null; }
            }
        }

        private static void Poll()
        {
            // One scan at a time: a slow disk read must not stack a second one behind it.
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                List<CloudSaveKey> keys;
                // A snapshot is taken so Watch and Unwatch can run during a scan. A key unwatched
                // mid-scan may still be read once.
                lock (Gate) keys = [.. Watchers.Keys];
                foreach (var key in keys)
                {
                    var raw = key.Provider == CloudSaveProvider.Xbox
                        ? ReadXbox(key.Id, uploadsSince: null)
                        : ReadSteam(key.Id, since: null);
                    if (raw == null) continue; // source unreadable this time; keep the last state
                    var s = WithSyncedTime(key, raw.Value);
                    LogIfChanged(key, s);
                    bool changed;
                    lock (Gate)
                    {
                        // SameAs decides what counts as a change. A key with no published state
                        // always raises the event.
                        changed = !LastPublished.TryGetValue(key, out var prev) || !prev.SameAs(s);
                        if (changed) LastPublished[key] = s;
                    }
                    // Changed runs on the timer thread, outside the lock.
                    if (changed) Changed?.Invoke(key, s);
                }
            }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} poll: {ex.GetType().Name} {ex.Message}"); }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }

        /// <summary>The packages folder: the probe when set, otherwise the local app data Packages folder.</summary>
        private static string PackagesRoot()
            => PackagesRootProbe?.Invoke()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");

        /// <summary>The newest containers.index under SystemAppData\wgs, evaluated; null when the
        /// source could not be read this time. The parse is cached while the file's size and date
        /// stay the same.</summary>
        private static CloudSaveStatus? ReadXbox(string pfn, DateTime? uploadsSince)
        {
            var wgs = Path.Combine(PackagesRoot(), pfn, "SystemAppData", "wgs");
            // A missing folder is a lasting state, so it is reported rather than treated as a
            // passing failure.
            if (!Directory.Exists(wgs)) return CloudSaveStatus.Unknown("no wgs folder");

            FileInfo? file;
            try
            {
                file = new DirectoryInfo(wgs).GetDirectories()
                    .Select(d => new FileInfo(Path.Combine(d.FullName, "containers.index")))
                    .Where(f => f.Exists)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return CloudSaveStatus.Unknown("wgs folder not readable"); }

            if (file == null)
            {
                // An index that was read before and is missing now counts as unreadable this time;
                // otherwise the folder's contents say why there is none.
                lock (Gate)
                    if (IndexCache.ContainsKey(pfn)) return null;
                int dirs = 0, files = 0;
                try
                {
                    dirs = Directory.GetDirectories(wgs, "*", SearchOption.AllDirectories).Length;
                    files = Directory.GetFiles(wgs, "*", SearchOption.AllDirectories).Length;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return CloudSaveStatus.Unknown(dirs == 0 && files == 0
                    ? "wgs folder is empty"
                    : $"wgs folder has {dirs} folder(s) and {files} file(s), none a containers.index");
            }

            var stamp = new IndexStamp(file.FullName, file.LastWriteTimeUtc, file.Length);
            lock (Gate)
                if (IndexCache.TryGetValue(pfn, out var hit) && hit.Stamp == stamp)
                    return XboxCloudSaveRule.Evaluate(hit.Index, hit.Error, OfflineFor(), uploadsSince);

            byte[]? bytes = null;
            // The file may be replaced while it is read; a few short retries.
            for (int tries = 0; tries < 3 && bytes == null; tries++)
            {
                try
                {
                    using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                catch (FileNotFoundException) { Thread.Sleep(40); }
                catch (IOException) { Thread.Sleep(40); }
            }
            // Null here, as with every null from the readers, tells Poll to skip this key and keep
            // the last state.
            if (bytes == null) return null;

            var index = XboxSaveIndex.TryParse(bytes, out string? parseError);
            // The id includes the error text, so a different failure on the same package is logged
            // again.
            if (index == null) LogOnce($"xbox-format:{pfn}:{parseError}", $"{Tag} xbox {pfn}: containers.index not understood ({parseError}); the UI stays hidden");
            // Parse failures are cached with their stamp too. An unparsable file is therefore
            // parsed and logged once per change, not once per second.
            lock (Gate) IndexCache[pfn] = new CachedIndex(stamp, index, parseError);
            return XboxCloudSaveRule.Evaluate(index, parseError, OfflineFor(), uploadsSince);
        }

        /// <summary>
        /// The game's Steam state: with <paramref name="since"/>, the fold of cloud_log.txt from
        /// that time; otherwise the logs first, then remotecache.vdf.
        /// </summary>
        private static CloudSaveStatus? ReadSteam(string appId, DateTime? since)
        {
            var tail = TailSteam();
            if (since is DateTime t) lock (SteamTailIo)
            {
                if (tail == null) return CloudSaveStatus.Unknown("no cloud_log.txt");
                var fold = tail.Fold(appId, Floor(t));
                var status = fold.Status;
                // The fold's upload flag is copied onto the state for the since-exit check.
                status.UploadObserved = fold.UploadObserved;
                return status;
            }
            return SteamStatus(appId, tail);
        }

        private static CloudSaveStatus SteamStatus(string appId, SteamCloudLogTail? tail)
        {
            SteamCloudFold? fresh = null, joined = null;
            if (tail != null) lock (SteamTailIo)
            {
                // The current log first.
                var fold = tail.Fold(appId, null);
                fresh = fold;
                // Then the previous session's log joined in front of it.
                var previous = PreviousSteamLines();
                // With no previous lines, the current fold is reused instead of folding the same
                // lines twice.
                var joinedFold = previous.Count == 0
                    ? fold
                    : SteamCloudLog.Fold(previous.Concat(tail.Lines()), appId, null);
                joined = joinedFold;
                if (joinedFold.Status.State != CloudSaveState.Unknown)
                {
                    var joinedStatus = joinedFold.Status;
                    // The source is named by which file decided the state: the current log if it
                    // alone gives a verdict, else the previous one.
                    var source = fold.Status.State != CloudSaveState.Unknown ? "cloud_log.txt" : "cloud_log.previous.txt";
                    joinedStatus.Cause = $"source={source}: {joinedFold.Status.Cause}";
                    return joinedStatus;
                }
            }

            // The verdict the client left for the game's files.
            var local = ReadRemoteCache(appId);
            if (local.State != CloudSaveState.Unknown)
            {
                local.Cause = $"source=remotecache.vdf: {local.Cause}";
                return local;
            }

            var eval = joined?.EvalInSyncAt;
            if (eval is DateTime synced)
            {
                // The eval time is attributed to cloud_log.txt only when the current log by itself
                // has one.
                var source = fresh is { EvalInSyncAt: not null } ? "cloud_log.txt" : "cloud_log.previous.txt";
                return new CloudSaveStatus(CloudSaveState.Synced, synced, $"source={source} eval: {joined!.EvalInSyncCause}", false);
            }
            var why = joined == null ? "no cloud_log.txt" : $"{joined.LinesSeen} cloud_log line(s) for AppID {appId} across both files, none an upload, failure, conflict or in-sync eval";
            return CloudSaveStatus.Unknown($"{why}; remotecache.vdf: {local.Cause}");
        }

        /// <summary>Steam's logs folder: the probe when set, otherwise under Steam's install path.</summary>
        private static string? SteamLogFolder()
        {
            var probed = SteamLogFolderProbe?.Invoke();
            if (probed != null) return probed;
            var steam = StoreAccounts.Steam.SteamClientState.SteamPath();
            return string.IsNullOrEmpty(steam) ? null : Path.Combine(steam, "logs");
        }

        private static IReadOnlyList<SteamCloudLine> PreviousSteamLines()
        {
            var folder = SteamLogFolder();
            if (folder == null) return [];
            var path = Path.Combine(folder, "cloud_log.previous.txt");
            try
            {
                var info = new FileInfo(path);
                lock (SteamTailIo)
                {
                    // A vanished file clears the kept lines and the stamp, so a later file of any
                    // size is read afresh.
                    if (!info.Exists) { PreviousLines = []; _previousStamp = default; return PreviousLines; }
                    var stamp = (info.LastWriteTimeUtc, info.Length);
                    // The previous log is reread only when its write time or length changes.
                    // Otherwise the kept lines are returned.
                    if (stamp == _previousStamp) return PreviousLines;
                    // Only the file's last megabyte is read.
                    var fold = new SteamCloudLogTail();
                    var start = Math.Max(0L, info.Length - SteamTailBytes);
                    // A separate tail object is used so that reading this file never disturbs
                    // SteamTail's position in cloud_log.txt.
                    fold.Restart(start, info.CreationTimeUtc);
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(start, SeekOrigin.Begin);
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        fold.Append(ms.ToArray());
                    }
                    PreviousLines = fold.Lines();
                    _previousStamp = stamp;
                    Logger.Instance.Log($"{Tag} read cloud_log.previous.txt ({info.Length} bytes, {PreviousLines.Count} lines kept)");
                    return PreviousLines;
                }
            }
            // Best effort: without this file only the previous session's lines are missing.
            catch (Exception ex) { LogOnce("steam-previous-unreadable", $"{Tag} cloud_log.previous.txt unreadable ({ex.GetType().Name})"); return []; }
        }

        /// <summary>
        /// The newest remotecache.vdf for this game across the userdata folders, which sit beside
        /// the logs folder in Steam's install.
        /// </summary>
        private static CloudSaveStatus ReadRemoteCache(string appId)
        {
            var logs = SteamLogFolder();
            if (logs == null) return CloudSaveStatus.Unknown("no Steam folder");
            var userdata = Path.Combine(Path.GetDirectoryName(logs.TrimEnd('\\', '/'))!, "userdata");
            try
            {
                if (!Directory.Exists(userdata)) return CloudSaveStatus.Unknown("no userdata folder");
                var file = new DirectoryInfo(userdata).GetDirectories()
                    .Select(d => new FileInfo(Path.Combine(d.FullName, appId, "remotecache.vdf")))
                    .Where(f => f.Exists)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (file == null) return CloudSaveStatus.Unknown("no remotecache.vdf for this AppID");
                // Parsed again only when the file's size or date changes.
                var stamp = new IndexStamp(file.FullName, file.LastWriteTimeUtc, file.Length);
                lock (Gate)
                    if (RemoteCache.TryGetValue(appId, out var hit) && hit.Stamp == stamp)
                        return SteamRemoteCache.Evaluate(hit.Files);
                var files = SteamRemoteCache.Parse(ReadShared(file.FullName), appId);
                lock (Gate) RemoteCache[appId] = (stamp, files);
                return SteamRemoteCache.Evaluate(files);
            }
            catch (IOException ex) { return CloudSaveStatus.Unknown($"remotecache.vdf unreadable ({ex.GetType().Name})"); }
            catch (UnauthorizedAccessException) { return CloudSaveStatus.Unknown("remotecache.vdf not readable"); }
        }

        private static SteamCloudLogTail? TailSteam()
        {
            var folder = SteamLogFolder();
            if (folder == null) return null;
            var path = Path.Combine(folder, "cloud_log.txt");
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                lock (SteamTailIo)
                {
                    // Nothing read yet, or the file was rotated: start again from its last megabyte.
                    bool empty = SteamTail.ReadTo == 0 && SteamTail.LineCount == 0;
                    // IsStale gets the current length and creation time. A shorter file or a new
                    // creation time means the log was rotated, so ReadTo no longer points into
                    // this file.
                    if (empty || SteamTail.IsStale(info.Length, info.CreationTimeUtc))
                    {
                        // For example, a 3,000,000-byte log starts at 3,000,000 - 1,048,576 =
                        // 1,951,424. Files of 1 MB or less start at 0.
                        var start = Math.Max(0L, info.Length - SteamTailBytes);
                        // The first fill is not logged as a rotation; only restarts after earlier
                        // reads are.
                        if (!empty)
                            Logger.Instance.Log($"{Tag} cloud_log.txt rotated (length {info.Length} < read {SteamTail.ReadTo} " +
                                "or a new file); following it again from its last 1 MB");
                        SteamTail.Restart(start, info.CreationTimeUtc);
                    }
                    var readTo = SteamTail.ReadTo;
                    if (info.Length > readTo)
                    {
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        stream.Seek(readTo, SeekOrigin.Begin);
                        // The buffer is sized from the open stream's length, not from info.Length.
                        // Bytes written between the stat and the open are therefore read in this
                        // pass.
                        var bytes = new byte[stream.Length - readTo];
                        int got = 0;
                        while (got < bytes.Length)
                        {
                            int n = stream.Read(bytes, got, bytes.Length - got);
                            // A short read keeps only the bytes actually received. ReadTo then
                            // stays behind the file's length, and the next poll's IsStale check
                            // decides whether to restart.
                            if (n == 0) break; // truncated under us: next poll re-detects
                            got += n;
                        }
                        SteamTail.Append(got == bytes.Length ? bytes : bytes.AsSpan(0, got).ToArray());
                    }
                }
                return SteamTail;
            }
            catch (Exception ex)
            {
                LogOnce("steam-unreadable", $"{Tag} cloud_log.txt unreadable ({ex.GetType().Name}); Steam games show nothing");
                return null;
            }
        }

        /// <summary>Floored to the second so mtime's 100 ns and a line's second are comparable.</summary>
        private static DateTime Floor(DateTime t) => new(t.Ticks - (t.Ticks % TimeSpan.TicksPerSecond), t.Kind);

        private static string ReadShared(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// How long this machine has been continuously offline, or null when it is online
        /// (also when the connection profile cannot be read).
        /// </summary>
        private static TimeSpan? OfflineFor()
        {
            bool offline;
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // A null profile compares unequal to InternetAccess, so having no profile counts
                // as offline. Only a thrown exception counts as online.
                offline = profile?.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess;
            }
            catch { offline = false; }
            lock (Gate)
            {
                if (!offline) { _offlineSince = null; return null; }
                // The offline span is measured from the first read that saw the machine offline,
                // not from the real disconnect. Any online read resets it.
                _offlineSince ??= DateTime.Now;
                return DateTime.Now - _offlineSince.Value;
            }
        }

        /// <summary>
        /// Gives a Synced state its time: its own, else the one stored earlier for this game,
        /// else now; the time is kept in the app settings.
        /// </summary>
        private static CloudSaveStatus WithSyncedTime(CloudSaveKey key, CloudSaveStatus s)
        {
            if (s.State != CloudSaveState.Synced) return s;
            try
            {
                var settingKey = SyncedAtKeyPrefix + key.ToString();
                DateTime? stored;
                // The in-memory copy is checked first, so the database is read at most until the
                // first successful store for this key.
                lock (Gate) StoredSyncedAt.TryGetValue(key, out stored);
                if (stored == null)
                {
                    var text = DatabaseHelper.GetAppSettingText(settingKey);
                    // RoundtripKind keeps the Kind that the "o" format wrote, so a local time read
                    // back compares equal to the one stored.
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var parsed))
                        stored = parsed;
                }
                // The state's own time wins, then the stored one, then now. Once now is stored,
                // later polls reuse it instead of moving forward every second.
                var at = s.SyncedAt ?? stored ?? DateTime.Now;
                // The database is written only when the chosen time differs from the stored one,
                // which keeps the one-second poll from writing on every tick.
                if (stored != at)
                    DatabaseHelper.SetAppSettingText(settingKey, at.ToString("o", CultureInfo.InvariantCulture));
                lock (Gate) StoredSyncedAt[key] = at;
                s.SyncedAt = at;
                return s;
            }
            catch (Exception ex)
            {
                // On a database failure the state is returned without a filled time. The id is a
                // single constant, so only the first failure of any key is logged.
                LogOnce("db", $"{Tag} synced time not stored ({ex.GetType().Name})");
                return s;
            }
        }

        /// <summary>
        /// One line per state change, so the log answers what the UI showed.
        /// </summary>
        private static void LogIfChanged(CloudSaveKey key, CloudSaveStatus s)
        {
            bool first;
            CloudSaveStatus prev;
            lock (Gate)
            {
                first = !LastLogged.TryGetValue(key, out prev);
                // An unchanged state is not logged again; the first read of a key is always
                // logged.
                if (!first && prev.SameAs(s)) return;
                LastLogged[key] = s;
            }
            var from = first ? "(first read)" : prev.State.ToString();
            var at = s.SyncedAt is DateTime t ? $" at {t:yyyy-MM-dd HH:mm:ss}" : string.Empty;
            if (s.State == CloudSaveState.Conflict)
                Logger.Instance.LogError($"{Tag} CONFLICT {key}: {from} -> Conflict. No game conflict was ever " +
                    $"measured, only Steam's own config (AppID 7); this is the first one. Source: {s.Cause}");
            else
                Logger.Instance.Log($"{Tag} {key} {from} -> {s.State}{at} ({s.Cause})");
        }

        private static void LogOnce(string id, string line)
        {
            bool first;
            // Ids are never removed, so each id is logged at most once for the life of the
            // process.
            lock (Gate) first = OnceLogged.Add(id);
            if (first) Logger.Instance.Log(line);
        }
    }
}
