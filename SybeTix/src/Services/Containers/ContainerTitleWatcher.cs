using System.IO;
using SybeTix.Util;

namespace SybeTix.Services.Containers
{
    /// <summary>
    /// Watches the config directories of a multi-title launcher's titles and reports which title a written file belongs to.
    /// </summary>
    public sealed class ContainerTitleWatcher : IDisposable
    {
        private const string Tag = "[Containers]";

        // A config rewrite produces several change events inside a second; collapsing them reports
        // the title once for what is the same write.
        private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);

        // A directory can appear after launch, when its first save is written.
        private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

        // Give it up rather than poll for the rest of the session.
        private static readonly TimeSpan RetryFor = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Shared by every watcher instance in the process, so a directory path is logged once per
        /// process, not once per watcher; it is locked on its own because Start runs outside _gate
        /// there.
        /// </summary>
        private static readonly HashSet<string> LoggedDirs = new(StringComparer.OrdinalIgnoreCase);

        private readonly IReadOnlyList<GameContainerTitle> _titles;
        private readonly Action<GameContainerTitle, string> _onResolved;
        private readonly List<FileSystemWatcher> _watchers = new();
        private readonly HashSet<string> _pendingDirs = new(StringComparer.OrdinalIgnoreCase);
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private readonly object _gate = new();
        private Timer? _retry;
        private Timer? _debounce;
        private (GameContainerTitle Title, string FileName)? _pending;
        private string? _lastReported;
        private bool _disposed;

        public ContainerTitleWatcher(
            IReadOnlyList<GameContainerTitle> titles,
            Action<GameContainerTitle, string> onResolved)
        {
            _titles = titles;
            _onResolved = onResolved;
        }

        public void Start()
        {
            // A title without a suffix is never watched and can never be resolved from an event,
            // since the suffix is what tells titles in one directory apart.
            foreach (var title in _titles.Where(t => string.IsNullOrWhiteSpace(t.ConfigSuffix)))
            {
                Logger.Instance.Log(
                    $"{Tag} '{title.TitleKey}' has no config suffix in the map; it cannot be told " +
                    "apart at runtime");
            }

            // Several titles can share a directory, so the directories are watched once, and the
            // suffix decides which title an event belongs to.
            var dirs = _titles
                .Where(t => !string.IsNullOrWhiteSpace(t.ConfigSuffix))
                .Select(t => ContainerSuffixRule.ExpandDir(t.ConfigDir, Environment.ExpandEnvironmentVariables))
                .Where(d => d is not null)
                .Select(d => d!.TrimEnd(Path.DirectorySeparatorChar))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Name the resolved directory once per path, so a user whose drive differs from the
            // map's can see where the watcher looked.
            lock (LoggedDirs)
            {
                foreach (var d in dirs)
                {
                    if (LoggedDirs.Add(d))
                    {
                        Logger.Instance.Log($"{Tag} config directory resolves to {d}");
                    }
                }
            }

            if (dirs.Count == 0)
            {
                Logger.Instance.Log($"{Tag} no config directory to watch; the session stays where it started");
                return;
            }

            lock (_gate)
            {
                foreach (var dir in dirs)
                {
                    // A directory that does not exist yet, or whose watcher could not be created,
                    // is retried by the timer rather than dropped.
                    if (!TryArm(dir))
                    {
                        _pendingDirs.Add(dir);
                    }
                }

                if (_pendingDirs.Count > 0)
                {
                    Logger.Instance.Log(
                        $"{Tag} waiting for {string.Join(", ", _pendingDirs)} to exist");
                    // The first retry comes one interval after Start, not at once, because TryArm
                    // has just failed for these directories.
                    _retry = new Timer(_ => RetryPending(), null, RetryEvery, RetryEvery);
                }
            }
        }

        // True once the directory is being watched and needs no more tries.
        private bool TryArm(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return false;
            }

            try
            {
                // Subdirectories are included, so a file written one or more folders below the
                // config directory still raises an event; e.Name then carries the relative path.
                var watcher = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                watcher.Changed += OnFileEvent;
                watcher.Created += OnFileEvent;
                watcher.Renamed += OnFileEvent;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
                Logger.Instance.Log($"{Tag} watching {dir}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"{Tag} could not watch {dir}: {ex.Message}");
                return false;
            }
        }

        private void RetryPending()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Iterates over a copy because armed directories are removed from the set inside
                // the loop.
                foreach (var dir in _pendingDirs.ToList())
                {
                    if (TryArm(dir))
                    {
                        _pendingDirs.Remove(dir);
                    }
                }

                // The deadline counts from construction, not from Start: with a 5 second period
                // and 2 minutes, about 24 tries are made before the timer is dropped.
                if (_pendingDirs.Count == 0 || DateTime.UtcNow - _startedUtc > RetryFor)
                {
                    if (_pendingDirs.Count > 0)
                    {
                        Logger.Instance.Log(
                            $"{Tag} gave up waiting for {string.Join(", ", _pendingDirs)}");
                    }

                    // Disposing the timer from its own callback is allowed; _gate keeps this from
                    // racing with Dispose, which also disposes it.
                    _retry?.Dispose();
                    _retry = null;
                }
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            // Resolution runs before the lock, on the watcher's thread, and only reads _titles,
            // which never changes after construction.
            var title = ContainerSuffixRule.Resolve(e.Name, _titles);
            if (title is null)
            {
                // An event in the shared directory that belongs to none of the watched titles.
                return;
            }

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Only the latest event survives; a burst that touches two titles within the
                // debounce window reports just the last one.
                _pending = (title, e.Name ?? "");
                _debounce ??= new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
                // Each event pushes the single due time a full second further out, so a steady
                // stream of writes delays the report until the writes pause for a second.
                _debounce.Change(Debounce, Timeout.InfiniteTimeSpan);
            }
        }

        private void Fire()
        {
            (GameContainerTitle Title, string FileName) latest;
            lock (_gate)
            {
                // The callback can already be queued when Dispose runs, so the flag is checked
                // again under the lock.
                if (_disposed || _pending is not { } p)
                {
                    return;
                }

                _pending = null;
                // A config file is written again on every save, so the same title would otherwise
                // be reported again and again.
                if (string.Equals(_lastReported, p.Title.TitleKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _lastReported = p.Title.TitleKey;
                latest = p;
            }

            // The callback runs outside _gate so that it can take its own time or call back into
            // this watcher without deadlocking.
            try
            {
                // An exception here would otherwise escape on a timer thread and end the process.
                _onResolved(latest.Title, latest.FileName);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} attribution failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _retry?.Dispose();
                _debounce?.Dispose();
                foreach (var watcher in _watchers)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch
                    {
                        // The watcher cannot be re-used after a fault; taking the process down for
                        // it gains nothing.
                    }
                }
                _watchers.Clear();
            }
        }
    }
}
