using System;

namespace SybeTix.Services.StoreAccounts.Xbox;

// Display-side interpolation for Xbox install progress. Between received snapshots, BytesAt
// projects the shown value forward at the last measured rate while the state stays Downloading.
// Apply handles the rules for each state change.
public sealed class XboxInstallProgressTracker
{
    long _shownBytes;
    long _lastDelta;

    public XboxInstallProgressTracker(XboxInstallSnapshot snapshot, DateTime nowUtc)
    {
        FirstSeenUtc = nowUtc;
        Apply(snapshot, nowUtc);
    }

    public DateTime FirstSeenUtc { get; }
    public XboxInstallSnapshot Last { get; private set; }
    public DateTime LastUpdateUtc { get; private set; }
    public double BytesPerSecond { get; private set; }

    // When a transition into Paused snaps the shown value down, this holds the value the bar had
    // already reached; the caller may clear it.
    public long? SnappedDownFrom { get; set; }
    public bool ReachedEnd { get; private set; }

    // Marks the end as reached on the caller's word, independently of the snapshot.
    public void MarkCatalogCompleted() => ReachedEnd = true;

    // True for a snapshot that would walk shown progress back down after the end was reached:
    // anything not Completed that is Queued or carries no progress.
    public static bool IsRegressionAfterEnd(bool reachedEnd, XboxInstallSnapshot snapshot) =>
        reachedEnd && snapshot.State != XboxInstallState.Completed
            && (snapshot.State == XboxInstallState.Queued || !snapshot.HasProgress);

    // True if this snapshot moved the interpolation baseline (a really-received update).
    // Identical snapshots refresh nothing.
    public bool Apply(XboxInstallSnapshot snapshot, DateTime nowUtc)
    {
        var prev = Last;
        // LastUpdateUtc stays default only until the first Apply, which the constructor always
        // makes, so every later call takes the regular path.
        var first = LastUpdateUtc == default;
        if (!first && prev == snapshot) return false;
        // Once the end was reached, a regressing snapshot must not walk the shown value back down.
        if (!first && IsRegressionAfterEnd(ReachedEnd, snapshot)) return false;

        // Measure the streaming rate from reported progress only (not our own projections).
        if (!first && snapshot.HasProgress && prev.HasProgress && snapshot.StreamedBytes > prev.StreamedBytes)
        {
            var dt = (nowUtc - LastUpdateUtc).TotalSeconds;
            _lastDelta = snapshot.StreamedBytes - prev.StreamedBytes;
            // Intervals of half a second or less keep the previous rate, so closely spaced reports
            // cannot yield a spiking speed; the delta is still recorded.
            if (dt > 0.5)
                BytesPerSecond = _lastDelta / dt;
        }

        // Evaluated against prev before Last is replaced, since the comparison needs the earlier
        // state.
        var pausing = snapshot.State == XboxInstallState.Paused && prev.State != XboxInstallState.Paused;
        Last = snapshot;
        LastUpdateUtc = nowUtc;

        // Only a reported figure may change the shown value; gaps in reporting never lower it.
        if (snapshot.HasProgress)
        {
            if (pausing)
            {
                // When pause lands, freeze on the last reported figure.
                if (_shownBytes > snapshot.StreamedBytes)
                    SnappedDownFrom = _shownBytes;
                // This is the only path that lowers the shown value, and it runs once, on entering
                // Paused.
                _shownBytes = snapshot.StreamedBytes;
            }
            else
            {
                _shownBytes = Math.Max(_shownBytes, snapshot.StreamedBytes);
            }
        }

        if (snapshot.State == XboxInstallState.Completed)
            _shownBytes = snapshot.TotalBytes;

        // Completion is also known once the streamed bytes reach the total, without a Completed state.
        if (snapshot.State == XboxInstallState.Completed ||
            (snapshot.HasProgress && snapshot.TotalBytes > 0 && snapshot.StreamedBytes >= snapshot.TotalBytes))
        {
            ReachedEnd = true;
        }

        // A change in State alone also counts, so the caller can react to pause or completion with
        // no byte change.
        return first || prev.State != snapshot.State || prev.StreamedBytes != snapshot.StreamedBytes
            || prev.TotalBytes != snapshot.TotalBytes || prev.HasProgress != snapshot.HasProgress;
    }

    // The interpolated, monotonic shown value at the given instant.
    public long BytesAt(DateTime nowUtc)
    {
        if (!Last.HasProgress) return 0;
        if (Last.State == XboxInstallState.Completed) return Last.TotalBytes;

        var shown = _shownBytes;
        if (Last.State == XboxInstallState.Downloading && BytesPerSecond > 0)
        {
            var dt = Math.Max(0, (nowUtc - LastUpdateUtc).TotalSeconds);
            // Worked example: 20 MB received over 4 s gives 5 MB/s, so 3 s later the projection is
            // 15 MB, then capped at the 20 MB last step.
            var projected = (long)(BytesPerSecond * dt);
            if (_lastDelta > 0)
                projected = Math.Min(projected, _lastDelta); // never project further than the last received step
            shown = Math.Max(shown, Last.StreamedBytes + projected);
        }

        // Holding one byte below the total keeps the bar short of full until a Completed snapshot
        // arrives; with a total of 0 or less the cap is 0, so nothing shows.
        var byTotal = Math.Max(0, Last.TotalBytes - 1); // never show the full total before reaching Completed
        // Writing the projection back into _shownBytes makes later calls start from it, so the
        // value never drops between snapshots.
        _shownBytes = Math.Clamp(Math.Max(shown, _shownBytes), 0, byTotal);
        return _shownBytes;
    }

    public double PercentAt(DateTime nowUtc)
    {
        // Completed reports 100 even without progress figures; otherwise the percentage stays at
        // 99.9 or below.
        if (Last.State == XboxInstallState.Completed) return 100;
        if (!Last.HasProgress || Last.TotalBytes <= 0) return 0;
        return Math.Min(99.9, BytesAt(nowUtc) * 100.0 / Last.TotalBytes);
    }
}
