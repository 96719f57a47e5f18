using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services.CloudSaves;

/// <summary>The kind of a cloud_log.txt line.</summary>
public enum SteamCloudKind
{
    Other,
    SyncStarted,
    Persisting,
    SkippingUnmodified,
    NeedUpload,
    InSync,
    NeedDownload,
    EvalComplete,
    UploadBatch,
    UploadOk,
    UploadFailed,
    UploadNothing,
    FailedSync,
    Conflict,
    DownloadDone
}

/// <summary>
/// One line of the Steam client's cloud_log, classified.
///
/// A line whose text matches none of the known sync messages is classified as
/// <see cref="SteamCloudKind.Other"/>, and the fold treats it as nothing.
/// </summary>
public readonly record struct SteamCloudLine(DateTime At, string AppId, SteamCloudKind Kind, string Ops, string Text);

public static class SteamCloudLog
{
    /// <summary>Name of the current log file.</summary>
    public const string LogFileName = "cloud_log.txt";

    /// <summary>Name of the previous log file.</summary>
    public const string PreviousLogFileName = "cloud_log.previous.txt";

    /// <summary>Parses one line, or <c>null</c> for anything that is not one
    /// (blank, no timestamp, no AppID, ...).</summary>
    public static SteamCloudLine? Parse(string? line)
    {
        // "[2026-09-09 16:00:56] [AppID 1515950] [2026-09-09 12:00:53] Eval complete ..."
        if (string.IsNullOrWhiteSpace(line) || line!.Length < 22 || line[0] != '[' || line[20] != ']') return null;
        // The bracketed stamp is fixed-width: characters 1..19 are "yyyy-MM-dd HH:mm:ss" and index
        // 20 is the closing bracket, so any shorter or shifted line is rejected before parsing.
        if (!DateTime.TryParseExact(line.Substring(1, 19), "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) return null;

        // The search starts at 21, past the first stamp, and takes the first AppID tag; a second
        // timestamp after it stays part of the text.
        var id = line.IndexOf("[AppID ", 21, StringComparison.Ordinal);
        if (id < 0) return null;
        var close = line.IndexOf(']', id);
        if (close < 0) return null;
        var appId = line.Substring(id + "[AppID ".Length, close - id - "[AppID ".Length);
        // An empty or non-numeric id rejects the whole line, so a later fold never compares
        // against a malformed AppID.
        if (appId.Length == 0 || !appId.All(char.IsDigit)) return null;

        var text = line.Substring(close + 1).Trim();
        var kind = SteamCloudKind.Other;
        var ops = string.Empty;

        if (text.StartsWith("Starting sync (", StringComparison.Ordinal))
        {
            kind = SteamCloudKind.SyncStarted;
            var end = text.IndexOf(')');
            // 15 is the length of "Starting sync (", so the ops are the text between it and the
            // first ')'; "Starting sync ()" or no ')' gives empty ops.
            ops = end > 15 ? text.Substring(15, end - 15) : string.Empty;
        }
        else if (text.StartsWith("Persisting file ", StringComparison.Ordinal)) kind = SteamCloudKind.Persisting;
        else if (text.StartsWith("Skipping un-modified file", StringComparison.Ordinal)) kind = SteamCloudKind.SkippingUnmodified;
        else if (text.StartsWith("Need to upload file", StringComparison.Ordinal)) kind = SteamCloudKind.NeedUpload;
        else if (text.StartsWith("File is in sync", StringComparison.Ordinal)) kind = SteamCloudKind.InSync;
        else if (text.StartsWith("Need to download file", StringComparison.Ordinal)) kind = SteamCloudKind.NeedDownload;
        else if (text.StartsWith("Eval complete", StringComparison.Ordinal)) kind = SteamCloudKind.EvalComplete;
        else if (text.StartsWith("Upload batch initiated", StringComparison.Ordinal)) kind = SteamCloudKind.UploadBatch;
        else if (text.StartsWith("Upload complete, result OK", StringComparison.Ordinal)) kind = SteamCloudKind.UploadOk;
        else if (text.StartsWith("Upload complete, result", StringComparison.Ordinal)) kind = SteamCloudKind.UploadFailed;
        else if (text.StartsWith("Upload complete in build list", StringComparison.Ordinal)) kind = SteamCloudKind.UploadNothing;
        else if (text.StartsWith("Failed sync for", StringComparison.Ordinal))
        {
            kind = SteamCloudKind.FailedSync;
            // Failed sync for 'ac' reason 5 : AC Exit 39029298 ...
            var first = text.IndexOf('\'');
            // Ops are the text between the first two single quotes; a lone quote leaves last at -1
            // and the ops empty.
            var last = first >= 0 ? text.IndexOf('\'', first + 1) : -1;
            ops = last > first ? text.Substring(first + 1, last - first - 1) : string.Empty;
        }
        else if (text.Contains("Sync conflict for file", StringComparison.Ordinal)
              || text.Contains("conflicts in build list", StringComparison.Ordinal)
              || text.Contains("Remote File Conflict", StringComparison.Ordinal)) kind = SteamCloudKind.Conflict;
        else if (text.StartsWith("Successfully synced to ChangeNumber", StringComparison.Ordinal)
              || text.StartsWith("Download complete, result OK", StringComparison.Ordinal)
              || text.StartsWith("AutoCloud done", StringComparison.Ordinal)) kind = SteamCloudKind.DownloadDone;

        return new SteamCloudLine(at, appId, kind, ops, text);
    }

    // Ops are the comma-separated list from a "Starting sync (...)" or "Failed sync for '...'" line.
    public static bool IsUpload(string ops) => HasOp(ops, "up");
    /// <summary>
    /// A launch download needs both tokens in the same list; "AC Launch" alone or "down" alone does
    /// not count.
    /// </summary>
    public static bool IsLaunchDownload(string ops) => HasOp(ops, "AC Launch") && HasOp(ops, "down");
    public static bool IsExit(string ops) => HasOp(ops, "AC Exit");
    public static bool IsEval(string ops) => HasOp(ops, "eval");

    /// <summary>
    /// Tokens are trimmed and compared exactly and case-sensitively, so "up" does not match
    /// "upload" and "Up" does not match "up".
    /// </summary>
    private static bool HasOp(string ops, string op) => ops.Split(',').Any(o => string.Equals(o.Trim(), op, StringComparison.Ordinal));

    /// <summary>Folds raw log text. <paramref name="since"/> keeps only lines at or
    /// after it.</summary>
    public static SteamCloudFold Fold(string text, string appId, DateTime? since = null)
    {
        var fold = new SteamCloudFold(appId, since);
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
            var parsed = Parse(raw.TrimEnd('\r'));
            if (parsed is { } line) fold.Apply(line);
        }
        return fold;
    }

    /// <summary>Folds lines already classified by the tail reader.</summary>
    public static SteamCloudFold Fold(IEnumerable<SteamCloudLine> lines, string appId, DateTime? since = null)
    {
        var fold = new SteamCloudFold(appId, since);
        foreach (var line in lines) fold.Apply(line);
        return fold;
    }
}

/// <summary>
/// The kept tail of cloud_log lines, fed bytes as they appear.
/// </summary>
public sealed class SteamCloudLogTail
{
    /// <summary>Most lines kept; past it the oldest are dropped down to half of it.</summary>
    public const int MaxLines = 20_000;

