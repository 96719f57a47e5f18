using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SybeTix.Devices;

/// <summary>
/// Mutual exclusion for OEM actuation. A restore can arrive while a suppression still drives the
/// device; without this gate two callers could be issuing commands in parallel on the same device.
///
///   - RunSuppression: waits for the lock; a cancelled suppression skips its remaining steps and
///     does NOT fire onInputSafe.
///   - RunRestore: CancelInFlight BEFORE acquiring the lock, bounded wait; on timeout the restore
///     runs anyway.
/// </summary>
public sealed class OemTransitionGate
{
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly object _inFlightLock = new();
    private readonly List<CancellationTokenSource> _inFlight = new();
    private int _cancelledSinceRestore;

    public OemTransitionGate(Action<string> log)
    {
        _log = log;
    }

    /// <summary>Number of suppressions currently registered.</summary>
    public int InFlightCount { get { lock (_inFlightLock) return _inFlight.Count; } }

    /// <summary>
    /// Runs the suppression under the OEM lock. onInputSafe is fired through the
    /// <see cref="SuppressionRun"/> at the latest when the run ends, but if a cancellation arrived
    /// in the meantime the signal is NOT sent. Returns false if the suppression was cancelled.
    /// </summary>
    public bool RunSuppression(string label, Action<SuppressionRun> body, Action onInputSafe)
    {
        // The token source is registered before waiting on the lock, so a restore can cancel a
        // suppression that is still queued behind another one.
        var cts = new CancellationTokenSource();
        lock (_inFlightLock) _inFlight.Add(cts);
        var run = new SuppressionRun(label, cts.Token, onInputSafe, _log);
        var completed = false;
        var lockTaken = false;
        try
        {
            // Wait is unbounded; only a restore's cancellation makes a queued suppression give up,
            // and it does so at its first Step, not here.
            _lock.Wait();
            lockTaken = true;
            body(run);
            // Comprobación final: si el token se canceló tras el último paso, la ejecución cuenta como cancelada.
            run.Step("(end)", () => { });
            completed = true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _log($"[OEM] suppression ({label}) aborted by cancellation");
        }
        finally
        {
            // Runs even on failure or cancellation; SignalInputSafe itself suppresses the callback
            // when the token was cancelled and fires it at most once.
            run.SignalInputSafe(); // si ningún paso emitió, el permiso de input finaliza aquí
            // lockTaken keeps a failure before the lock was acquired from releasing a permit this
            // call never held.
            if (lockTaken) _lock.Release();
            lock (_inFlightLock) _inFlight.Remove(cts);
            cts.Dispose();
        }
        return completed;
    }

    /// <summary>
    /// Requests cancellation of the suppression(s) in flight: the current step finishes, the
    /// remaining steps are skipped. Idempotent; never blocks on the gate. onInputSafe of the
    /// cancelled suppression does NOT fire.
    /// </summary>
    public int CancelInFlight(string reason)
    {
        int cancelled;
        lock (_inFlightLock)
        {
            cancelled = 0;
            // Tokens already cancelled are skipped, so repeated calls count each suppression once
            // and the returned total stays accurate.
            foreach (var cts in _inFlight)
            {
                if (cts.IsCancellationRequested) continue;
                // A run may be disposing its source concurrently between removal and here; a
                // disposed source is simply not counted.
                try { cts.Cancel(); cancelled++; } catch (ObjectDisposedException) { }
            }
        }
        if (cancelled > 0)
        {
            // Accumulated across calls and consumed by the next RunRestore, so cancels issued
            // outside a restore still show in its outcome.
            Interlocked.Add(ref _cancelledSinceRestore, cancelled);
            _log($"[OEM] cancel requested ({reason}) — in-flight suppressions cancelled:{cancelled}");
        }
        return cancelled;
    }

    /// <summary>
    /// Restore side: CancelInFlight BEFORE acquiring the lock + bounded acquisition. The restore
    /// body runs under the lock, or without it if the wait timed out.
    /// </summary>
    public string RunRestore(string label, Action restore, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        // Cancelling first lets the suppression holding the lock stop at its next step, which
        // keeps the bounded wait short.
        CancelInFlight(label);
        // Wait(0) takes a free lock without a timed wait; otherwise the restore waits at most the
        // given timeout.
        var taken = _lock.Wait(0) || _lock.Wait(timeout);
        // Reads and resets the counter atomically, e.g. two cancels before this restore report
        // "cancelled" with count 2, and the next restore starts from 0.
        var cancels = Interlocked.Exchange(ref _cancelledSinceRestore, 0);
        var outcome = !taken ? "timeout" : cancels > 0 ? "cancelled" : "libre";
        var msg = $"[OEM] restore ({label}) waited {sw.ElapsedMilliseconds}ms for OEM lock ({outcome}; suppressions cancelled:{cancels})";
        _log(outcome == "timeout" ? msg + $" — suppression still busy after {(long)timeout.TotalMilliseconds}ms, restoring anyway" : msg);
        try
        {
            restore();
        }
        finally
        {
            // Without the lock, nothing is released; a suppression may still be running alongside
            // this restore.
            if (taken) _lock.Release();
        }
        return outcome;
    }

    /// <summary>
    /// State of one suppression run. Callers execute each device call inside a named
    /// <see cref="Step"/> (the check between steps stops cooperatively) and may signal input
    /// permission early with <see cref="SignalInputSafe"/>. The end of the run signals
    /// automatically if nothing did beforehand; when the run was cancelled the signal is NOT emitted.
    /// </summary>
    public sealed class SuppressionRun
    {
        private readonly string _label;
        private readonly Action? _onInputSafe;
        private readonly Action<string> _log;
        private int _inputSignaled;
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        internal SuppressionRun(string label, CancellationToken token, Action? onInputSafe, Action<string> log)
        {
            _label = label;
            Token = token;
            _onInputSafe = onInputSafe;
            _log = log;
        }

        public CancellationToken Token { get; }

        /// <summary>Executes a device call as an ordered + cancellable step (between steps there's always a chance to stop).</summary>
        public void Step(string name, Action action)
        {
            // Checked only before a step starts: a step already running is never interrupted,
            // which keeps device calls whole.
            if (Token.IsCancellationRequested)
            {
                _log($"[OEM] suppression ({_label}) CANCELLED before step '{name}' (+{_sw.ElapsedMilliseconds}ms) — remaining steps skipped");
                throw new OperationCanceledException(Token);
            }
            action();
        }

        public void SignalInputSafe()
        {
            if (_onInputSafe == null) return;
            if (Token.IsCancellationRequested) // signals from a suppression already cancelled are worthless
            {
                // Marks the run as signalled so the "not fired" message is logged once and no
                // later call can fire the callback.
                if (Interlocked.Exchange(ref _inputSignaled, 1) == 0)
                    _log($"[OEM] suppression ({_label}) cancelled — onInputSafe NOT fired");
                return;
            }
            // Exchange makes the callback fire at most once even if called early by the body and
            // again at run end.
            if (Interlocked.Exchange(ref _inputSignaled, 1) != 0) return;
            // A throwing callback is logged and swallowed so it cannot skip lock release in
            // RunSuppression's finally.
            try { _onInputSafe(); } catch (Exception ex) { _log($"[OEM] suppression ({_label}) onInputSafe failed: {ex.Message}"); }
        }
    }
}
