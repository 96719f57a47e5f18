using System;
using System.Data.SQLite;
using System.Threading;
using System.Windows;
using SybeTix.Util;

namespace SybeTix.Data;

// Watches for a database connection opening far later than any single statement says it should.
//
// That was never visible in any statement's elapsed time -- every one of them showed 0 ms, because what they lose is the
// opening, which none of them time. So this watches at the connection level instead, which sees every entry point at once.
//
// Two hooks, Opening and Opened, bracketing the whole open.
internal static class DbOpenTiming
{
    const string Tag = "[DB]";

    // First opens are logged individually, so the shape of how they decay is visible rather than only that they did.
    const int FirstOpens = 20;

    // Set on Opening and read on Opened, per thread.
    [System.ThreadStatic]
    static long _openingAt;

    static int _attached;
    static int _count;
    static readonly object Gate = new();
    static double _maxMs;

    // There is no SQLite code to patch -- timing is taken from OUTSIDE the native open, through the provider's events.
    public static bool Attach()
    {
        // Exchange makes the subscription happen once even if Attach races on several threads;
        // later calls still return true.
        if (Interlocked.Exchange(ref _attached, 1) == 0)
        {
            SQLiteConnection.Changed += OnChanged;
        }

        return true;
    }

    static void OnChanged(object sender, ConnectionEventArgs e)
    {
        if (e.EventType == SQLiteConnectionEventType.Opening)
        {
            // The thread-static start means Opening and Opened must fire on the same thread, or
            // the Opened side sees 0 and skips.
            _openingAt = System.Diagnostics.Stopwatch.GetTimestamp();
            return;
        }

        // A zero start means no Opening was seen on this thread, so there is nothing to measure.
        if (e.EventType != SQLiteConnectionEventType.Opened || _openingAt == 0)
        {
            return;
        }

        try
        {
            double milliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - _openingAt) * 1000d / System.Diagnostics.Stopwatch.Frequency;
            // Cleared before the path check so a foreign connection's timestamp never carries into
            // the next open on this thread.
            _openingAt = 0;

            // Only this app's own database.
            if (sender is not SQLiteConnection connection || connection.ConnectionString?.Contains(AppPaths.DatabaseFile, StringComparison.OrdinalIgnoreCase) != true)
            {
                return;
            }

            // Only this app's opens are counted, so the first twenty are its own.
            int n = Interlocked.Increment(ref _count);

            bool maximum;
            // Compare and store under one lock; separately, two threads could each see themselves
            // as the maximum and lower it.
            lock (Gate)
            {
                maximum = milliseconds > _maxMs;
                if (maximum)
                {
                    _maxMs = milliseconds;
                }
            }

            // With no Application, as in tests, the open is reported as background.
            bool ui = Application.Current?.Dispatcher.CheckAccess() ?? false;

            if (n <= FirstOpens)
            {
                Logger.Instance.Log($"{Tag} open ms={milliseconds:F2} ({n} of the first {FirstOpens}, {(ui ? "ui thread" : "background")})");
            }
            else if (maximum)
            {
                Logger.Instance.Log($"{Tag} open ms={milliseconds:F2} new max after {n} opens ({(ui ? "ui thread" : "background")})");
            }
        }
        catch
        {
            // Pure diagnostics.
        }
    }
}
