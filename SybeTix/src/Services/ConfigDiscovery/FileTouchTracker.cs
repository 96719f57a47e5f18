using System.IO;
using System;
using System.Collections.Generic;
using System.Threading;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Watches a set of directory roots recursively and records every file path a program touches, after
/// <see cref="ConfigDiscoveryRoots"/>' own exclusions.
///
/// <para>Watcher errors, including internal-buffer overflows, are recorded and logged, and the failed watcher is
/// restarted. Events lost in an overflow cannot be recovered, so <see cref="BufferOverflowed"/> tells the caller
/// that the observed set may be incomplete.</para>
/// </summary>
public sealed class FileTouchTracker : IDisposable
{
	private const string _tag = nameof(FileTouchTracker);

	private readonly ConfigDiscoveryRoots _roots;
	private readonly TimeSpan _debounce;
	private readonly object _lock = new();
	private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Paths are normalised through Path.GetFullPath before insertion, and compare
	/// case-insensitively, so one file reached by two spellings counts once.
	/// </summary>
	private readonly HashSet<string> _touched = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<WatcherErrorRecord> _errors = [];
	/// <summary>
	/// Created lazily on the first observed touch and re-armed by every later one; only ever
	/// touched under _lock.
	/// </summary>
	private Timer _debounceTimer;
	private volatile bool _disposed;
	private volatile bool _bufferOverflowed;
	/// <summary>
	/// Changed only through Interlocked, because watcher callbacks arrive on thread-pool threads
	/// concurrently.
	/// </summary>
	private int _eventCount;

	/// <summary>Internal-buffer size per watcher. 64 KB is the largest buffer a watcher may allocate.</summary>
	private const int InternalBufferBytes = 65536;

	/// <summary>Fired on the debounce timer once no touch has been seen for the tracker's debounce interval.</summary>
	public event Action QuietAfterWrite;

	/// <summary>True when any watcher reported an internal-buffer overflow this session. Events after an overflow
	/// are NOT known to be complete.</summary>
	public bool BufferOverflowed => _bufferOverflowed;

	public FileTouchTracker(ConfigDiscoveryRoots roots, TimeSpan debounce)
	{
		_roots = roots;
		_debounce = debounce;
	}

	/// <summary>A snapshot of every path touched so far, in no defined order.</summary>
	public IReadOnlyCollection<string> TouchedPaths
	{
		// Copied under the lock so a caller can enumerate while watcher threads keep adding.
		get { lock (_lock) return [.. _touched]; }
	}
	/// <summary>Number of observed events since construction or the last <see cref="ResetEventCount"/>.
	/// Paths added through <see cref="Seed"/> are not counted.</summary>
	public int EventCount => Volatile.Read(ref _eventCount);
	public void ResetEventCount() => Interlocked.Exchange(ref _eventCount, 0);

	/// <summary>Every watcher error seen this session, in order. A watcher restarts on error; a restart that itself
	/// fails leaves the root unwatched.</summary>
	public IReadOnlyList<WatcherErrorRecord> Errors
	{
		get { lock (_lock) return [.. _errors]; }
	}

	/// <summary>Adds paths to the touched set without counting them as events.
	/// <para>Returns how many were actually added (paths already in the set are not double counted).</para></summary>
	public int Seed(IEnumerable<string> paths)
	{
		int added = 0;
		lock (_lock)
		{
			foreach (string p in paths)
			{
				if (string.IsNullOrWhiteSpace(p)) continue;
				// A path GetFullPath rejects is skipped silently; it neither counts nor stops the
				// rest of the batch.
				try { if (_touched.Add(Path.GetFullPath(p))) added++; }
				catch { }
			}
		}
		return added;
	}

	/// <summary>Starts watching every root. Roots that already have a watcher are left alone.</summary>
	public void Start()
	{
		foreach (string root in _roots.Roots)
			StartWatcher(root);
	}

	private void StartWatcher(string root)
	{
		lock (_lock)
		{
			// The lock is released before the watcher is built, so two concurrent starts for one
			// root can both pass this check; the later assignment below wins.
			if (_disposed || _watchers.ContainsKey(root)) return;
		}

		try
		{
			FileSystemWatcher watcher = new(root)
			{
				// Subdirectories are the point: a game's save tree is never flat.
				IncludeSubdirectories = true,
				InternalBufferSize = InternalBufferBytes,
				// No NotifyFilter for attribute changes: a program can touch a file's
				// time-stamp without writing it.
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
			};
			watcher.Changed += OnChanged;
			watcher.Created += OnChanged;
			watcher.Deleted += OnChanged;
			watcher.Renamed += OnRenamed;
			watcher.Error += OnError;
			// Last, so nothing fires while the handlers are still being bound.
			watcher.EnableRaisingEvents = true;

			// Stored only after raising is enabled, so a watcher that failed to start never
			// appears in _watchers and a retry can try again.
			lock (_lock) _watchers[root] = watcher;
			Logger.Instance.Log($"[{_tag}] watching {root}");
		}
		catch (Exception ex)
		{
			// A root that cannot be watched is recorded as an error, so it cannot later read as "nothing changed".
			Record(root, $"could not start watcher: {ex.Message}", overflow: false, restarted: false);
		}
	}

