using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Processes;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Util;
using Logger = SybeTix.Util.Logger;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Owns the config wizard session's lifetime, ahead of game exit.
///
/// WHY: ConfigDiscoveryService captures the game's game-start baseline in its
/// constructor and writes step N+1's baseline at every boundary end, so the
/// step pattern (4 boundaries plus the closing snapshot) and its timing work
/// byte for byte against a session driven programmatically. But the only thing
/// that opened a session was GameMonitor, copying a finished session to
/// _exitHandlingStoreSession at game exit and running Finish() against it
/// minutes later. This moves that lifecycle forward by exactly one phase: the
/// same class, the same boundaries, the same Finish(), offered the moment the
/// widget opens on a SP game.
///
/// The integration trap this avoids is the same one BootstrapMapping /
/// AutoPilotEngine.EnableConfig documents at length: calling CommitDiscoveryResult
/// from a session that then also goes through GameMonitor's exit path would
/// commit twice.
///
/// DELIBERATELY NOT OWNED HERE: the commit is idempotent
/// on whId but NOT on config_id, so a recommit after the row is already
/// submitted would upsert a second config_id. That is owned by the submit /
/// review pass that builds the operator's edit path. The launcher has no
/// configs/games PATCH call to eliminate the old id with.
/// </summary>
public sealed class ConfigWizardCoordinator : IDisposable
{
    /// <summary>
    /// Log prefix shared by every line this class writes, so one filter pulls out a whole wizard
    /// run.
    /// </summary>
    const string _tag = "ConfigWizardCoordinator";

    /// <summary>
    /// Marker the spike harness uses to open the wizard without driving the
    /// mouse. Presence of the file is the signal; its contents are ignored.
    /// </summary>
    public static string VerifyFlagPath => Path.Combine(Util.AppPaths.UserDataRoot, "wizard_verify.flag");

    public static bool VerifyModeEnabled
    {
        get
        {
            // Any I/O failure while probing the marker reads as "verify mode off", so a broken
            // user data folder can never switch a normal run into a non-committing one.
            try { return File.Exists(VerifyFlagPath); }
            catch { return false; }
        }
    }

    public static ConfigWizardCoordinator Instance => _instance.Value;

    /// <summary>
    /// Lazy&lt;T&gt; with its default mode builds the single instance once, even when first touched
    /// from several threads at the same moment.
    /// </summary>
    static readonly Lazy<ConfigWizardCoordinator> _instance = new(() => new ConfigWizardCoordinator());

    /// <summary>
    /// Forces a reload of the settings/panel backing store so the wizard
    /// panel re-renders after a phase mutation. Wired once from the window.
    /// ZD.PlatformControl has no event for a runtime profile change, so the
    /// coordinator pushes the reload itself; without it BootstrapMapping's
    /// MutateRuntime lands on disk but the widget keeps the value it opened
    /// with.
    /// </summary>
    Action _reloadWidget;

    readonly object _gate = new();

    ConfigDiscoveryService _session;
    Game _game;
    int _retriesThisStep;
    bool _flushOffered;
    int _flushOfferedForStep = -1;
    bool _busy;
    int _generation;
    bool _disposed;

    // VERIFY MODE for THIS session, captured at BeginForGame. Never the shared
    // _verifyOnly flag: a session started WITH the flag interleaved with
    // ResetTerminalPhaseOnStartup's Finish(""), which clears the shared flag, and
    // a flag deleted mid-run silently switched off the read-out and the persisted
    // verify marker. Reads the file directly: the env var path mutates process
    // state and leaks across tests in one xunit worker.
    bool _verifyOnly;

    // Registry winner awaiting explicit operator consent, set at classification
    // and consumed by ConsentAccepted / ConsentDeclined (none of
    // this may happen before the operator has seen and agreed to the export).
    string _pendingRegistrySubkey;
    string _pendingRegistryExport;
    bool? _pendingDeferred;

    // The open session's row in the durability store, so MarkStep and the
    // close path can rewrite it without going through ConfigDiscoveryService.
    // -1 once the local copy is gone for good.
    long _storeSessionId = -1;

    // When the current terminal or retry phase was published. A MarkStep that
    // arrives inside STEP_FALSE_START_SECONDS of this is a late press, not the
    // change the run asked for. 0 forces the close. Guarded by _gate.
    DateTime _phasePublishedUtc = DateTime.MinValue;

    ConfigWizardCoordinator() { }

    /// <summary>
    /// Called once from the window so a post-commit phase publish can ask the
    /// settings panel to re-render. Separate from Attach so the behaviorless
    /// half of the coordinator stays testable with no WPF surface in play.
    /// </summary>
    public void Attach(Action reloadWidget) => _reloadWidget = reloadWidget;

    /// <summary>
    /// Current runtime phase. Empty string when the wizard is not active.
    /// </summary>
    public string CurrentPhase => BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.Global?.configWizard?.Phase ?? "";

    /// <summary>
    /// Whether the last terminal result was worth sharing. Reads the same
    /// runtime widget the combo panel binds. -1 when this is not a terminal
    /// publish or the launcher cannot decide.
    /// </summary>
    int CurrentShareable => BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.Global?.configWizard?.Shareable ?? -1;

    /// <summary>
    /// True while the coordinator owns a live session. GameMonitor must not
    /// promote _exitHandlingStoreSession over a running coordinator session.
    /// </summary>
    public bool IsSessionActive { get { lock (_gate) return _session != null; } }

    /// <summary>
    /// whId the current session belongs to. -1 when no session is active.
    /// GameMonitor uses this to detect whether the coordinator session is
    /// the same game as the one reaching exit.
    /// </summary>
    public int ActiveWhId { get { lock (_gate) return _session != null ? (_game?.whId ?? -1) : -1; } }