    /// <summary>
    /// Every member that touches the list, pending bytes or read position takes this lock, so a
    /// reader thread and a UI thread can share one tail.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<SteamCloudLine> _lines = new();
    /// <summary>
    /// Bytes after the last newline wait here until their line is complete, which also keeps a
    /// multi-byte UTF-8 character from being split across chunks.
    /// </summary>
    private byte[] _pending = Array.Empty<byte>();
    /// <summary>
    /// Set when reading starts mid-file, because the first line read then is very likely cut off at
    /// its start.
    /// </summary>
    private bool _dropFirstLine;

    /// <summary>How far into the file the tail has read.</summary>
    public long ReadTo { get { lock (_gate) return _readTo; } }

    private long _readTo;

    private DateTime _creationUtc;

    /// <summary>Number of classified lines currently kept.</summary>
    public int LineCount { get { lock (_gate) return _lines.Count; } }

    /// <summary>True when the file is shorter than what was read, or was created at
    /// a different time than the one this tail started on.</summary>
    public bool IsStale(long length, DateTime creationUtc)
    {
        // A shorter file or a different creation time means the log was truncated or replaced; a
        // default creation time, before any restart, never counts as a change.
        lock (_gate)
            return length < _readTo
                || (_creationUtc != default && creationUtc != _creationUtc);
    }