	private void OnChanged(object sender, FileSystemEventArgs e) => Observe(e.FullPath);

	private void OnRenamed(object sender, RenamedEventArgs e)
	{
		// A rename is a write even though nothing was modified in place - e.g. a save
		// written to a temp name and swapped in. Both names are recorded.
		Observe(e.OldFullPath);
		// The old name is recorded too, so a file renamed away still shows as touched.
		Observe(e.FullPath);
	}

	private void Observe(string fullPath)
	{
		// Unlocked read of the volatile flag; a callback racing Dispose may still record one last
		// path, which is harmless.
		if (_disposed) return;

		try
		{
			// Exclusion runs before the directory test so excluded trees never cost a disk probe.
			if (_roots.IsExcluded(fullPath, out _)) return;
			// A directory being created is not an answer; the files inside it arrive as their own events.
			if (Directory.Exists(fullPath)) return;

			bool added;
			// Only the set insertion is locked; logging and rescheduling run outside it to keep
			// the lock short on a busy tree.
			lock (_lock) added = _touched.Add(Path.GetFullPath(fullPath));

			// Counted even when the path was already seen, so repeated writes to one file each
			// count as events.
			Interlocked.Increment(ref _eventCount);

			if (added) Logger.Instance.LogDebug($"[{_tag}] touched {fullPath}");

			ScheduleQuiet();
		}
		catch (Exception ex)
		{
			// One malformed path must not cost the whole session its tracking, and must not vanish.
			Record("observe", $"{fullPath}: {ex.Message}", overflow: false, restarted: false);
		}
	}

	private void ScheduleQuiet()
	{
		lock (_lock)
		{
			if (_disposed) return;
			// One-shot timer: the period is infinite, so each touch pushes the single due time out
			// by the full debounce, e.g. touches at 0 s and 1 s with a 2 s debounce fire at 3 s.
			if (_debounceTimer is null)
				_debounceTimer = new Timer(_ => RaiseQuiet(), state: null, _debounce, Timeout.InfiniteTimeSpan);
			else try { _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan); }
			catch (ObjectDisposedException) { /* disposed between the checks */ }
		}
	}

	private void RaiseQuiet()
	{
		if (_disposed) return;
		// Exceptions must not escape the timer callback.
		try { QuietAfterWrite?.Invoke(); }
		catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] QuietAfterWrite handler threw: {ex.Message}"); }
	}

	private void OnError(object sender, System.IO.ErrorEventArgs e)
	{
		Exception ex = e.GetException();
		bool overflow = ex is InternalBufferOverflowException;
		// Sticky for the session; nothing resets it, since the lost events cannot be recovered.
		if (overflow) _bufferOverflowed = true;

		// The sender is the watcher that failed; its path is the root that keys _watchers.
		string failedRoot = null;
		try { failedRoot = (sender as FileSystemWatcher)?.Path; } catch { /* handled by falling back below */ }
		failedRoot ??= "(unknown)";

		bool restarted = false;
		try
		{
			lock (_lock)
			{
				// Lookup by the watcher's Path, which equals the root it was started with, so the
				// broken watcher is removed before StartWatcher's duplicate check runs.
				if (_watchers.TryGetValue(failedRoot, out FileSystemWatcher broken))
				{
					try { broken.EnableRaisingEvents = false; broken.Dispose(); } catch { /* already gone */ }
					_watchers.Remove(failedRoot);
				}
			}

			// A root that has vanished is not restarted and stays unwatched; the error record then
			// shows restarted false.
			if (!_disposed && Directory.Exists(failedRoot))
			{
				StartWatcher(failedRoot);
				// StartWatcher reports failure only by not registering, so success is read back
				// from the dictionary.
				lock (_lock) restarted = _watchers.ContainsKey(failedRoot);
			}
		}
		catch (Exception restartEx)
		{
			Logger.Instance.LogError($"[{_tag}] restart of '{failedRoot}' failed: {restartEx.Message}");
		}

		Record(failedRoot, ex.Message, overflow, restarted);
	}

	private void Record(string scope, string message, bool overflow, bool restarted)
	{
		WatcherErrorRecord rec = new()
		{
			WhenUtc = DateTime.UtcNow,
			Scope = scope,
			Message = message,
			WasBufferOverflow = overflow,
			RestartSucceeded = restarted,
		};
		lock (_lock) _errors.Add(rec);
		// Logged immediately, at Error level.
		Logger.Instance.LogError($"[{_tag}] watcher error scope:'{scope}' overflow:{overflow} restarted:{restarted} - {message}");
	}

	public void Dispose()
	{
		// Set before taking the lock so callbacks already in flight see it and stop rescheduling.
		_disposed = true;
		lock (_lock)
		{
			try { _debounceTimer?.Dispose(); } catch { }
			_debounceTimer = null;
			foreach ((string _, FileSystemWatcher w) in _watchers)
			{
				try { w.EnableRaisingEvents = false; w.Dispose(); }
				catch { }
			}
			_watchers.Clear();
		}
	}
}