    /// <summary>
    /// Gate check, shared by this coordinator's own BeginForGame and the
    /// settings widget's exposed method so both answer identically.
    /// Refused when AutoPilot_Plus is already set or a session is already
    /// running: starting a second one while a run is in progress would leave
    /// two discovery services both claiming the commit, and
    /// CommitDiscoveryResult is idempotent on whId but not on config_id.
    /// </summary>
    public bool CanStartFor(Game game, out string reason)
    {
        // The order of the checks decides which reason the caller sees. No game beats an existing
        // mapping, which beats a running session.
        reason = "";
        // A game plays from its launch (StartGame) through its run (Running, once GameMonitor found it).
        if (game == null || BRITEZA.PlatformControl.Managers.AppStatusManager.AppStatus == BRITEZA.PlatformControl.Managers.AppStatusManager.GameState.NoActiveGame)
        {
            reason = "no game is playing";
            return false;
        }
        // Verify mode is let through here on purpose. It only compares and never commits, so an
        // existing configId cannot be overwritten by it.
        if (game.AutoPilot_Plus_ConfigId > 0 && !VerifyModeEnabled)
        {
            reason = $"game already has autopilot_plus set (configId {game.AutoPilot_Plus_ConfigId})";
            return false;
        }
        // Read once through the locked property, so the id tested and the id reported in the
        // reason are the same value.
        var active = ActiveWhId;
        if (active >= 0)
        {
            reason = active == game.whId
                ? "a session is already running for this game"
                : $"a session is already running for whId {active}";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Starts a session bound to whatever game GameMonitor currently holds.
    /// Intended to be called from the widget's widget-opened path (the
    /// settings window opening over a running game), but safe to call any
    /// time between StartGame and Stopped; it just logs and returns if the
    /// game has already changed underneath it.
    /// </summary>
    public void BeginForGame(Game game)
    {
        if (!CanStartFor(game, out var reason))
        {
            Logger.Instance.Log($"[{_tag}] BeginForGame refused: {reason}");
            return;
        }
        // Stored before the resume check, because ResumeAccepted and ResumeDeclined read _game
        // later and would otherwise find nothing to start or clear.
        lock (_gate) _game = game;

        var resumable = ConfigDiscoveryStore.FindResumableSession(game.whId);
        if (resumable > 0)
        {
            var priorSteps = ConfigDiscoveryStore.LoadClosedSteps(resumable);
            // Max throws on an empty sequence, so a resumable row with no closed steps is reported
            // as step 0.
            var lastClosed = priorSteps.Count == 0 ? 0 : priorSteps.Max(s => s.Index);
            Logger.Instance.Log($"[{_tag}] resumable session {resumable} for whId:{game.whId}, last closed step {lastClosed}");
            Publish("resumeoffer", lastClosed, ConfigWizardCoordinator.DefaultTotalSteps);
            // ResumeAccepted / ResumeDeclined are called by the panel's own
            // resume prompt; nothing else runs until then.
            return;
        }

        StartFresh();
    }

    /// <summary>
    /// The operator chose to resume a prior run. v1 resume is restart the
    /// ladder: the service re-anchors on CURRENT content, so the unfinished
    /// prior push steps drop out of the transition count on their own.
    /// The prior store rows are left intact for now: the worker's start-time
    /// trim reclaims whatever a crashed or abandoned run left.
    /// </summary>
    public void ResumeAccepted()
    {
        Logger.Instance.Log("[ConfigWizardCoordinator] resume accepted");
        StartFresh();
    }

    /// <summary>
    /// The operator chose to discard and start over: the whole game's prior
    /// sessions go before the fresh run is anchored, so the worker's trim
    /// never has to guess which row is theirs.
    /// </summary>
    public void ResumeDeclined()
    {
        int whId;
        lock (_gate) whId = _game?.whId ?? -1;
        if (whId >= 0)
            ConfigDiscoveryStore.DeleteSessionsFor(whId);
        Logger.Instance.Log("[ConfigWizardCoordinator] resume declined, prior sessions cleared, starting clean");
        StartFresh();
    }

    void StartFresh()
    {
        Game game;
        lock (_gate) game = _game;
        if (game == null) return;

        // The service is built and wired outside the lock. Only the swap into _session is guarded,
        // so no store or watcher work runs while _gate is held.
        var session = new ConfigDiscoveryService(whId: game.whId);
        session.StepBoundaryReached += OnStepBoundaryReached;

        lock (_gate)
        {
            // Every continuation still in flight compares against this counter, so a result from
            // an earlier run that arrives late is dropped instead of being applied to this one.
            _generation++;
            _session = session;
            // Captured ONCE here: the file is read exactly once per run, so
            // deleting it mid-run changes nothing and there is no second read to
            // disagree with.
            _verifyOnly = VerifyModeEnabled;
            // Per-run state is reset in the same critical section that installs the new session,
            // so no reader can see the new session paired with the old counters.
            _retriesThisStep = 0;
            _flushOffered = false;
            _flushOfferedForStep = -1;
            _pendingRegistrySubkey = null;
            _pendingRegistryExport = null;
            _pendingDeferred = null;
        }

        // Startup logged this once. The line does not say whether verify mode
        // is switched on for THIS run, so a coordinator built with the flag
        // present behaved indistinguishably from the default: the ladder
        // offered, no value OSD on profile load, and no coordinator-owned
        // value OSD during the run, with nothing in the log to say which was wrong.
        if (_verifyOnly)
            Logger.Instance.Log($"[{_tag}] VERIFY MODE for whId:{game.whId} '{game.Title}' ('{VerifyFlagPath}' exists): the ladder runs " +
                "in full and NOTHING is written. No commit, no submission, no confidence change");

        try
        {
            var installDir = ResolveInstallDirectory(game);
            // A MicrosoftFallback game started with "Microsoft's" Publisher
            // passes roots.PackageFamilyId in prefix 5 isPackagedApp. One
            // that was saved before publisher capture existed passes null,
            // which the tokenizer treats as Publisher unknown rather than as
            // a write-protected username.
            var packageFamilyId = string.IsNullOrWhiteSpace(game.PackageFamilyId)
                ? null
                : game.PackageFamilyId.Trim();
            Logger.Instance.Log($"[{_tag}] game roots for whId:{game.whId}: install '{installDir ?? "(none)"}' " +
                $"(InstallFolder '{game.InstallFolder ?? "(null)"}'), pfn '{packageFamilyId ?? "(none)"}'");
            session.Start(game.gameId, game.LibrarySource, installDir, packageFamilyId, game.Title, game.Publisher);
            // Taken only after Start has returned. A start that throws leaves the id at its
            // previous value, which the close path treats as "no row" when it is -1.
            lock (_gate) _storeSessionId = session.SessionId;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[{_tag}] session start failed: {ex.Message}");
            lock (_gate) { if (ReferenceEquals(_session, session)) _session = null; }
            try { session.StepBoundaryReached -= OnStepBoundaryReached; session.Dispose(); }
            catch (Exception disposeEx) { Logger.Instance.LogError($"[ConfigWizardCoordinator] start failure dispose: {disposeEx.Message}"); }
            // A start failure still publishes a terminal phase, so the panel never stays in
            // "baseline" waiting on an anchor that will not come.
            Finish("cancelled");
            return;
        }

        // Stay in "baseline" until the service has actually anchored. The
        // transition to "awaiting" is published from inside the anchor callback:
        // the launcher stamps its own `since`, so publishing early showed the
        // player a step 1 that could not yet be pressed.
        Publish("baseline", 0, DefaultTotalSteps);
    }

    static string ResolveInstallDirectory(Game game)
    {
        try
        {
            // CaptureRoots walks DirectoryInfo.Parent out of the grandparent
            // it is handed, watching every folder it reaches. Those roots are
            // the save side's business; only the install folder is watched
            // here. GetDirectoryName of the executable reproduces the exact
            // path CaptureRoots derives, which is the safe way to learn where
            // the walk would have stopped: DirectoryName IS resolved, so no
            // link hop is left to take.
            var folder = game.InstallFolder;
            // This fallback applies only to manually added games with no recorded folder. The
            // executable's directory stands in for the install root. For example,
            // "C:\Games\X\bin\x.exe" gives "C:\Games\X\bin".
            if (string.IsNullOrWhiteSpace(folder)
                && string.Equals(game.LibrarySource, "Manual", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(game.Path))
                folder = Path.GetDirectoryName(game.Path);

            // installDir is wired in as the anchor of a recursive watch that
            // climbs from it one parent up, so its DirectoryInfo.Parent is the
            // folder the walk stops at, and Dispose releases watchers under
            // Path.GetFullPath(installDir). Steam defines Permissions by
            // StateFlags 4, so the root can vanish between scans and leave
            // InstallFolder as lies that
            // predate the launcher. DirectoryName is resolved under an
            // open-ended list of link types (fsutil reparsepoint knows more
            // than seventeen, all native; a WIM mount is another), so the
            // only path safe to hand CaptureRoots and HookInstallDirWatcher
            // is a directory confirmed to exist. Anything dangling goes
            // rather than quietly arming a watch that records nothing.
            //
            // InstallFolder is persisted ground truth, so a game
            // InstallDiscovery already found is not re-resolved every launch.
            // But a Steam row the launcher holds with no resolvable folder
            // gets one from this machine's own tree. App.xaml.cs pins CWD to
            // the app directory, so a relative InstallFolder resolves against
            // that, and nothing rewrites an InstallFolder that already has a
            // value, so every launch guessed again.
            bool existing = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder);
            // These three values exist only so InstallFolderRule can explain its choice. They stay
            // false or null whenever the stored folder already exists.
            bool scannedFrom = false;
            string scanned = null;
            bool scannedExists = false;

            if (!existing)
            {
                // The library scan is consulted only when the stored folder is missing or gone, so
                // a valid stored folder is never second-guessed.
                scanned = GameLibraryOrchestrator.Instance.ScannedInstallFolderOf(game, out scannedFrom);
                scannedExists = !string.IsNullOrWhiteSpace(scanned) && Directory.Exists(scanned);
            }

            var resolved = InstallFolderRule.Choose(
                folder, existing, scannedFrom, scanned, scannedExists, out var decision);
            // A null root is not an error for the session. The run continues without an
            // install-folder watch and is logged so the gap shows up.
            if (resolved == null)
            {
                Logger.Instance.LogError($"[{_tag}] install root for whId:{game.whId} resolves to (none): {decision}. " +
                    "The install folder will not be watched, so a config kept there cannot be found");
                return null;
            }
            if (!existing)
                Logger.Instance.Log($"[{_tag}] install root for whId:{game.whId}: {decision} ('{resolved}')");

            // ResolveLinkTarget returns null for a plain directory, so the chosen path is kept as
            // is. A link is followed to its final target, so the watch is armed on the real
            // folder.
            return Directory.ResolveLinkTarget(resolved, returnFinalTarget: true)?.FullName ?? resolved;
        }
        catch (Exception ex)
        {
            // Every failure maps to "no install root" rather than aborting the session start.
            Logger.Instance.LogError($"[{_tag}] install directory for whId:{game.whId} did not resolve: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The widget's primary button. Closes the in-progress step on a
    /// background thread (never the UI thread, and the watcher
    /// keeps running while the close work happens).
    /// </summary>
    public void MarkStep()
    {
        // The press instant is taken here, on the caller's thread, before any locking. The
        // false-start window is measured from the real click.
        MarkStep(DateTime.UtcNow);
    }

    /// <summary>
    /// Test seam. The press instant is a parameter so the four-part gate is
    /// tested against programmed timestamps, and a null session's whole point
    /// is that the service is never entered.
    /// </summary>
    public void MarkStep(DateTime receivedUtc)
    {
        ConfigDiscoveryService session;
        bool busy;
        DateTime phased;
        // A single snapshot under the lock. Busy, the session and the publish time are judged
        // together, so they cannot disagree with each other.
        lock (_gate) { session = _session; busy = _busy; phased = _phasePublishedUtc; }
        if (session == null)
        {
            Logger.Instance.Log($"[{_tag}] MarkStep ignored, no session (pressed at {receivedUtc.ToLocalTime():HH:mm:ss.fff})");
            return;
        }

        // Publisher and sentence template are never sampled here, so an
        // untranslated string is unreachable rather than just unlikely.
        int atStep = 0, openEventCount = 0;
        // While busy, the service is not queried at all. A close is already running on another
        // thread and its step counters are moving.
        if (!busy)
        {
            atStep = session.CurrentStep;
            openEventCount = session.OpenStepEventCount;
        }
        // An ignored press returns before _busy is set and before the retry counter is touched, so
        // spurious presses cost the player nothing.
        var verdict = StepPressRule.Judge(busy, receivedUtc, phased, atStep, openEventCount, out var why);
        if (verdict != StepPressVerdict.Closed)
        {
            Logger.Instance.Log($"[{_tag}] MarkStep ignored ({verdict}), pressed at {receivedUtc.ToLocalTime():HH:mm:ss.fff} " +
                $"in phase '{CurrentPhase}': {why}. Not counted against the retry budget");
            return;
        }

        // Busy is set before the work is queued, so a second press arriving during the close is
        // judged busy and ignored.
        lock (_gate) _busy = true;
        PublishBusy();

        // Captured on the calling thread, which has to be the UI thread. OnStepClosed is
        // marshalled back through it and touches widget state.
        var dispatcher = Dispatcher.CurrentDispatcher;
        // The service's own idea of when the boundary was genuinely first
        // offered to it, which is what stamps the file's Closed; the launcher's
        // ReadLastClosedStep derives the step from it. The span around the
        // Task.Run continuation collapses into one dispatcher hop and is too
        // small to be worth measuring.
        var started = System.Diagnostics.Stopwatch.StartNew();
        // The close runs on the thread pool so the UI thread never blocks on hashing or teardown.
        _ = Task.Run(() =>
        {
            try { return session.MarkStep(); }
            catch (Exception ex)
            {
                // MarkStep tears the close worker and the watcher down through
                // the dispose chain, which can throw on its own reasons. The
                // background thread must not die silently: the widget is
                // blocked in Busy and nothing else will ever clear it.
                Logger.Instance.LogError($"[ConfigWizardCoordinator] MarkStep threw: {ex.Message}");
                return null;
            }
        }).ContinueWith(t => dispatcher.BeginInvoke((Action)(() => OnStepClosed(session, t.Status == TaskStatus.RanToCompletion ? t.Result : null, started.ElapsedMilliseconds))));
    }

    void OnStepClosed(ConfigDiscoveryService session, StepCloseResult closed, long captureMs)
    {
        bool stillCurrent;
        lock (_gate)
        {
            // Busy is cleared before the stale-session check, so even a dropped result unblocks
            // the widget.
            _busy = false;
            // Identity, not generation. A result for a session that was cancelled, dismissed or
            // replaced is discarded.
            stillCurrent = ReferenceEquals(_session, session);
        }

        if (!stillCurrent)
        {
            Logger.Instance.Log($"[{_tag}] step close finished after {captureMs} ms for a session that is no longer current, result dropped");
            return;
        }

        if (closed == null)
        {
            // The close threw before it could say what happened. The step is
            // NOT counted and nothing is republished: that would restart the
            // window-open catch-up and press the step for the player. The next
            // press (or the resumable offer on a later run) is what moves on.
            RepublishCurrentPhase();
            return;
        }

        Logger.Instance.Log($"[{_tag}] step {closed.StepIndex} boundary captured in {captureMs} ms");

        var stepIndex = closed.StepIndex;

        // Step 0 is the baseline and never counts as a no-change failure.
        if (closed.Outcome == ConfigDiscoveryStepOutcome.NoChangeDetected && stepIndex >= 1)
        {
            // The deferred-change case, first because it costs the player
            // nothing: one offer to flush, instead of the ladder ending here.
            bool offered;
            // The flush is offered at most once per step. A second no-change on the same step
            // falls through to the retry budget.
            lock (_gate) offered = _flushOfferedForStep == stepIndex;
            if (closed.LooksDeferred && !offered)
            {
                lock (_gate) _flushOfferedForStep = stepIndex;
                Logger.Instance.Log($"[{_tag}] step {stepIndex} saw {closed.ObservedEventCount} writes with no candidate movement, " +
                    "offering the flush action rather than a retry");
                Publish("flushstep", stepIndex, DefaultTotalSteps, prevOutcome: "nochange");
                return;
            }

            int retries;
            // With MaxRetriesPerStep at 2, the first and second no-change closes publish "retry"
            // 1/2 and 2/2. The third ends the session.
            lock (_gate) retries = ++_retriesThisStep;
            if (retries <= MaxRetriesPerStep)
            {
                // Two failures read differently here. TRULY zero events is a
                // change that left no footprint the session watcher can see,
                // a known limitation of the approach.
                // Events present but no candidate moving means the game saved
                // through the deferred signature and the flush held nothing:
                // saying "nothing" there told the player the game did not
                // respond when it had, which is exactly the second-chance case.
                var footprint = closed.ObservedEventCount == 0
                    ? "no writes at all"
                    : $"still nothing after the flush ({closed.ObservedEventCount} writes)";
                Logger.Instance.Log($"[{_tag}] step {stepIndex} produced no change, {footprint}, retry {retries}/{MaxRetriesPerStep}");
                Publish("retry", stepIndex, DefaultTotalSteps, prevOutcome: "nochange", retries: retries);
                return;
            }
            Logger.Instance.Log($"[{_tag}] step {stepIndex} exhausted its retries, closing the session");
            CompleteAndClassify();
            return;
        }

        lock (_gate)
        {
            // A step that produced a change resets both the retry budget and the per-step flush
            // offer for the next step.
            _retriesThisStep = 0;
            _flushOfferedForStep = -1;
        }

        // The ladder normally ends on the anchor returning to baseline, which
        // arrives as NoChangeDetected rather than a change. The flush question
        // is asked there too, and only there: offering it after every step just
        // because a verdict is coming would add a press to runs that already
        // worked, for no benefit.
        var afterClose = session.CurrentStep;
        // CurrentStep past DefaultTotalSteps means the last boundary has closed. With 4 steps,
        // that is CurrentStep 5.
        if (afterClose > DefaultTotalSteps)
        {
            // Two doors into the flush, on different game classes (2026-10-08
            // v2.1.0 → v2.1.1, the ExileScheduler real run). "deferred" is
            // Roblox exactly: it RENAMES the pending .pbd to the target, so the
            // session watcher sees it. "probe" is Steam Signet-4a: it WRITES
            // the file in place with no rename, so the watcher sees nothing
            // after the line, never sets _seenDeferred, and this run closed
            // NOCONFIDENCE with the catch-up flush never offered at all.
            if (!_flushOffered && ShouldAskForFlush(session, out var why, out var probe))
            {
                // Set before the boundary is marked, so the session-wide flush is only ever
                // offered once per run.
                _flushOffered = true;
                session.MarkFlushBoundary();
                Logger.Instance.Log($"[{_tag}] entering the flush step: {why}");
                Publish("flushstep", DefaultTotalSteps, DefaultTotalSteps, prevOutcome: probe ? "probe" : "");
                return;
            }
            CompleteAndClassify();
            return;
        }

        // The step that closes while in "flushstep" is the flush itself, so classification follows
        // straight away with no further step.
        if (_flushOffered && CurrentPhase == "flushstep")
        {
            Logger.Instance.Log($"[{_tag}] flush step closed, classifying against it");
            CompleteAndClassify();
            return;
        }

        // "ok" only when this close injected a change. Any other outcome clears the
        // previous-outcome marker.
        Publish("awaiting", afterClose, DefaultTotalSteps,
            prevOutcome: closed.Outcome == ConfigDiscoveryStepOutcome.ChangeInjected ? "ok" : "");
    }

    /// <summary>
    /// The widget is closing or the wizard was cancelled outright. No
    /// classification runs, no registry data is collected, and nothing is
    /// committed. The session itself is simply stopped.
    /// </summary>
    public void Cancel()
    {
        ConfigDiscoveryService session;
        lock (_gate)
        {
            session = _session;
            _session = null;
            // Bumped even when no session exists, so a Finish continuation already queued for this
            // game is dropped.
            _generation++; // invalidates a verdict continuation still in flight
        }
        if (session != null)
        {
            // Unhooked before disposal, so a boundary raised during teardown does not reach this
            // coordinator.
            try { session.StepBoundaryReached -= OnStepBoundaryReached; session.Dispose(); }
            catch (Exception ex) { Logger.Instance.LogError($"[ConfigWizardCoordinator] Cancel dispose: {ex.Message}"); }
        }
        Logger.Instance.Log($"[{_tag}] session cancelled by the operator");
        // The store row goes before the terminal phase is published, so a panel reopened on
        // "cancelled" finds no resumable session.
        ClearPersistedSession("cancelled");
        Finish("cancelled");
    }

    /// <summary>
    /// The game exited while the wizard was still running. GameMonitor has
    /// already taken the session for its own exit path by the time this is
    /// called and has torn the watcher down, so the coordinator just lets go
    /// rather than trying to finish.
    /// </summary>
    public void OnGameExited()
    {
        lock (_gate)
        {
            // A cheap early exit. No session means there is nothing to let go of and no phase to
            // clear.
            if (_session == null) return;
        }
        Logger.Instance.Log($"[{_tag}] game exited mid session, leaving it resumable");
        // The handle is taken under the lock again, because Cancel or Dismiss may have cleared it
        // since the check above.
        ConfigDiscoveryService orphan;
        lock (_gate)
        {
            orphan = _session;
            _session = null;
        }
        try
        {
            if (orphan != null)
            {
                orphan.StepBoundaryReached -= OnStepBoundaryReached;
                orphan.Dispose();
            }
        }
        catch (Exception ex) { Logger.Instance.LogError($"[ConfigWizardCoordinator] OnGameExited dispose: {ex.Message}"); }
        // The persisted row is deliberately kept, unlike Cancel, so the next launch of this game
        // gets the resume offer.
        Finish("");
    }

    /// <summary>
    /// How many steps the ladder has before the session is classified.
    /// </summary>
    public const int DefaultTotalSteps = 4;

    /// <summary>
    /// The ladder had too few graded transitions to classify anything.
    /// Reported as a run to repeat, not as evidence that the game is
    /// unsupported.
    /// </summary>
    public const string ShortLadderOutcome = "shortladder";

    /// <summary>
    /// A session closed, but its candidates were real and could not be
    /// verified. The operator is told those writes were seen, so the ending
    /// no longer reads identically to one that changed nothing.
    /// </summary>
    public const string UnverifiableOutcome = "unverifiable";

    /// <summary>
    /// Prefix of the outcome a verify-mode run ends with.
    /// </summary>
    public const string VerifyOutcomePrefix = "verify:";

    /// <summary>
    /// CommitResult's answer when the config was found but its path is not
    /// shareable, so nothing was saved.
    /// </summary>
    const int CommitNotShareable = -2;

    /// <summary>
    /// How many identical steps to re-run before giving up on one. Two, not
    /// one: a first press that simply missed the window must not end the run.
    /// </summary>
    public const int MaxRetriesPerStep = 2;

    /// <summary>
    /// One pass only, never a loop: the flush writes immediately, and a game
    /// that does not respond to it after one window is not going to respond to
    /// a fifth.
    /// </summary>
    bool ShouldAskForFlush(ConfigDiscoveryService session, out string why, out bool probe)
    {
        why = "";
        probe = false;
        // No Synthesize call: that is called repeatedly (OnClose, the sweep tick)
        // and its no-op write was going to bump resolve_fingerprint.
        ConfigDiscoveryResult live;
        try
        {
            live = session.Peek();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] Peek threw, classifying normally: {ex.Message}");
            return false;
        }

        if (!live.HasBaseline)
        {
            // Without a baseline nothing deferred can be told apart from the
            // state the game started with, so a flush step would only waste
            // the operator's presses.
            Logger.Instance.Log($"[{_tag}] no flush step: this session has no baseline, so deferred writes could not be detected");
            return false;
        }

        var strongest = live.Candidates.FirstOrDefault();
        if (strongest == null) return false;

        // Only a candidate that passed every gate but still never matched the
        // anchor is the deferred-commit signature the flush step exists to
        // catch.
        if (strongest.Score != live.FullScore)
        {
            why = "";
            return false;
        }

        // A candidate that matched the anchor never scored the ladder, so a
        // flush changes nothing about the verdict.
        if (strongest.AnchorMatched)
            return false;

        // Everything that traces to something the launcher is actively
        // transplanting gets through here: a game data directory under
        // MyGames or Documents, and the provisioning stub TeApa forces
        // Evercade to re-establish at launch, in either sharing location.
        if (!CandidateEligibility.MayProbeFlush(strongest, out var probeWhy))
        {
            Logger.Instance.Log($"[{_tag}] no flush step for '{strongest.Display}': {probeWhy}");
            return false;
        }

        // Deferred writes are a different situation than a file that simply
        // hasn't moved yet: the write did not land inside a launch window at
        // all. "Not yet moved" gets a second chance at the anchor on a later
        // run; "deferred" was flushed at the wrong moment, so another
        // anchor window is the ONLY way to catch it - the catch-up flush can
        // never expose a deferred write to this detector (initial-scan seed,
        // observed Roblox 2026-10-08, 1.11.0.364).
        probe = !strongest.DeferredWrites;
        var reason = probe
            ? $"'{strongest.Display}' scored {strongest.Score}/{live.FullScore}, no anchor match, probing whether the value arrives one boundary late"
            : $"'{strongest.Display}' scored {strongest.Score}/{live.FullScore}, no anchor match, " +
              $"writes deferred via the {strongest.DeferredSignature ?? "unknown"} signature";
        why = reason;
        return true;
    }

    void CompleteAndClassify()
    {
        ConfigDiscoveryService session;
        int generation;
        lock (_gate)
        {
            session = _session;
            // Cleared before any work is queued. From this point a MarkStep press finds no session
            // and is ignored.
            _session = null; // Finish() owns it from here
            // The generation is captured now. A Cancel or Dismiss after this point bumps it and
            // turns the verdict into a no-op.
            generation = _generation;
        }
        if (session == null) return;

        // Published before the background work is queued, so the player sees the computing state
        // during a slow classification.
        Publish("computing", DefaultTotalSteps, DefaultTotalSteps);

        var dispatcher = Dispatcher.CurrentDispatcher;
        var started = System.Diagnostics.Stopwatch.StartNew();
        // Register collection and verdict build, off the UI thread all the way
        // down. The continuation is the
        // dispatcher return path; the close worker drains BEFORE Finish builds
        // the verdict, so every line the verdict is built from is already a
        // frozen copy rather than a view of a still-growing buffer.
        _ = Task.Run(() =>
        {
            // The session is disposed in finally, whether Finish returned, threw or returned null.
            // Nothing else holds it after line 724.
            try { return session.Finish(); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[ConfigWizardCoordinator] Finish threw: {ex.Message}");
                return null;
            }
            finally
            {
                try { session.StepBoundaryReached -= OnStepBoundaryReached; session.Dispose(); }
                catch { /* already disposed by the close worker */ }
            }
        }).ContinueWith(t => dispatcher.BeginInvoke((Action)(() => OnSessionFinished(
            t.Status == TaskStatus.RanToCompletion ? t.Result : null, generation, started.ElapsedMilliseconds))));
    }

    void OnSessionFinished(ConfigDiscoveryResult finished, int generation, long finishMs)
    {
        bool stillCurrent;
        // A generation mismatch means the operator ended this run while it was being classified.
        // Nothing is committed or published.
        lock (_gate) stillCurrent = generation == _generation;
        if (!stillCurrent)
        {
            Logger.Instance.Log($"[{_tag}] classification finished after {finishMs} ms for a session the operator already ended, " +
                $"result dropped ({finished?.Classification.ToString() ?? "no result"}), nothing committed");
            return;
        }

        if (finished == null)
        {
            // A Finish that threw ends as cancelled, never as a no-candidate verdict.
            Finish("cancelled");
            return;
        }
        var result = finished;

        Logger.Instance.Log($"[{_tag}] session {result.SessionId} closed and classified in {finishMs} ms");

        bool verify;
        lock (_gate) verify = _verifyOnly;
        // Verify runs leave before any commit, consent or store write below.
        if (verify)
        {
            FinishVerification(result);
            return;
        }

        var winner = result.Winner;
        var isRegistry = winner != null && winner.Kind == ConfigCandidateKind.RegistryValue;
        var phase = result.Classification switch
        {
            ConfigDiscoveryClassification.Verified => "done:verified",
            ConfigDiscoveryClassification.Probable => "done:probable",
            ConfigDiscoveryClassification.Ambiguous => "done:ambiguous",
            _ => "done:nocandidate"
        };

        // Defense in depth: every path below trusts winner.Path as a literal
        // file path. A winner that is not an absolute existing file must never
        // reach commit or submit, whatever an earlier gate may have failed to
        // check. MayCommit refusing to downgrade to NoCandidate, because the
        // verified classification must stay auditable even when the commit is
        // refused (ConfigResolutionRules.cs).
        var refusedUncommittable = false;
        // Only the two committable phases are re-checked. Ambiguous and no-candidate outcomes
        // never reach a commit.
        if (result.Winner is { } committedWinner && phase is "done:verified" or "done:probable")
        {
            if (!CandidateEligibility.MayCommit(result.Classification, committedWinner, out var mayCommitWhy))
            {
                Logger.Instance.LogError($"[{_tag}] session {result.SessionId} " +
                    $"{result.Classification} for '{committedWinner.Display}' " +
                    $"is not committable: {mayCommitWhy}. " +
                    "Ending as NoCandidate, nothing is committed or submitted");
                // isRegistry is cleared as well, so a refused registry winner cannot go on to ask
                // for consent.
                phase = "done:nocandidate";
                isRegistry = false;
                refusedUncommittable = true;
            }
        }

        // Registry findings never commit automatically. Present them for the
        // operator's consent first.
        if (isRegistry && (phase is "done:verified" or "done:probable"))
        {
            // Records confidence and stashes the pending subkey the consent step reads.
            CommitResult(result, phase);
            phase = TryBeginRegistryConsent() ? "regconsent" : "done:notsubmitted";
        }

        if (result.BufferOverflowed)
            Logger.Instance.LogError($"[{_tag}] session {result.SessionId} saw a watcher buffer overflow");

        Logger.Instance.Log($"[{_tag}] session {result.SessionId} finished: {result.Classification} " +
            $"winner:'{result.Winner?.Display ?? "none"}' overflow:{result.BufferOverflowed}");

        LogTokenization(result);

        // CommitResult returns 1 on a commit, -1 for nothing committed, and CommitNotShareable
        // (-2) for found but not saveable.
        var commit = CommitResult(result, phase);
        var notShareable = commit == CommitNotShareable;
        if (notShareable)
        {
            phase = "done:notsubmitted";
            // -2 is collapsed to -1 before it is published, so Shareable only ever carries -1, 0
            // or 1.
            commit = -1;
        }
        else
            RecordDeferredWriteFlag(result);

        // Terminal either way: a classified-but-uncommitted verdict cannot be
        // resumed into a different answer, so the row goes.
        ClearPersistedSession(phase);

        // The flag means the ladder could not be graded at all, and no other
        // situation produces a no-candidate result that early.
        var shortLadder = result.LadderTooShort && phase == "done:nocandidate";
        if (shortLadder)
            Logger.Instance.Log($"[{_tag}] session {result.SessionId} ladder too short: {result.FullScore} graded " +
                $"transition(s), {DefaultTotalSteps - 1} needed. Reported as a run to repeat, " +
                "not as an unsupported game");

        // Candidates but none verified is "try again", not "silence". Either
        // cause, the candidates were real and could not be verified, so
        // neither may read as the game being unsupported.
        var unverifiable = !shortLadder && phase == "done:nocandidate" && (result.FoundButUnverifiable || refusedUncommittable);
        if (unverifiable)
            Logger.Instance.Log($"[{_tag}] session {result.SessionId} found candidates but none could be verified " +
                $"({result.Disqualified.Count} disqualified). Reported as such, not as nothing having changed");

        // Only one reason is reported, checked in this order: short ladder, then unverifiable,
        // then not saved.
        FinishWithShareability(phase, commit, shortLadder ? ShortLadderOutcome
            : unverifiable ? UnverifiableOutcome
            : notShareable ? NotSavedOutcome
            : "");
    }

    /// <summary>
    /// Stashes the preview and tells the panel there is something to consent
    /// to. Returns false when there is nothing worth offering, which sends the
    /// wizard to done:notsubmitted without involving the operator at all.
    /// </summary>
    bool TryBeginRegistryConsent()
    {
        string subkey;
        lock (_gate) subkey = _pendingRegistrySubkey;
        // No subkey stashed means there is nothing for the operator to approve, and the caller
        // ends at done:notsubmitted.
        if (string.IsNullOrWhiteSpace(subkey)) return false;
        var export = ConfigSubmission.ExportRegistrySubkey(subkey);
        if (string.IsNullOrWhiteSpace(export))
        {
            Logger.Instance.LogError($"[{_tag}] export of '{subkey}' produced nothing, nothing will be submitted");
            return false;
        }
        // A preview that could not be written stops the consent flow. The operator is never asked
        // about data they cannot see.
        if (!ConfigSubmission.WritePreview(export)) return false;

        // Only a clean export is stashed for submission: a truncated one must
        // not be what the operator is shown or consents to send.
        lock (_gate) _pendingRegistryExport = export;
        return true;
    }

    /// <summary>
    /// The operator agreed: send what was shown, delete the preview, and only
    /// then report Pending. Called by the panel's Send button.
    /// </summary>
    public void ConsentAccepted()
    {
        int whId;
        string subkey, export;
        bool? deferred;
        lock (_gate)
        {
            subkey = _pendingRegistrySubkey;
            export = _pendingRegistryExport;
            deferred = _pendingDeferred;
            whId = _game?.whId ?? -1;
            // Cleared inside the same lock as the read, so a double press on Send submits only
            // once. The second press finds nothing pending.
            _pendingRegistrySubkey = null;
            _pendingRegistryExport = null;
        }
        // The preview goes whether or not anything is sent.
        ConfigSubmission.DeletePreview();
        if (whId < 0 || string.IsNullOrWhiteSpace(subkey) || string.IsNullOrWhiteSpace(export))
        {
            Logger.Instance.LogError($"[{_tag}] consent accepted but nothing was pending, submitting nothing");
            Finish("done:notsubmitted");
            return;
        }
        Logger.Instance.Log($"[{_tag}] consent given for '{subkey}', submitting {export.Length} chars");
        // Fire and forget. The phase becomes done:pending without waiting, and delivery is left to
        // ConfigSubmission.
        _ = Task.Run(() => ConfigSubmission.SubmitRegistryAsync(whId, subkey, export, deferred));
        Finish("done:pending");
    }

    /// <summary>
    /// The operator declined. Nothing is submitted and the preview is deleted,
    /// so a file left on disk by an improbable mid-run crash holds nothing
    /// worth finding later.
    /// </summary>
    public void ConsentDeclined()
    {
        lock (_gate)
        {
            _pendingRegistrySubkey = null;
            _pendingRegistryExport = null;
        }
        ConfigSubmission.DeletePreview();
        Logger.Instance.Log($"[{_tag}] consent declined, nothing submitted");
        // The run ends as done:notsubmitted, the same phase an empty consent reaches.
        Finish("done:notsubmitted");
    }

    /// <summary>
    /// Takes the winner's resolved path, hands it to the launcher's
    /// existing tokenizer (PathTokenizer.Tokenize, shared with the save-path
    /// pipeline), and records both the
    /// original operator form and the tokenized form where it cleanly replaced
    /// the differing segment, rather than the raw resolved path.
    /// </summary>
    int CommitResult(ConfigDiscoveryResult result, string phase)
    {
        // Anything other than verified or probable, including regconsent and done:notsubmitted,
        // commits nothing.
        if (phase != "done:verified" && phase != "done:probable")
        {
            Logger.Instance.Log($"[{_tag}] nothing committed: classification {result.Classification}");
            return -1;
        }

        var winner = result.Winner;
        if (winner == null)
        {
            Logger.Instance.LogError($"[{_tag}] {result.Classification} with no winner, nothing to commit");
            return -1;
        }

        // An absolute existing file and nothing else. The tokenized form and
        // the operator's literal file_path are one value, so a relative or
        // missing winner must not reach either: every row the worker committed
        // before this guard cannot be matched back up, and the sweep re-scans
        // its opaque file_path on every run until its file turns up.
        if (!CandidateEligibility.MayCommit(result.Classification, winner, out var commitRefusedWhy))
        {
            Logger.Instance.LogError($"[{_tag}] REFUSING to commit '{winner.Display}' as {result.Classification}: " +
                                     commitRefusedWhy);
            return -1;
        }

        Game game;
        lock (_gate) game = _game;
        if (game == null)
        {
            Logger.Instance.LogError($"[{_tag}] no game on the coordinator, cannot commit");
            return -1;
        }

        // The string stored in the confidence column. Probable is recorded as itself, not raised
        // to Verified.
        var confidence = phase == "done:verified" ? "Verified" : "Probable";

        // Registry-value winners mean the game doesn't use a config file
        // OnBootstrapMapping can discover for it at all: CommitDiscoveryResult
        // would reject this path ("is not a file") and no AutoPilot_Plus
        // mapping would ever be written. Confidence is recorded, but
        // compatibility is not claimed: nothing may be sent until the
        // operator has been shown the exact keys under consideration and
        // agreed to sending them.
        if (winner.Kind == ConfigCandidateKind.RegistryValue)
        {
            // Only confidence is written for a registry winner. AutoPilot_Plus and the config path
            // are left as they were.
            ConfigDiscoveryStore.SetDiscoveryConfidence(game.whId, confidence);
            Logger.Instance.Log($"[{_tag}] registry discovery on '{winner.Path}': confidence recorded, " +
                $"compatibility NOT claimed, awaiting operator approval of the keys");
            lock (_gate)
            {
                _pendingRegistrySubkey = winner.Path;
                // Three-valued, and the third value matters. true: a candidate
                // in this very run moved only when its writes were flushed.
                // false: no deferred anywhere in the run. null: the run had no
                // baseline at all, so nothing was measured.
                // Reading null as false made a baseline-less silent run look
                // like a normal one in the submitted data.
                _pendingDeferred = result.Candidates.Any(c => c.DeferredWrites) ? true
                    : (!result.HasBaseline ? (bool?)null : false);
            }
            // -1, so the caller does not treat a registry finding as committed.
            return -1;
        }

        // Commit-time rule, not a launcher-restart one.
        // The session can end with no anchor match at all and still commit an
        // absolute path; the watch roots then keep whatever Prefix 0 | 1 gave
        // them that run and the filter rejects every write on a machine with a
        // different username.
        if (!TryResolveCommitPath(winner, game, out var path, out var shareable))
            return -1;

        // An extension outside the four forms the server's
        // api.helpers.php::configFileExtensionViolation() allows (ini, toml,
        // cfg, json) never reaches the config_path column, regardless of how
        // well this run found it.
        if (!ConfigSubmission.IsExtensionAllowed(path))
        {
            Logger.Instance.LogError($"[{_tag}] REFUSING to commit, extension not on the allowlist: '{path}'");
            return -1;
        }

        // A path that only resolves on this device is neither saved nor sent.
        if (!shareable)
        {
            Logger.Instance.Log($"[{_tag}] NOT SAVED whId:{game.whId} '{game.Title}': the config file was found ({result.Classification}) " +
                "but its path only resolves on this device. No commit, no AutoPilot_Plus, no submission; the game row is untouched");
            // A sentinel distinct from -1, so the caller can report "found but not saved" rather
            // than "nothing found".
            return CommitNotShareable;
        }

        // Bootstrap branch logging.
        var existing = ConfigDiscoveryStore.ReadExistingMapping(game.whId);
        if (existing != null)
        {
            // Only logged. An existing mapping is overwritten rather than blocking the commit.
            if (existing.AutoPilotPlus == 1 || !string.IsNullOrEmpty(existing.DisplayConfigPath))
            {
                Logger.Instance.Log($"[{_tag}] overwriting existing mapping for whId {game.whId}: " +
                    $"AutoPilot_Plus was {existing.AutoPilotPlus}, " +
                    $"DisplayConfigPath was '{existing.DisplayConfigPath ?? "(null)"}', " +
                    $"confidence was '{existing.Confidence ?? "(null)"}'");
            }
        }

        // The store commit comes before the live refresh. Live objects are only changed once the
        // row is on disk.
        if (!ConfigDiscoveryStore.CommitDiscoveryResult(game.whId, path, confidence, shareable))
            return -1;

        RefreshLiveState(game, path, shareable);

        // The same tri-state rule as the registry path, computed separately for the submission.
        var deferred = result.Candidates.Any(c => c.DeferredWrites) ? (bool?)true
            : !result.HasBaseline ? (bool?)null
            : false;
        var whId = game.whId;
        // Locals are copied for the closure, so the background submission does not read fields
        // that a later run may change.
        var submitPath = path;
        // The revert after a rejection goes back through the dispatcher the
        // commit ran on, never from the ThreadPool continuation.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _ = Task.Run(async () =>
        {
            SubmissionOutcome rejection;
            try
            {
                rejection = await ConfigSubmission.SubmitPathAsync(whId, submitPath, deferred);
            }
            catch (System.Exception ex)
            {
                // A submission that threw leaves the local commit in place. Only an explicit
                // server refusal undoes it.
                Logger.Instance.LogError($"[{_tag}] submission for whId:{whId} threw, treated as not delivered: {ex.Message}");
                return;
            }

            // The server can refuse a path the client validated locally, because
            // the two implementations of the path rules have diverged once and
            // both cases look the same from here. The return value says WHICH
            // refusal it was, because the two mean opposite things for the
            // local tree.
            if (WizardReportRules.UndoesCommit(rejection))
                RevertRejectedCommit(game, submitPath, dispatcher, rejection);
        });
        // Returned as soon as the local commit succeeds. The server's verdict arrives later and
        // may still revert it.
        return 1;
    }

    /// <summary>
    /// Undoes the local half of a commit the server refused: the stored
    /// mapping, the live game objects and the runtime profile go back to not
    /// compatible.
    /// </summary>
    void RevertRejectedCommit(Game game, string rejectedPath, Dispatcher dispatcher, SubmissionOutcome outcome)
    {
        if (outcome == SubmissionOutcome.Superseded)
            Logger.Instance.Log($"[{_tag}] submission superseded for whId:{game.whId} '{game.Title}' (409): the server already holds a " +
                $"wildcard path for this game and keeps it over the literal one this client sent. Nothing is wrong with either side. " +
                $"Undoing the local commit: the game is not compatible for this client, which cannot use the server's path");
        else
            Logger.Instance.LogError($"[{_tag}] DEFECT: the server REJECTED the config path for whId:{game.whId} '{game.Title}' ('{rejectedPath}') " +
                "with a 400, after this client validated it with its own rules. The client and server implementations of the path rules have DIVERGED " +
                "(PathWildcard / PathTokenizer here, configPathViolation in api.helpers.php there). " +
                "Undoing the local commit: the game goes back to not compatible");

        // The store revert runs on the calling pool thread. The live objects below are changed
        // only through the UI dispatcher.
        ConfigDiscoveryStore.RevertDiscoveryResult(game.whId);

        dispatcher.BeginInvoke((Action)(() =>
        {
            try
            {
                game.AutoPilot_Plus = 0;
                game.DisplayConfigPath = "";
                var current = GameMonitor.Instance.CurrentGame;
                // The monitor's current game is touched only when it is the same whId, so a game
                // launched since the commit keeps its own state.
                if (current != null && current.whId == game.whId)
                {
                    current.AutoPilot_Plus = 0;
                    current.DisplayConfigPath = "";
                    BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.MutateRuntime(rt =>
                    {
                        rt.gameData.SmartProfilesReady = false;
                        rt.gameData.SmartProfilesPath = "";
                    });
                    _reloadWidget?.Invoke();
                }
                Logger.Instance.Log($"[{_tag}] live state reverted for whId:{game.whId} after the rejection");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigWizardCoordinator] live state could not be reverted after the rejection, a restart will: {ex.Message}");
            }
        }));
    }

    /// <summary>
    /// The user identifiers SybeTix knows about, for the tokenizer's EXACT
    /// match. Two cheap reads, no network and no service: the signed-in
    /// account identifier, and every directory under Steam's userdata. Read
    /// once per resolution, never per path segment.
    /// </summary>
    static IReadOnlyList<string> CollectKnownUserIdentifiers()
    {
        try
        {
            string signedIn = null;
            try { signedIn = App.Session?.SteamId64; }
            catch { /* no session yet */ }

            var ids = new List<string>();
            try
            {
                // Forward slashes are normalized so Path.Combine produces a uniform Windows path.
                var steamDir = SteamClientState.SteamPath()?.Replace('/', '\\');
                if (!string.IsNullOrWhiteSpace(steamDir))
                {
                    var users = Path.Combine(steamDir, "userdata");
                    if (Directory.Exists(users))
                        ids.AddRange(Directory.EnumerateDirectories(users).Select(d => Path.GetFileName(d) ?? string.Empty));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[ConfigWizardCoordinator] Steam userdata could not be read for the known identifiers: {ex.Message}");
            }

            // Built even when both reads failed. The process user name is always present.
            var known = KnownUserIdentifiers.Build(Environment.UserName, signedIn, ids);
            Logger.Instance.Log($"[{_tag}] {known.Count} known user identifier(s) given to the tokenizer for exact matching");
            return known;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] known identifiers unavailable, the shape rule alone applies: {ex.Message}");
            // An empty list does not disable tokenizing. Only the exact-match rule loses its
            // input.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A wizard event that names exactly one win32 segment and says why.
    /// These are fire-and-forget like every other telemetry POST: a failed
    /// send is logged and queued, never turned into a wizard phase, and
    /// never allowed to change a commit decision.
    /// </summary>
    static void SendWizardEvent(string eventName, int whId, string code, string detail)
    {
        Logger.Instance.Log($"[{_tag}] event {eventName} whId:{whId} code:{code} detail:'{detail}'");
        // Fire and forget, but not a FIRE-ONCE: a failed send is queued for
        // the next launch instead of lost.
        _ = Task.Run(async () =>
        {
            var sent = false;
            try
            {
                sent = await SybeTixWebAPI.SendEventAsync(eventName, whId, code, detail);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] event {eventName} threw: {ex.Message}");
            }
            // A delivered event returns here. Only an undelivered or thrown send reaches the
            // queue.
            if (sent) return;
            try
            {
                SybeTix.Data.DatabaseHelper.InsertPendingEvent(eventName, whId, code, detail, App.AppVersion);
                Logger.Instance.Log($"[{_tag}] event {eventName} for whId:{whId} not delivered, queued for the next launch");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] event {eventName} for whId:{whId} could not be queued and is LOST: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Verify mode's terminal path: nothing is committed, nothing is
    /// submitted, and the line that comes out is the one the request asked for.
    /// </summary>
    void FinishVerification(ConfigDiscoveryResult result)
    {
        Game game;
        lock (_gate) game = _game;

        string resolved = null;
        bool shareable = false;
        var winner = result.Winner;
        // Same committability gate CommitResult uses.
        var verified = winner != null && CandidateEligibility.MayCommit(result.Classification, winner, out _);
        // Resolution runs only for a winner that a real commit would also accept, so the verify
        // line reflects what a normal run would store.
        if (game != null && winner != null && verified)
        {
            if (winner.Kind == ConfigCandidateKind.RegistryValue)
                resolved = winner.Path;
            else if (TryResolveCommitPath(winner, game, out var p, out shareable, verifyOnly: true))
                resolved = p;
        }

        // What the stored row expands to, the same read the widget's own
        // comparison makes, so what the log says here is what the OSD said.
        ConfigDiscoveryStore.ExistingMapping stored = null;
        string storedExpanded = null;
        if (game != null)
        {
            try
            {
                stored = ConfigDiscoveryStore.ReadExistingMapping(game.whId);
                if (ConfigVerifyRule.HasValue(stored?.DisplayConfigPath))
                {
                    long appId = 0;
                    // TryParse already yields 0 on failure. The assignment keeps a non-numeric
                    // Steam gameId from carrying anything else.
                    if (game.LibrarySource == "Steam" && !long.TryParse(game.gameId, out appId))
                        appId = 0;
                    storedExpanded = BRITEZA.PlatformControl.AutoPilot.AutoPilotPlusManager
                        .ResolveConfigFile(stored.DisplayConfigPath, appId, "verify").Path;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[ConfigWizardCoordinator] VERIFY could not read the stored mapping: {ex.Message}");
            }
        }

        var outcome = ConfigVerifyRule.Compare(
            stored?.DisplayConfigPath, storedExpanded, resolved, result.Winner?.Path);

        Logger.Instance.Log($"[{_tag}] VERIFY RESULT whId:{game?.whId ?? -1} '{game?.Title ?? "?"}': {outcome}. " +
            $"Run: {result.Classification}, winner '{result.Winner?.Display ?? "none"}', resolved to '{resolved ?? "(nothing)"}' " +
            $"shareable:{(resolved == null ? "n/a" : shareable.ToString())}" +
            ((resolved != null && !shareable && winner != null && winner.Kind == ConfigCandidateKind.File)
                ? " (a normal run would SAVE NOTHING: not shareable)" : "") + ". " +
            $"Stored: '{stored?.DisplayConfigPath ?? "(none)"}' (expands to '{storedExpanded ?? "n/a"}'), " +
            $"confidence '{stored?.Confidence ?? "(none)"}', AutoPilot_Plus {stored?.AutoPilotPlus.ToString() ?? "?"}. " +
            "Nothing was committed, submitted or changed");

        // The ladder has too few steps to grade anything above. Say THAT, not
        // "couldn't be pinpointed": it is advice (repeat the run), not an
        // outcome on the same footing as the comparison.
        if (result.LadderTooShort)
        {
            Logger.Instance.Log($"[{_tag}] VERIFY the ladder was too short to grade ({result.FullScore} transition(s)); repeat the run");
        }
        else if (result.FoundButUnverifiable)
        {
            Logger.Instance.Log($"[{_tag}] VERIFY candidates were found but none could be verified ({result.Disqualified.Count} disqualified)");
        }

        ClearPersistedSession("verify");
        // Verify ends in the "cancelled" phase. The verify: prefix in the outcome is what PushOsd
        // keys its comparison text on.
        FinishWithShareability("cancelled", -1, $"verify:{outcome.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// The same resolution CommitResult runs, exposed so verify can read the
    /// value a real commit would produce now. Same token refusals, same event.
    /// </summary>
    bool TryResolveCommitPath(ConfigCandidate winner, Game game, out string path, out bool shareable,
        bool verifyOnly = false)
    {
        path = string.Empty;
        shareable = false;
        // Only a Steam game carries an AppID the tokenizer can wildcard; every
        // other source stays at 0 and only the username shape run applies.
        long appId = 0;
        // Only Steam games pass an AppID. For example, gameId "570" gives 570, while a non-Steam
        // source or a non-numeric id gives 0.
        if (game.LibrarySource == "Steam" && !long.TryParse(game.gameId, out appId))
            appId = 0;

        BRITEZA.PlatformControl.AutoPilot.PathTokenizeResult tokenResult;
        try
        {
            tokenResult = BRITEZA.PlatformControl.AutoPilot.AutoPilotPlusManager.TokenizePath(
                winner.Path, appId, CollectKnownUserIdentifiers());

            // A NeedsReview with flagged identifier segments gets wildcards
            // placed over those segments; a successful placement replaces the
            // result that is resolved below.
            if (tokenResult.Status == BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.NeedsReview
                && tokenResult.FlaggedSegments.Count > 0)
            {
                var flagged = tokenResult.FlaggedSegments;
                var segmentCount = tokenResult.SegmentCount;
                // Flagged segments and the segment count are kept before placement, because the
                // event describes the segments that were replaced.
                var placed = BRITEZA.PlatformControl.AutoPilot.AutoPilotPlusManager.PlaceWildcards(tokenResult, appId);
                if (placed.IsSuccess)
                {
                    WizardReportRules.DescribeSegments(
                        flagged.Select(f => (f.Position, f.ShapeClass)).ToList(), segmentCount,
                        out var codes, out var detail);
                    Logger.Instance.Log($"[{_tag}] WILDCARD PLACED whId:{game.whId} '{game.Title}': {flagged.Count} identifier segment(s) " +
                        $"replaced ({detail}), token form '{placed.TokenPath}'" +
                        (verifyOnly ? " (verification run, nothing is stored or sent)" : ""));
                    if (!verifyOnly)
                        SendWizardEvent("zd:cfgwizard:wildcard", game.whId, codes, detail);
                }
                // Replaced even when placement failed. The failed result's status then decides the
                // switch below.
                tokenResult = placed;
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] tokenizer threw, so the path is not shareable and will not be saved: {ex.Message}");
            if (!verifyOnly)
                SendWizardEvent("zd:cfgwizard:needs_review", game.whId, "tokenizer_error", "count=0");
            // Not shareable: reports as before, never saves.
            path = winner.Path;
            // True with shareable false. The caller gets a path to report but refuses to save it.
            return true;
        }

        switch (tokenResult.Status)
        {
            case BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.Success:
                path = tokenResult.TokenPath;
                shareable = true;
                // Only this branch sets shareable. Every other return leaves it false.
                return true;

            case BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.NeedsReview:
                // The operator's absolute path, marked not shareable, and
                // reported as its own outcome rather than pretending the
                // game passed.
                path = winner.Path;
                if (tokenResult.FlaggedSegment != null)
                    Logger.Instance.Log($"[{_tag}] NEEDS REVIEW whId:{game.whId} '{game.Title}': segment {tokenResult.FlaggedSegmentPosition} " +
                        $"'{tokenResult.FlaggedSegment}' looks like a per-user identifier. Withheld token form " +
                        $"'{tokenResult.WithheldTokenPath}', " + (verifyOnly ? "a normal run would save nothing" : "nothing is saved or submitted"));
                else
                    Logger.Instance.Log($"[{_tag}] not shareable, nothing is saved: {tokenResult.Reason}");
                if (!verifyOnly)
                {
                    WizardReportRules.DescribeSegments(
                        tokenResult.FlaggedSegments.Select(f => (f.Position, f.ShapeClass)).ToList(),
                        tokenResult.SegmentCount, out var reviewCodes, out var reviewDetail);
                    SendWizardEvent("zd:cfgwizard:needs_review", game.whId, reviewCodes, reviewDetail);
                }
                // The literal path is returned so verify can show it. Shareable stays false, so
                // CommitResult saves nothing.
                return true;

            default:
                // RoundTripFailed. This is a tokenizer defect, not a per-user
                // finding: the normalizer turned a token into something that
                // did not expand back, so the token form is not committed. Log
                // loudly so the field can report it; the path is returned as
                // not shareable.
                Logger.Instance.LogError($"[{_tag}] TOKENIZER BUG, round trip failed and the token form is NOT being committed. " +
                    $"token '{tokenResult.TokenPath}' expanded to '{tokenResult.ExpandedPath}' but the original was " +
                    $"'{tokenResult.ResolvedPath}'. Nothing is saved: {tokenResult.Reason}");
                if (!verifyOnly)
                    SendWizardEvent("zd:cfgwizard:needs_review", game.whId, "tokenizer_error", "count=0");
                path = winner.Path;
                return true;
        }
    }

    /// <summary>
    /// Patches the live Game object and the live runtime profile in
    /// place so the mapping takes effect the moment the player leaves the
    /// wizard, with no app restart. An app restart re-reads everything from
    /// the database and would produce exactly the same values, so everything
    /// updated here was already true on disk.
    /// </summary>
    void RefreshLiveState(Game game, string path, bool shareable)
    {
        try
        {
            game.AutoPilot_Plus = 1;
            game.DisplayConfigPath = path;
            var current = GameMonitor.Instance.CurrentGame;
            // The monitor's copy is updated only when it is a different object for the same game,
            // so the same instance is never written twice.
            if (current != null && current.whId == game.whId && !ReferenceEquals(current, game))
            {
                current.AutoPilot_Plus = 1;
                current.DisplayConfigPath = path;
                Logger.Instance.Log($"[{_tag}] refreshed GameMonitor.CurrentGame in place for whId {game.whId}");
            }

            // The path that was just committed goes to the widget expanded, so
            // verify does not have to guess the platform and can say which
            // file it is showing.
            long appId = 0;
            if (game.LibrarySource == "Steam" && !long.TryParse(game.gameId, out appId))
                appId = 0;
            // The widget receives the expanded form, because the committed path may carry tokens.
            string expanded = BRITEZA.PlatformControl.AutoPilot.AutoPilotPlusManager
                .ResolveConfigFile(path, appId, "wizard commit").Path;
            BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.MutateRuntime(rt =>
            {
                rt.gameData.SmartProfilesReady = true;
                rt.gameData.SmartProfilesPath = expanded;
            });
            Logger.Instance.Log($"[{_tag}] hot refresh done: SmartProfilesReady=true SmartProfilesPath='{expanded}' shareable:{shareable}");

            // The runtime mutation above already took, but the panel controls
            // are populated once at build time and never re-read the value
            // afterwards, so the combo box showed the pre-commit state until
            // the next full window reload.
            _reloadWidget?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] hot refresh failed, a launcher restart will pick it up: {ex.Message}");
        }
    }

    /// <summary>
    /// Records whether this game defers its config writes, stored on the
    /// games row.
    ///
    /// Three cases, because the question is only a question some of the
    /// time. TRUE: a candidate in this very run moved only when its writes
    /// were flushed. FALSE: the run had a baseline and nothing deferred.
    /// Not recorded at all for a run with no baseline - "this game does
    /// NOT defer its writes" would be a claim the data cannot make.
    /// </summary>
    void RecordDeferredWriteFlag(ConfigDiscoveryResult result)
    {
        try
        {
            int whId;
            lock (_gate) whId = _game?.whId ?? -1;
            // With no game there is no row to write to, so nothing is recorded.
            if (whId < 0) return;
            if (!result.HasBaseline)
            {
                // No baseline: no measurement either way, so nothing is
                // recorded and the row stays NULL ("not yet measured").
                Logger.Instance.Log($"[{_tag}] deferred write flag not recorded for whId {whId}: " +
                    "no baseline this session, leaving it unmeasured");
                return;
            }
            // True if any candidate in the run deferred its writes, not only the winner.
            bool observed = result.Candidates.Any(c => c.DeferredWrites);
            ConfigDiscoveryStore.SetConfigWritesDeferred(whId, observed);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] RecordDeferredWriteFlag failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Diagnostics: logs what the tokenizer makes of the winner's path. Logs
    /// only; no OSD and no effect on the session outcome.
    /// </summary>
    void LogTokenization(ConfigDiscoveryResult result)
    {
        try
        {
            if (result.Winner == null)
            {
                Logger.Instance.Log($"[{_tag}] tokenizer: no winner to tokenize (classification {result.Classification})");
                return;
            }

            if (result.Winner.Kind != ConfigCandidateKind.File)
            {
                Logger.Instance.Log($"[{_tag}] tokenizer: winner is a registry value, no filesystem path to tokenize " +
                    $"('{result.Winner.Display}')");
                return;
            }

            // A bad gameId here must not take the commit down with it.
            long appId = 0;
            Game game;
            lock (_gate) game = _game;
            // Recomputed here instead of shared, so an exception in this diagnostic cannot reach
            // the commit path.
            if (game != null && game.LibrarySource == "Steam" &&
                !long.TryParse(game.gameId, out appId))
            {
                appId = 0;
                Logger.Instance.Log($"[{_tag}] tokenizer: Steam game with unparseable gameId '{game.gameId}', " +
                    "continuing without an appId");
            }

            // A Steam library game's config can live under {appid}; every other
            // source type has no install directory to hang that token off, so
            // appId stays 0 (PathWildcard's own filter) and only the username
            // shape run applies.
            var tokenResult = BRITEZA.PlatformControl.AutoPilot.AutoPilotPlusManager.TokenizePath(
                result.Winner.Path, appId);

            switch (tokenResult.Status)
            {
                case BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.Success:
                    Logger.Instance.Log($"[{_tag}] tokenizer: Success '{result.Winner.Path}' -> '{tokenResult.TokenPath}' (appId {appId})");
                    break;
                case BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.NeedsReview:
                    Logger.Instance.Log($"[{_tag}] tokenizer: NotShareable '{result.Winner.Path}' (appId {appId}): {tokenResult.Reason}");
                    break;
                case BRITEZA.PlatformControl.AutoPilot.PathTokenizeStatus.RoundTripFailed:
                    Logger.Instance.LogError($"[{_tag}] tokenizer: RoundTripFailed token '{tokenResult.TokenPath}' expanded to " +
                        $"'{tokenResult.ExpandedPath}' but the original resolved path was '{tokenResult.ResolvedPath}' " +
                        $"(appId {appId}): {tokenResult.Reason}");
                    break;
                default:
                    Logger.Instance.LogError($"[{_tag}] tokenizer: unknown status {tokenResult.Status} for '{result.Winner.Path}'");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Defensive only: this block must never be the reason a commit throws.
            Logger.Instance.LogError($"[ConfigWizardCoordinator] tokenizer threw, session outcome unaffected: {ex.Message}");
        }
    }

    /// <summary>
    /// User closed the wizard window before it reached the normal end.
    /// Cancels the in-flight session (if any) and drops back to the
    /// not-started idle state, so the next open starts clean rather than
    /// looking frozen mid-way through a run that already went nowhere.
    /// </summary>
    public void Dismiss()
    {
        ConfigDiscoveryService orphan;
        lock (_gate)
        {
            orphan = _session;
            _session = null;
            _retriesThisStep = 0;
            // Bumped so that a step close or classification still in flight is dropped when it
            // returns.
            _generation++;
        }
        if (orphan != null)
        {
            try
            {
                orphan.StepBoundaryReached -= OnStepBoundaryReached;
                orphan.Dispose();
            }
            catch (Exception ex) { Logger.Instance.LogError($"[ConfigWizardCoordinator] Dismiss dispose: {ex.Message}"); }
        }
        ConfigSubmission.DeletePreview();
        lock (_gate)
        {
            _pendingRegistrySubkey = null;
            _pendingRegistryExport = null;
        }
        ClearPersistedSession("dismissed");
        // _game is cleared only after ClearPersistedSession has read its whId to delete the game's
        // rows.
        lock (_gate) _game = null;
        Logger.Instance.Log($"[{_tag}] dismissed, wizard returned to not started");
        Finish("");
    }

    /// <summary>
    /// The terminal outcome for a config that was found but whose path only
    /// resolves on this device, so nothing was saved or submitted.
    /// </summary>
    public const string NotSavedOutcome = "notshareable";

    /// <summary>
    /// A wizard phase is only meaningful while a session is actually
    /// running it. AutoPilotPlusManager's UI-poll gate reads this phase
    /// directly, and a stale value left the gate open for the rest of the
    /// launcher's uptime. ProfileRuntime.Global survives _instance.Dispose()
    /// and is never reset at process start anywhere else, so a phase carried
    /// in is, by definition, not backed by any running session.
    /// </summary>
    public void ResetTerminalPhaseOnStartup()
    {
        var phase = CurrentPhase;
        // An empty phase means nothing was left over from a previous process, so there is nothing
        // to sweep.
        if (phase == "") return;

        Logger.Instance.Log($"[{_tag}] startup: clearing stale wizard phase '{phase}'");

        // The worker is dead with this process, so a row still Open can never
        // be closed and a retained copy can never be committed against it.
        ConfigDiscoveryService.SweepOrphanedRetention(ConfigDiscoveryStore.GetAllSessionIds());
        lock (_gate)
        {
            _session = null;
            _game = null;
            _retriesThisStep = 0;
            _storeSessionId = -1;
        }
        Finish("");
    }

    /// <summary>
    /// A terminal run deletes its row, and nothing about a
    /// classified-but-uncommitted verdict can be resumed into a different
    /// answer, so this is the row lifecycle's end either way.
    /// </summary>
    void ClearPersistedSession(string why)
    {
        long sessionId;
        int whId;
        lock (_gate)
        {
            sessionId = _storeSessionId;
            // Reset inside the lock, so a second clear deletes nothing twice.
            _storeSessionId = -1;
            whId = _game?.whId ?? -1;
        }
        if (sessionId > 0)
        {
            ConfigDiscoveryStore.DeleteSession(sessionId);
            // The per-session directory and the parent entry go with the row.
            ConfigDiscoveryService.DeleteRetainedCopies(sessionId);
        }
        // A game that ended through the panel and then reopens the wizard
        // starts with no row to commit to.
        if (whId >= 0)
            ConfigDiscoveryStore.DeleteSessionsFor(whId);
        // A final sweep drops retained copies whose session id no longer exists in the store.
        ConfigDiscoveryService.SweepOrphanedRetention(ConfigDiscoveryStore.GetAllSessionIds());
        Logger.Instance.Log($"[{_tag}] persisted session cleared ({why}, id {sessionId}, whId {whId})");
    }

    void OnStepBoundaryReached(object sender, StepBoundaryReachedEventArgs e)
    {
        // Nothing to drive imperatively: the session's own background worker
        // closes the step it represents. Hooked here so a future caller with
        // UI to update has one place to do it.
        Logger.Instance.LogDebug($"[{_tag}] boundary offered at step {e.StepIndex} after {e.ObservedEventCount} events");
    }

    /// <summary>
    /// Shareable -1 means "not a terminal verdict", and the done phases then show their default
    /// text.
    /// </summary>
    void Finish(string phase) => FinishWithShareability(phase, shareable: -1);

    void FinishWithShareability(string phase, int shareable, string prevOutcome = "")
    {
        // The multi-write ladder is over, so the wizard's OSD line is cleared
        // before the terminal phase paints its own.
        BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.SetWizardOsd(null);
        // Terminal phases are always published at step 0 with zero retries.
        Publish(phase, step: 0, total: DefaultTotalSteps, prevOutcome: prevOutcome, retries: 0, shareable: shareable);
    }

    /// <summary>
    /// Publishes the "busy" state, set before the work actually starts so
    /// a slow capture (large tree hashed on another thread) doesn't feel
    /// like the window ignored a keypress.
    /// </summary>
    void PublishBusy()
    {
        try
        {
            BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.MutateRuntime(rt =>
            {
                // Busy exists only on ConfigWizardData. The type test leaves a runtime object of
                // another type untouched.
                if (rt.configWizard == null) rt.configWizard = new ConfigWizardData();
                if (rt.configWizard is ConfigWizardData data)
                    data.Busy = true;
            });
            _reloadWidget?.Invoke();
            BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.SetWizardOsd(
                SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_busy"));
            Logger.Instance.Log($"[{_tag}] published busy in phase:'{CurrentPhase}'");
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] PublishBusy failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the live phase back and republishes it unchanged, so the busy
    /// state clears without the step or retry count moving.
    /// </summary>
    void RepublishCurrentPhase()
    {
        var runtime = BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.Global?.configWizard;
        if (runtime == null) return;
        Publish(runtime.Phase ?? "", runtime.Step, runtime.TotalSteps, runtime.PrevOutcome ?? "", runtime.Retries, runtime.Shareable);
    }

    void Publish(string phase, int step, int total, string prevOutcome = "", int retries = 0, int shareable = -1)
    {
        try
        {
            // Every publish clears busy and restarts the false-start window that MarkStep judges
            // presses against.
            lock (_gate) { _busy = false; _phasePublishedUtc = DateTime.UtcNow; }
            BRITEZA.PlatformControl.Settings.Profiles.ProfileRuntime.MutateRuntime(rt =>
            {
                if (rt.configWizard == null) rt.configWizard = new ConfigWizardData();
                if (rt.configWizard is ConfigWizardData data)
                    data.Busy = false;
                rt.configWizard.Phase = phase;
                rt.configWizard.Step = step;
                rt.configWizard.TotalSteps = total;
                rt.configWizard.PrevOutcome = prevOutcome ?? "";
                rt.configWizard.Retries = retries;
                rt.configWizard.Shareable = shareable;
            });
            _reloadWidget?.Invoke();
            // The OSD is pushed after the runtime mutation, because the done phases read
            // CurrentShareable back from it.
            PushOsd(phase, step, total, retries, prevOutcome ?? "");
            Logger.Instance.Log($"[{_tag}] published phase:'{phase}' step:{step}/{total} " +
                $"prev:'{prevOutcome}' retries:{retries} shareable:{shareable}");
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ConfigWizardCoordinator] Publish failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The in-game OSD for the same beat the panel describes.
    /// </summary>
    void PushOsd(string phase, int step, int total, int retries, string prevOutcome)
    {
        var text = phase switch
        {
            "baseline" => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_baseline"),

            "awaiting" => step == 1
                ? Format(SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_step_first"), step, total)
                : step >= total
                    ? Format(SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_step_anchor"), step, total)
                    : Format(SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_step"), step, total),

            // Carries the Retries this publish already holds, so the panel line
            // and the OSD say the same thing.
            "retry" => Format(SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_retry"), step, total, retries, MaxRetriesPerStep),

            "flushstep" => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_flush"),
            "computing" => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_computing"),

            // Verified and probable are read off CurrentShareable rather than
            // the phase alone: the classification is reported as it was found,
            // the OSD as the file can be used next run.
            "done:verified" => CurrentShareable == 0
                ? SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_notshareable")
                : SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_verified"),
            "regconsent" => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_consent"),
            "done:notsubmitted" => prevOutcome == NotSavedOutcome ? SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_notsaved")
                : SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_notsubmitted"),
            "done:pending" => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_pending"),
            "done:probable" => CurrentShareable == 0
                ? SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_notshareable")
                : SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_probable"),
            "done:nocandidate" when prevOutcome == ShortLadderOutcome => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_shortladder"),
            "done:nocandidate" when prevOutcome == UnverifiableOutcome => SybeTix.Localization.LocalizationManager.GetString("cfgwizard_osd_done_unverifiable"),

            // Verify mode's ending shows the comparison it found.
            "cancelled" when prevOutcome.StartsWith(VerifyOutcomePrefix, StringComparison.Ordinal)
                => SybeTix.Localization.LocalizationManager.GetString(prevOutcome switch
                {
                    "verify:identical" => "cfgwizard_osd_verify_identical",
                    "verify:samefiledifferentform" => "cfgwizard_osd_verify_sameform",
                    "verify:different" => "cfgwizard_osd_verify_different",
                    "verify:nostoredvalue" => "cfgwizard_osd_verify_nostored",
                    _ => "cfgwizard_osd_verify_nowinner",
                }),

            _ => null
        };
        BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.SetWizardOsd(text);
    }

    static string Format(string template, params object[] args)
    {
        // A translation with bad placeholders shows its raw template instead of throwing inside
        // the phase switch.
        try { return string.Format(template, args); }
        catch (FormatException) { Logger.Instance.LogError($"[{_tag}] bad format placeholders in '{template}'"); return template; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Dispose errors are swallowed. Disposal runs at most once, guarded by _disposed.
            try { _session?.Dispose(); }
            catch { }
            _session = null;
        }
    }
}