    /// <summary>Starts over, at <paramref name="from"/> bytes into the file.</summary>
    public void Restart(long from, DateTime creationUtc)
    {
        lock (_gate)
        {
            _lines.Clear();
            _pending = Array.Empty<byte>();
            _readTo = from;
            _creationUtc = creationUtc;
            // Starting at 0 reads whole lines, so only a nonzero start discards the first partial
            // line.
            _dropFirstLine = from > 0;
        }
    }

    /// <summary>Appends the next bytes of the file and returns how many lines were kept.</summary>
    public int Append(byte[] chunk)
    {
        lock (_gate)
        {
            // The position counts every byte read, including pending ones not yet turned into
            // lines, so it can be used as the next read offset.
            _readTo += chunk.Length;
            var buffer = _pending.Length == 0 ? chunk : _pending.Concat(chunk).ToArray();
            var breakAt = Array.LastIndexOf(buffer, (byte)'\n');
            if (breakAt < 0)
            {
                _pending = buffer;
                return 0;
            }
            _pending = buffer.AsSpan(breakAt + 1).ToArray();
            // Only the part up to and including the last newline is decoded; for example, 100
            // bytes with the last '\n' at 89 decode 90 bytes and keep 10 pending.
            var text = Encoding.UTF8.GetString(buffer, 0, breakAt + 1);
            if (_dropFirstLine)
            {
                _dropFirstLine = false;
                var first = text.IndexOf('\n');
                // With no newline in the text, IndexOf gives -1 and Substring(0) keeps everything,
                // but that cannot happen here because the text ends with '\n'.
                text = text.Substring(first + 1);
            }
            var kept = 0;
            foreach (var raw in text.Split('\n'))
            {
                var parsed = SteamCloudLog.Parse(raw.TrimEnd('\r'));
                // Lines of kind Other are dropped here, since the fold ignores them anyway and
                // they would only take up room in the cap.
                if (parsed is { } line && line.Kind != SteamCloudKind.Other)
                {
                    _lines.Add(line);
                    kept++;
                }
            }
            // Trimming to half, rather than to the cap, means the removal runs at most once every
            // 10,000 new lines; for example, 20,001 lines keep the newest 10,000.
            if (_lines.Count > MaxLines) _lines.RemoveRange(0, _lines.Count - MaxLines / 2);
            return kept;
        }
    }

    public SteamCloudFold Fold(string appId, DateTime? since = null)
    {
        // The fold runs under the lock so it cannot see the list while Append is changing it.
        lock (_gate) return SteamCloudLog.Fold(_lines, appId, since);
    }

    /// <summary>
    /// A copy is returned so callers can enumerate it while appends continue.
    /// </summary>
    public IReadOnlyList<SteamCloudLine> Lines() { lock (_gate) return _lines.ToArray(); }
}

/// <summary>
/// Folds one game's cloud_log lines into a current <see cref="CloudSaveStatus"/>.
///
/// Each "Starting sync" line resets the per-sync file counters; upload, failure,
/// conflict and download lines then set the status, and an "Eval complete" line
/// reports whether the eval found every file in sync.
/// </summary>
public sealed class SteamCloudFold
{
    private readonly DateTime? _since;
    private int _persisting;
    private int _skipped;
    private int _needUpload;
    private int _inSync;
    private int _needDownload;
    private bool _evalOpen;

    public string AppId { get; }
    public CloudSaveStatus Status { get; private set; }
    public bool UploadObserved { get; private set; }

    /// <summary>True while a launch download has started and not yet finished or failed.</summary>
    public bool LaunchDownloadInProgress { get; private set; }

    /// <summary>The line that started the last launch download.</summary>
    public string? LaunchCause { get; private set; }

    public int LinesSeen { get; private set; }

    // Set when the last ended eval found files in sync and none to upload or download.
    public DateTime? EvalInSyncAt { get; private set; }
    public string? EvalInSyncCause { get; private set; }

    // Ops of the last "Starting sync" line.
    private string _currentOps = string.Empty;

    public SteamCloudFold(string appId, DateTime? since = null)
    {
        AppId = appId;
        _since = since;
        Status = CloudSaveStatus.Unknown($"no cloud_log line for AppID {appId}");
    }

