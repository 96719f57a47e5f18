using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Util;

namespace SybeTix.Services.Steam;

  /// <summary>
  /// Keeps a <see cref="SteamDownloadProgress"/> current by reading Steam's own
  /// content log as it grows, and publishes a fresh estimate when one matters.
  /// </summary>
  public static class SteamContentLogReader
  {
    const string Tag = "[SteamContentLog]";

    static readonly object Gate = new();
    static readonly object PollGate = new();
    static readonly Dictionary<string, SteamDownloadProgress> Tracked = new(StringComparer.Ordinal);

    /// <summary>
    /// Text appended since the last poll. Normally whole lines, but a write
    /// can land mid-line, so the remainder is kept for the next one instead of
    /// being lost.
    /// </summary>
    static string _partial = string.Empty;

    static readonly HashSet<string> UnknownLogged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The last estimate actually published, so a poll does not re-emit
    /// the same reading every second.</summary>
    static readonly Dictionary<string, (double Percent, DateTime At)> LastPublished = new(StringComparer.Ordinal);

    static long _offset;
    static DateTime _creationUtc;
    static bool _previousRead;           // the previous file is drained once, after a rotation
    static bool _unreadableLogged;

    static Timer? _poll;
    const int PollMs = 1000;

    /// <summary>Fires with the app id whose reading is worth publishing.</summary>
    public static event Action<string>? Changed;

    /// <summary>Where the log lives.</summary>
    public static Func<string?>? LogFolderProbe { get; set; }

    static string? LogFolder()
    {
      var probe = LogFolderProbe;
      if (probe != null) return probe();
      var steam = SteamClientState.SteamPath();
      return string.IsNullOrEmpty(steam) ? null : Path.Combine(steam, "logs");
    }

    /// <summary>
    /// Start following a download. Folding from when the row appeared keeps one
    /// stale rate line from before then from anchoring an estimate.
    /// </summary>
    public static void Track(string appId, DateTime since)
    {
      lock (Gate)
      {
        // Tracking is idempotent. A second call keeps the existing fold and its original start
        // time, and does not poll again.
        if (Tracked.ContainsKey(appId)) return;
        Tracked[appId] = new SteamDownloadProgress(appId, since);
        // One timer is shared by all tracked apps and is created on the first track. It keeps
        // firing even after every app is forgotten; Poll then returns at once.
        _poll ??= new Timer(_ => Poll(), null, PollMs, PollMs);
      }
      Logger.Instance.Log($"{Tag} following appid {appId} from {since:HH:mm:ss}");
      // Catch up now rather than a second from now, so the first estimate is
      // based on what Steam has already written.
      Poll();
    }

    public static void Forget(string appId)
    {
      // Only the fold is dropped. Its last-published entry stays, so tracking the same app again
      // is throttled against that old value.
      lock (Gate) Tracked.Remove(appId);
    }

    /// <summary>The current reading, or null when nothing is tracked for it.</summary>
    public static SteamDownloadReading? ReadingFor(string appId)
    {
      if (string.IsNullOrEmpty(appId)) return null;
      SteamDownloadProgress? progress;
      lock (Gate) Tracked.TryGetValue(appId, out progress);
      // Read integrates up to now, so each call advances the estimate as well as returning it.
      return progress?.Read(DateTime.Now);
    }

    /// <summary>
    /// Whether Steam still holds a game's files, judged by its own download
    /// folder.
    /// </summary>
    /// <remarks>
    /// Steam leaves the game's folder in place when a download stops, so
    /// "the install is gone" is not "the game was removed".
    /// </remarks>
    public static bool DownloadFolderPresent(IEnumerable<string> steamAppsPaths, string appId)
    {
      foreach (var sa in steamAppsPaths)
        if (!string.IsNullOrWhiteSpace(sa))
        {
          try
          {
            // Only a "downloading/<appId>" folder counts. An install folder elsewhere in the
            // library does not make this true.
            if (Directory.Exists(Path.Combine(sa, "downloading", appId))) return true;
          }
          catch
          {
            // Unreadable library folder — keep looking the others up.
          }
        }
      return false;
    }

    /// <summary>
    /// One pass: read whatever was appended since the last one, fold it, and
    /// publish any reading that changed. Also re-anchors running downloads so
    /// the estimate keeps moving between the log's own marks.
    /// </summary>
    public static void Poll()
    {
      lock (PollGate)
      {
      List<SteamDownloadProgress> folds;
      // A snapshot is taken so folding and reading run without holding the gate while lines are
      // applied.
      lock (Gate) folds = Tracked.Values.ToList();
      if (folds.Count == 0) return;

      var folder = LogFolder();
      // Without a Steam path there is no log to read. This stays silent, unlike a missing file,
      // which is logged once.
      if (folder == null) return;
      var path = Path.Combine(folder, "content_log.txt");

      string text;
      try
      {
        if (!File.Exists(path))
        {
          // Logged once for the process lifetime. Later successful reads do not reset this flag.
          if (!_unreadableLogged)
          {
            _unreadableLogged = true;
            Logger.Instance.Log($"{Tag} no content_log.txt; Steam rows fall back to the downloading folder");
          }
          return;
        }
        var info = new FileInfo(path);
        // A shorter file or a different creation time means Steam started a new log. Reading on
        // from the old offset would skip the new file's start or seek past its end.
        if (info.Length < _offset || (_creationUtc != default && info.CreationTimeUtc != _creationUtc))
        {
          // Rotated (a new session's file) — the old one's tail may still hold
          // this download's finish marks, so read it once before starting over.
          Logger.Instance.Log($"{Tag} log rotated (length {info.Length} < offset {_offset} or new file); "
            + $"reading the previous file once, then starting again from 0");
          ReadPreviousOnce(folder, folds);
          _offset = 0;
          _partial = string.Empty;
        }
        // Recorded after the rotation check so the next poll compares against this file. On the
        // first poll it is still default, and only the length test can signal a rotation.
        _creationUtc = info.CreationTimeUtc;
        // With nothing appended there are no lines to fold, but running estimates still move with
        // time, so they are re-published under the throttle.
        if (info.Length == _offset)
        {
          ReadEstimates(folds, quiet: true);
          return;
        }
        text = ReadFrom(path, _offset, out var newOffset);
        _offset = newOffset;
      }
      catch (Exception ex)
      {
        if (!_unreadableLogged)
        {
          _unreadableLogged = true;
          Logger.Instance.LogError($"{Tag} content_log unreadable ({ex.GetType().Name}); using the downloading folder instead");
        }
        return;
      }
      Feed(text, folds);
      }
    }

    /// <summary>
    /// The log Steam just rotated away. Its last 256 KB is read once per
    /// session: enough to find an app's scheduler-finish or state-transition
    /// after a restart, with nothing repeated.
    /// </summary>
    static void ReadPreviousOnce(string folder, List<SteamDownloadProgress> folds)
    {
      // Set before the read, so the previous file is tried at most once even if reading it fails.
      if (_previousRead) return;
      _previousRead = true;
      var path = Path.Combine(folder, "content_log.previous.txt");
      try
      {
        if (!File.Exists(path)) return;
        var info = new FileInfo(path);
        // Reads from 262,144 bytes before the end, or from 0 for a smaller file. The first line it
        // returns may be cut mid-way.
        var start = Math.Max(0L, info.Length - 256 * 1024);
        var text = ReadFrom(path, start, out _);
        Logger.Instance.Log($"{Tag} read the tail of content_log.previous.txt ({text.Length} chars)");
        Feed(text, folds, fromPrevious: true);
      }
      catch (Exception ex)
      {
        Logger.Instance.LogError($"{Tag} could not read the previous log: {ex.GetType().Name}");
      }
    }

    static string ReadFrom(string path, long offset, out long newOffset)
    {
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      // An offset past the end means the file shrank between the length check and the open. In
      // that case it is read from the start rather than seeking beyond the data.
      if (offset > 0 && offset <= stream.Length) stream.Seek(offset, SeekOrigin.Begin);
      using var reader = new StreamReader(stream);
      var text = reader.ReadToEnd();
      // Steam's log can keep growing while it is being read — anything still
      // being written is caught by the next poll.
      newOffset = stream.Length;
      return text;
    }

    static void Feed(string text, List<SteamDownloadProgress> folds, bool fromPrevious = false)
    {
      if (string.IsNullOrEmpty(text)) return;
      var data = _partial + text;
      var lastNewline = data.LastIndexOf('\n');
      if (!fromPrevious)
      {
        // A trailing fragment without a newline is held back until its line is complete. The
        // previous file's tail is read only once, so it keeps its last line and leaves the live
        // file's remainder untouched.
        _partial = lastNewline >= 0 ? data[(lastNewline + 1)..] : data;
        if (lastNewline < 0) return;
        data = data[..lastNewline];
      }

      // State before folding. A difference after folding is what makes a transition worth logging
      // and publishing.
      var before = folds.ToDictionary(f => f.AppId, f => f.State);
      var sawRate = false;
      foreach (var raw in data.Split('\n'))
      {
        var line = SteamContentLog.Parse(raw.TrimEnd('\r'));
        // Lines the parser cannot classify are dropped. Unclassified state lines are still noted
        // once for diagnostics.
        if (line is not { } parsed) continue;
        if (SteamContentLog.IsUnclassifiedStateLine(parsed)) NoteUnknown(parsed);
        if (parsed.Kind == SteamLogKind.DownloadRate) sawRate = true;
        // Every line is offered to every fold. Each fold filters by app id and by its own start
        // time.
        foreach (var fold in folds) fold.Apply(parsed);
      }

      var now = DateTime.Now;
      foreach (var fold in folds)
      {
        var reading = fold.Read(now);
        if (before.TryGetValue(fold.AppId, out var was) && was != reading.State)
        {
          // A state transition is always worth showing.
          var note = reading.State == SteamContentState.Downloading ? ", " + fold.ProvisionalNote : string.Empty;
          Logger.Instance.Log($"{Tag} appid {fold.AppId} {was} -> {reading.State} " +
            $"(source={reading.Source}, anchor={reading.AnchorDone}/{reading.Total}{note})");
          Changed?.Invoke(fold.AppId);
        }
        else if (sawRate && reading.State == SteamContentState.Downloading)
        {
          // A provisional estimate clears the instant a real line arrives,
          // with no state change — show it once, or the bar sits on the
          // old figure until the next poll for some other reason.
          Logger.Instance.Log($"{Tag} {fold.EstimateLine(now)}");
          Changed?.Invoke(fold.AppId);
        }
      }
    }

    /// <summary>
    /// Without new log content there is still movement: bytes keep coming in
    /// between the log's own marks. Publishes on half-percent steps and at most every
    /// <see cref="PublishMinInterval"/> so the refresh it triggers stays cheap.
    /// </summary>
    static void ReadEstimates(List<SteamDownloadProgress> folds, bool quiet)
    {
      var now = DateTime.Now;
      foreach (var fold in folds)
      {
        if (fold.State != SteamContentState.Downloading) continue;
        var reading = fold.Read(now);
        if (reading.Percent is not { } pct) continue;
        lock (Gate)
        {
          // Skip when the value moved less than half a percent and the last publish was under 5 s
          // ago. For example, 42.1% then 42.4% two seconds later is skipped, but 42.4% six seconds
          // later is published.
          if (LastPublished.TryGetValue(fold.AppId, out var last)
            && Math.Abs(last.Percent - pct) < PublishStepPercent
            && now - last.At < PublishMinInterval) continue;
          LastPublished[fold.AppId] = (pct, now);
        }
        Changed?.Invoke(fold.AppId);
      }
    }

    const double PublishStepPercent = 0.5;
    static readonly TimeSpan PublishMinInterval = TimeSpan.FromSeconds(5);

    /// <summary>Logged once per distinct text so a log line Steam writes every
    /// few seconds doesn't flood the diagnostic log.</summary>
    static void NoteUnknown(SteamLogLine line)
    {
      // Keyed on the first 120 characters, so lines differing only after that share one log entry.
      var key = line.Text.Length > 120 ? line.Text[..120] : line.Text;
      bool first;
      lock (Gate) first = UnknownLogged.Add(key);
      if (first) Logger.Instance.Log($"{Tag} unrecognised state line (logged once): {key}");
    }
  }

  /// <summary>
  /// The progress line for one download row, read fresh from Steam's own
  /// content log.
  /// </summary>
  public readonly record struct SteamDownloadReading(
    SteamContentState State,
    long AnchorDone,
    long Total,
    double? Percent,
    string Source);

  /// <summary>
  /// Tracks one Steam download by following its content log, and turns that
  /// into an estimated percent between the log's own anchor marks.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Steam writes an anchor when an update begins — "Current State: 6 Total:
  /// 100723929028" — and a rate line a few times a minute after; between them
  /// the written byte count should grow at the last rate until the next anchor
  /// or rate arrives.
  /// </para>
  /// <para>
  /// The derived percent is never pushed above <see cref="CapBeforeCommitting"/>
  /// until the log itself names the verify/commit phase: a derived figure is
  /// not Steam's committed contiguous frontier.
  /// </para>
  /// </remarks>
  public sealed class SteamDownloadProgress
  {
    /// <summary>Always at least one anchor when the log is readable.</summary>
    public const string SourceContentLog = "content-log";

    /// <summary>The fallback when the log cannot be read: folder size versus the
    /// recommended install size. Never reports Installing or Finished.</summary>
    public const string SourceDownloadFolder = "downloading-folder";

    /// <summary>The log says an update began but nothing else about it yet.</summary>
    public const string SourceManifest = "manifest";

    /// <summary>
    /// The highest percent the estimate may report while Steam has not yet said
    /// it verified or committed, so a derived figure never reads complete before
    /// the client agrees.
    /// </summary>
    public const double CapBeforeCommitting = 95.0;

    readonly string _appId;
    readonly DateTime _since;
    SteamContentState _state;
    long _anchorDone;
    long _total;
    DateTime? _anchorAt;
    double _accumulatedBytes;
    DateTime? _rateAt;
    double _rateMbps;
    bool _rateSeenSinceAnchor;
    double _percentFloor;
    /// <summary>
    /// The most recent non-zero rate line read before this download began.
    /// Consulted once, at the anchor.
    /// </summary>
    (double Mbps, DateTime At)? _preAnchorRate;

    /// <summary>
    /// How far back a rate line may be and still seed a provisional estimate.
    /// </summary>
    public static readonly TimeSpan ProvisionalRateMaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// When Steam last logged a 0.000 Mbps rate before this download began.
    /// When set, a provisional wait is a real state the reading can say rather
    /// than a question left hanging.
    /// </summary>
    DateTime? _preAnchorZeroAt;

    /// <summary>Whether the current anchor is using a pre-anchor rate as
    /// provisional rather than one of its own.</summary>
    bool _usingProvisionalRate;

    /// <summary>
    /// Why the provisional period is in the state it is in, for the diagnostic
    /// log — including why it is *not* estimating.
    /// </summary>
    public string ProvisionalNote { get; private set; } = "no rate line seen yet";

    public SteamDownloadProgress(string appId, DateTime since)
    {
      _appId = appId;
      _since = since;
    }

    /// <summary>The Steam app id this row tracks.</summary>
    public string AppId => _appId;

    public SteamContentState State => _state;

    /// <summary>
    /// Fold one classified log line into the running state. Lines before the
    /// row existed are ignored except for rate readings
    /// (<see cref="_preAnchorRate"/>), which seed a clearly-flagged
    /// provisional estimate.
    /// </summary>
    public void Apply(SteamLogLine line)
    {
      // Rate lines from before the row existed are kept only as seeds. They are never integrated,
      // so an old session's rate cannot count bytes for this download.
      if (line.Kind == SteamLogKind.DownloadRate && line.At < _since)
      {
        // Once anchored, an older rate line has nothing left to seed.
        if (_anchorAt is not null) return;
        if (line.Mbps > 0)
          _preAnchorRate = (line.Mbps, line.At);
        else
          _preAnchorZeroAt = line.At;
        return;
      }

      // A line before the row existed is ignored unless it is a rate
      // (handled above): everything else carries the last download's
      // finish or the previous session's idle.
      if (line.At < _since) return;

      switch (line.Kind)
      {
        case SteamLogKind.DownloadRate:
          // The first rate after an anchor mostly describes the silent moments
          // before it, so its target is replaced rather than integrated — but
          // the span from the anchor *to* it still counts, at this rate, unless
          // no rate has arrived yet (then there is nothing to do but wait).
          if (_anchorAt is DateTime anchored && !_rateSeenSinceAnchor && line.Mbps > 0)
          {
            // Steam logs rates in megabits per second; 125,000 converts one Mbps to bytes per
            // second. For example, 40 Mbps for 30 s since the anchor gives 40 × 125,000 × 30 =
            // 150,000,000 bytes. The bytes from the anchor to this line are assigned rather than
            // added, so any provisional integration before it is discarded.
            _accumulatedBytes = line.Mbps * 125_000.0 * Math.Max(0, (line.At - anchored).TotalSeconds);
            _rateMbps = line.Mbps;
            _rateAt = line.At;
            _rateSeenSinceAnchor = true;
            _usingProvisionalRate = false;
          }
          else
          {
            IntegrateUpTo(line.At);
            _rateMbps = line.Mbps;
            _rateAt = line.At;
            if (_anchorAt is not null) _rateSeenSinceAnchor = true;
          }
          break;

        case SteamLogKind.UpdateStarted:
          if (!string.Equals(line.AppId, _appId, StringComparison.Ordinal)) break;
          // Steam's own written count resets the base, and accumulation restarts from zero at this
          // line's time.
          _anchorDone = line.Done;
          // A zero total keeps the previous total rather than losing the denominator.
          if (line.Total > 0) _total = line.Total;
          _anchorAt = line.At;
          _accumulatedBytes = 0;
          _rateAt = line.At;
          _rateSeenSinceAnchor = false;
          // Until the first real rate after this anchor arrives, a pre-existing
          // rate is better than nothing — but only ever exactly once: the next
          // real line replaces it, and the flag makes the fact visible.
          _usingProvisionalRate = _preAnchorRate is { } prev
            && line.At - prev.At < ProvisionalRateMaxAge;
          // With no usable provisional rate the estimate holds at the anchor until a real rate
          // arrives.
          _rateMbps = _usingProvisionalRate ? _preAnchorRate!.Value.Mbps : 0;
          ProvisionalNote = DescribeProvisional(line.At);
          _state = SteamContentState.Downloading;
          break;

        case SteamLogKind.UpdateCanceled:
          if (!string.Equals(line.AppId, _appId, StringComparison.Ordinal)) break;
          _state = SteamContentState.Paused;
          // Clearing the anchor stops integration. The floor keeps the reached percent visible
          // while paused.
          _anchorAt = null;               // estimation stops while nothing is downloading
          break;

        case SteamLogKind.AppUpdate:     // "State Updating : Success." / "State Installing."
        case SteamLogKind.StateChanged:
          if (!string.Equals(line.AppId, _appId, StringComparison.Ordinal)) break;
          // Classify the *state words*, not the line: "State Installed." would
          // otherwise be read as committing.
          if (SteamContentLog.SaysFullyInstalled(line.Text))
          {
            // Steam has committed and registered the game.
            _state = SteamContentState.Finished;
            _anchorAt = null;
          }
          else if (SteamContentLog.SaysInstalling(line.Text) && _anchorDone + _total > 0)
          {
            // A verify or commit has its own byte total: the download's estimate
            // must step out of the way once the files are complete, or it crosses
            // 100% and says "Finished" while Steam is still working.
            _state = SteamContentState.Installing;
            _anchorAt = null;
          }
          else if (SteamContentLog.SaysStopping(line.Text))
          {
            // The mark left by a set that ended without a scheduler pass —
            // paused, or cancelled. Without this the row would keep reading
            // as still running.
            _state = SteamContentState.Paused;
            _anchorAt = null;
          }
          else if (SteamContentLog.SaysDownloading(line.Text))
          {
            // Only claim a download for the words that say it — not
            // verification, retry bookkeeping, or a busy scheduler pass, which
            // do not mean new bytes are arriving.
            _state = SteamContentState.Downloading;
            // These are only set when missing, so a download already anchored keeps its
            // accumulated bytes and rate mark.
            _anchorAt ??= line.At;  // a download that anchored before we were watching
            _rateAt ??= line.At;    // estimate from now rather than from never
          }
          break;

        case SteamLogKind.SchedulerFinished:
          if (!string.Equals(line.AppId, _appId, StringComparison.Ordinal)) break;
          // Only a suspension ends a download from here — "nothing to do" is
          // ordinary while nothing is running.
          if (line.Text.Contains("Suspended", StringComparison.OrdinalIgnoreCase))
          {
            _state = SteamContentState.Paused;
            _anchorAt = null;
          }
          break;

        default:
          // Any other line (retry, restart, job lifecycle, empty or
          // unreadable) says nothing about this download's state.
          break;
      }
    }

    /// <summary>
    /// Add the bytes this app has "done" at its last rate since the last
    /// integration, up to <paramref name="at"/>. Idle while no anchor or no
    /// positive rate is known.
    /// </summary>
    void IntegrateUpTo(DateTime at)
    {
      // Without an anchor there is nothing to add to, and a zero rate adds nothing. A non-positive
      // span only moves the mark forward, so a line stamped earlier than the last one never
      // subtracts bytes.
      if (_anchorAt is null || _rateAt is null || _rateMbps <= 0) return;
      var seconds = (at - _rateAt.Value).TotalSeconds;
      if (seconds <= 0) { _rateAt = at; return; }
      _accumulatedBytes += _rateMbps * 125_000.0 * seconds;
      _rateAt = at;
    }

    /// <summary>
    /// The one sentence saying what the provisional period is and why it is (or
    /// is not) estimating — the same text the log line gets.
    /// </summary>
    string DescribeProvisional(DateTime anchoredAt)
    {
      if (_preAnchorRate is { } pre)
      {
        var pAge = anchoredAt - pre.At;
        if (!_usingProvisionalRate)
          return $"no provisional rate: the last one ({pre.Mbps:0.0} Mbps) is {pAge.TotalHours:0.0} h old, "
            + $"over the {ProvisionalRateMaxAge.TotalHours:0} h limit";
        return $"provisional rate {pre.Mbps:0.0} Mbps from {pre.At:MM-dd HH:mm} ({pAge.TotalHours:0.0} h old)";
      }
      if (_preAnchorZeroAt is { } zero)
        return $"no provisional rate: every rate line before this download was 0.000 Mbps (last {zero:MM-dd HH:mm})";
      return "no provisional rate: no rate line before this download";
    }

    /// <summary>The current reading, with the estimate if one is available.</summary>
    public SteamDownloadReading Read(DateTime localNow)
    {
      if (_state == SteamContentState.Downloading) IntegrateUpTo(localNow);

      double? percent = null;
      if (_state == SteamContentState.Installing || _state == SteamContentState.Finished)
      {
        // Both mean every byte is already here: checking or committing the
        // files is not a download.
        percent = 100.0;
      }
      else if (_state == SteamContentState.Downloading)
      {
        var written = _anchorDone + _accumulatedBytes;
        // With no known total the percent reads 0 rather than null, so the row still shows a
        // downloading bar. The clamp keeps a derived value between 0 and 95 until Steam names the
        // install phase.
        percent = _total > 0 ? Math.Clamp(written * 100.0 / _total, 0, CapBeforeCommitting) : 0;
      }
      else if (_state == SteamContentState.Paused && _total > 0 && _percentFloor > 0)
      {
        // A paused download's percent must not vanish just because the rate
        // stopped or the log has nothing new: hold the floor it reached.
        percent = _percentFloor;
      }

      // Never let one app's reading go backwards: a fresh anchor should
      // *resume* from Steam's written bytes, not reset to a smaller number,
      // and a single derived sample integrated past the true frontier must not
      // show a lower percentage a few seconds later.
      if (percent is { } p)
      {
        // Finished is exempt so its 100% always replaces the floor. In every other state the floor
        // only rises, so a fresh anchor with fewer written bytes keeps showing the higher figure.
        if (p < _percentFloor && _state != SteamContentState.Finished)
          percent = _percentFloor;
        else
          _percentFloor = p;
      }

      return new SteamDownloadReading(_state, _anchorDone, _total, percent, SourceContentLog);
    }

    /// <summary>Estimate the written-bytes figure for the diagnostic log.</summary>
    public string EstimateLine(DateTime localNow)
    {
      var reading = Read(localNow);
      var pct = reading.Percent is { } p ? $"{p:0}%" : "n/a";
      // Truncated to whole bytes for display only. Read above has already integrated up to now.
      var written = _anchorDone + (long)_accumulatedBytes;
      return $"appid {_appId} est {pct} " +
             $"(~{written}/{_total} bytes, rate {_rateMbps:0.0} Mbps{(_usingProvisionalRate ? " provisional" : string.Empty)}, " +
             $"state {reading.State})";
    }
  }