    public void Apply(SteamCloudLine line)
    {
        if (line.AppId != AppId) return;
        // Lines before the cutoff are skipped entirely and do not count toward LinesSeen.
        if (_since is { } since && line.At < since) return;
        LinesSeen++;
        var why = $"cloud_log {line.At:HH:mm:ss} \"{line.Text}\"";

        switch (line.Kind)
        {
            case SteamCloudKind.SyncStarted:
                _currentOps = line.Ops;
                // Counters cover only the current sync, so every file line before a new start is
                // forgotten.
                _persisting = _skipped = _needUpload = _inSync = _needDownload = 0;
                _evalOpen = SteamCloudLog.IsEval(line.Ops);
                if (SteamCloudLog.IsLaunchDownload(line.Ops)) { LaunchDownloadInProgress = true; LaunchCause = why; }
                break;
            case SteamCloudKind.Persisting: _persisting++; break;
            case SteamCloudKind.SkippingUnmodified: _skipped++; break;
            case SteamCloudKind.NeedUpload: _needUpload++; break;
            case SteamCloudKind.InSync: _inSync++; break;
            case SteamCloudKind.NeedDownload: _needDownload++; break;
            case SteamCloudKind.EvalComplete:
                // An eval with nothing to upload settles a pending status.
                if (_evalOpen && _needUpload == 0 && Status.State == CloudSaveState.Pending)
                    Status = new CloudSaveStatus(CloudSaveState.Synced, line.At,
                        $"{why}: eval after the failed sync found every file in sync", false);
                if (_evalOpen)
                {
                    // At least one in-sync file is required, so an eval that lists no files does
                    // not count as in sync.
                    var inSync = _inSync > 0 && _needUpload == 0 && _needDownload == 0;
                    EvalInSyncAt = inSync ? line.At : null;
                    EvalInSyncCause = inSync ? $"{why}: {_inSync} file(s) \"File is in sync\", none to upload or download" : null;
                }
                // Closing the eval means a second "Eval complete" line without a new start changes
                // nothing.
                _evalOpen = false;
                break;
            case SteamCloudKind.UploadBatch:
                UploadObserved = true;
                Status = new CloudSaveStatus(CloudSaveState.Pending, null, why, true);
                break;
            case SteamCloudKind.UploadOk:
                Status = new CloudSaveStatus(CloudSaveState.Synced, line.At, why, UploadObserved);
                break;
            case SteamCloudKind.UploadNothing:
                // A Pending status set by an upload batch is not cleared by an empty build list;
                // only an upload result or a clean eval settles it.
                if (Status.State != CloudSaveState.Pending)
                    Status = new CloudSaveStatus(CloudSaveState.Synced, line.At, why, UploadObserved);
                break;
            case SteamCloudKind.UploadFailed:
                Status = new CloudSaveStatus(CloudSaveState.Failed, null, why, UploadObserved);
                break;
            case SteamCloudKind.FailedSync:
                // A failure during the launch download, named in the failure's own ops or in the
                // sync that started it, ends the download and never sets Failed.
                if (SteamCloudLog.IsLaunchDownload(line.Ops) || SteamCloudLog.IsLaunchDownload(_currentOps))
                {
                    LaunchDownloadInProgress = false;
                    break;
                }
                // Only an exit or upload failure counts, and not when every persisted
                // file was skipped as unmodified.
                var transferFailed = SteamCloudLog.IsExit(line.Ops) || SteamCloudLog.IsUpload(line.Ops);
                // For example, 3 persisted and 3 skipped means nothing was written, so the failure
                // is ignored; with 0 persisted it still counts.
                var wroteNothing = _persisting > 0 && _skipped >= _persisting;
                if (transferFailed && !wroteNothing)
                    Status = new CloudSaveStatus(CloudSaveState.Failed, null,
                        $"{why} ({_persisting - _skipped} of {_persisting} files modified)", UploadObserved);
                break;
            case SteamCloudKind.Conflict:
                Status = new CloudSaveStatus(CloudSaveState.Conflict, null, why, UploadObserved);
                break;
            case SteamCloudKind.DownloadDone:
                LaunchDownloadInProgress = false;
                // A conflict followed by a successful sync is resolved.
                if (Status.State == CloudSaveState.Conflict && line.Text.StartsWith("Successfully synced", StringComparison.Ordinal))
                    Status = new CloudSaveStatus(CloudSaveState.Synced, line.At, $"{why}: conflict resolved", false);
                break;
        }
    }
}
