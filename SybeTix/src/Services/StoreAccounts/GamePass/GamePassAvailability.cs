using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
using SybeTix.Util.Power;

namespace SybeTix.Services.StoreAccounts.GamePass;

/// <summary>
/// Is there a Game Pass subscription behind the logged-in Xbox account. It is asked the way
/// the rest of the Xbox surface is asked: a few catalogue ids are handed to the Store's
/// entitlement check, and the answer decides whether the Game Pass tab is shown.
///
/// A negative answer is only believed when the Store actually answered; an unanswered
/// question leaves the verdict Unconfirmed and is asked again on a schedule and after resume.
/// `Available` is persisted on every positive, and a confirmation a week or less old keeps
/// the tab while there is no live answer.
/// </summary>
public static class GamePassAvailability {
    private const string Tag = "[GamePass]";

    private static readonly object Gate = new();
    private static bool? _active;
    private static GamePassState? _state;
    private static bool _asking;

    /// <summary>Last confirmed subscription, read once per process; the moment is persisted, so
    /// a restart does not hide what was confirmed earlier.</summary>
    private static bool _lastPositiveLoaded;
    private static DateTime? _lastPositive;

    /// <summary>
    /// Bumped by Forget. Work already in flight finishes, but its answer must not land on the
    /// account that replaced the one it was asking about: a settle snapshots the generation it
    /// was asked under, and one that comes back under a newer generation throws its answer away.
    /// </summary>
    private static int _generation;

    /// <summary>Each re-check schedule runs at most once per generation.</summary>
    private static bool _rechecksScheduled;

    /// <summary>One on-resume recheck per session is enough.</summary>
    private static bool _resumeRecheckUsed;

    /// <summary>The Store answered this generation.</summary>
    private static bool _storeAnswered;

    private static bool _watching;

    /// <summary>
    /// When this process was born; the re-check schedule is anchored at it. A failure to read
    /// it falls back to reading the clock once at this line.
    /// </summary>
    private static readonly DateTime SessionStartUtc = ReadSessionStart();

    /// <summary>The seam the tests run the rules through — never set in the product.</summary>
    public static Func<IReadOnlyList<string>, Task<StoreBatchAnswer>>? EntitlementProbe { get; set; }

    /// <summary>
    /// Whether an Xbox account row exists. Null means the account layer could not be read, and
    /// the question is asked again later.
    /// </summary>
    private static bool? ReadXboxLink() {
        try {
            var existing = DatabaseHelper.GetStoreAccount(StoreProvider.Xbox);
            Logger.Instance.Log(existing == null
                ? $"{Tag} link state from the StoreAccounts row: no row -> not linked"
                : $"{Tag} link state from the StoreAccounts row: status={existing.Status} -> linked");
            return existing != null;
        }
        catch (Exception ex) {
            // An unreadable account layer is unknown, never "not linked".
            Logger.Instance.Log($"{Tag} link state unreadable ({ex.GetType().Name}); will ask again");
            return null;
        }
    }

    /// <summary>
    /// The seam the link check reads. Overriding it takes the database out of the loop, so the
    /// tests can say "no row" without a database file.
    /// </summary>
    public static Func<bool?> XboxLinkProbe { get; set; } = ReadXboxLink;

    /// <summary>The last persisted confirmation, loaded once and then held in memory.</summary>
    private static DateTime? LastPositive() {
        lock (Gate) {
            if (_lastPositiveLoaded) return _lastPositive;
        }
        // The database read happens outside the lock, so two callers racing here can both read.
        // The first write below wins, and the second writes the same stored value.
        DateTime? stored;
        try { stored = DatabaseHelper.GetGamePassConfirmedAt(StoreProvider.Xbox); }
        catch (Exception ex) {
            // A read that failed is not recorded as loaded, so it is tried again next time.
            Logger.Instance.Log($"{Tag} last confirmation unreadable ({ex.GetType().Name}); read as none");
            return null;
        }
        lock (Gate) {
            _lastPositive = stored;
            _lastPositiveLoaded = true;
        }
        return stored;
    }

    /// <summary>
    /// Whether the tab should be visible, or null while nothing has been decided for the
    /// current account.
    /// </summary>
    public static bool? Known {
        get { lock (Gate) return _active; }
    }

    /// <summary>The current verdict, or null while nothing has been decided.</summary>
    public static GamePassState? State {
        get { lock (Gate) return _state; }
    }

    /// <summary>Raised when a verdict is settled — fired outside the lock.</summary>
    public static event Action? Decided;

    /// <summary>Clear everything decided about the signed-in account, so the next question
    /// runs against the account that is in now.</summary>
    public static void Forget() {
        lock (Gate) {
            _active = null;
            _state = null;
            _lastPositiveLoaded = false;
            _lastPositive = null;
            // Bumping the generation orphans any ask, recheck schedule or resume wait already in
            // flight for the previous account.
            _generation++;
            _asking = false;
            _rechecksScheduled = false;
            _resumeRecheckUsed = false;
            _storeAnswered = false;
        }
    }

    /// <summary>
    /// Listen for Xbox account changes and resume notifications, once per process.
    /// </summary>
    public static void Watch() {
        lock (Gate) {
            if (_watching) return;
            _watching = true;
        }

        StoreAccountSyncService.StatusChanged += OnAccountStatusChanged;
        SystemPowerNotifications.ResumeConfirmed += OnResumeConfirmed;
    }

    private static void OnAccountStatusChanged(StoreProvider provider, AccountStatus status) {
        if (provider != StoreProvider.Xbox) return;
        Logger.Instance.Log($"{Tag} Xbox account is now {status}; asking again");
        // Any status change of the Xbox account discards the old verdict and asks again under a
        // new generation.
        Forget();
        _ = IsActiveAsync();
    }

    public static async Task<bool> IsActiveAsync() {
        lock (Gate) {
            if (_active.HasValue) return _active.Value;
            // Another ask is already in flight; this caller gets false at once instead of waiting,
            // and Known stays null until that ask settles.
            if (_asking) return false;
            _asking = true;
        }

        try {
            var linked = XboxLinkProbe();
            // _asking is cleared without a settle, so the next IsActiveAsync call runs the whole
            // check again.
            if (linked == null) {
                // Unreadable: leave Known null and be asked again next time — do NOT settle.
                lock (Gate) { _asking = false; }
                return false;
            }
            if (linked == false) {
                Logger.Instance.Log(
                    $"{Tag} no Xbox account linked; the Game Pass tab stays hidden");
                Settle(GamePassState.Unavailable, false);
                return false;
            }

            var ids = GamePassAvailabilityRules.ProbeIds(GamePassCatalogService.Entries.Select(e => e.StoreId));
            // With no catalogue ids there is nothing to ask. Nothing is settled, and no recheck is
            // scheduled from this path.
            if (ids.Count == 0) {
                lock (Gate) { _asking = false; }
                return false;
            }

            // Snapshotted under the same lock that Forget bumps it under.
            int generation;
            lock (Gate) { generation = _generation; }

            var verdict = await AskAsync(ids, "subscription check", NextRecheckAfter(-1), generation)
                .ConfigureAwait(false);
            // Only an Unconfirmed verdict sets Recheck. The schedule starts once per generation,
            // so later calls in the same generation do not start a second one.
            if (verdict.Recheck) ScheduleRechecks(generation);
            return verdict.TabVisible;
        }
        catch (Exception ex) {
            Logger.Instance.LogError($"{Tag} subscription check failed: {ex.GetType().Name} {ex.Message}");
            lock (Gate) { _asking = false; }
            return false;
        }
    }

    private static async Task<GamePassVerdict> AskAsync(
        IReadOnlyList<string> productIds, string label, TimeSpan? nextRecheck, int generation) {
        StoreBatchAnswer answer;
        try {
            var probe = EntitlementProbe ?? (ids => XboxInstallLauncher.AskEntitlementsAsync(ids, Tag));
            var (completed, heard) = await TaskTimeout
                .WaitAsync(probe(productIds), XboxInstallLauncher.PreflightBudget)
                .ConfigureAwait(false);
            // A probe that finished but returned null is logged as "no_answer"; a probe that ran
            // past the preflight budget is logged as "timeout". Both then count as unanswered.
            answer = completed && heard != null
                ? heard
                : StoreBatchAnswer.Failed(completed ? "no_answer" : "timeout", null);
        }
        catch (Exception ex) {
            answer = StoreBatchAnswer.Failed(ex.GetType().Name, ex.HResult);
        }

        var now = DateTime.UtcNow;
        var lastPositive = LastPositive();
        var verdict = GamePassAvailabilityRules.Decide(productIds.Count, answer, lastPositive, now);

        // Persisted before the settle, so a holder of the confirmation reads it from the store.
        if (verdict.Persist) {
            // The record is written before the in-memory copy is marked loaded. If
            // RecordGamePassConfirmed throws, memory is left unchanged and the exception reaches
            // the caller's catch, which clears _asking.
            DatabaseHelper.RecordGamePassConfirmed(StoreProvider.Xbox, now);
            lock (Gate) { _lastPositive = now; _lastPositiveLoaded = true; }
            lastPositive = now;
        }

        // Said even with the endpoint unanswered; only an Unconfirmed verdict has a next recheck.
        Logger.Instance.Log($"{Tag} " + GamePassAvailabilityRules.Line(
            label, verdict,
            answer,
            lastPositive,
            verdict.State == GamePassState.Unconfirmed ? nextRecheck : null));

        // An answer that comes back under a newer generation is thrown away.
        lock (Gate) {
            // Only _asking is cleared here, and Decided is not raised: the answer belongs to an
            // account that Forget has already replaced, and that account starts from null with its
            // own generation.
            if (generation != _generation) {
                _asking = false;
                return verdict;
            }
            _storeAnswered = true;
        }
        Settle(verdict.State, verdict.TabVisible);
        return verdict;
    }

    /// <summary>
    /// Records a subscription confirmed by an install preflight. Persisted before it is
    /// published; the tab is only settled when the state actually changes.
    /// </summary>
    public static void ConfirmFromInstall(string productId) {
        var now = DateTime.UtcNow;
        DatabaseHelper.RecordGamePassConfirmed(StoreProvider.Xbox, now);
        bool changed;
        lock (Gate) {
            _lastPositive = now;
            _lastPositiveLoaded = true;
            // Already Available: the stamp is refreshed, but listeners are not told again.
            changed = _state != GamePassState.Available;
        }
        if (!changed) return;
        Logger.Instance.Log($"{Tag} confirmed by the install preflight on {productId} -> Available (persisted)");
        Settle(GamePassState.Available, true);
    }

    /// <summary>
    /// The state and recency this process holds right now, as a value, without waiting — for
    /// the install paths. Unconfirmed when nothing is held.
    /// </summary>
    public static (GamePassState State, bool KnownPositive) ForInstall() {
        GamePassState? state;
        lock (Gate) state = _state;
        // LastPositive may read the database, so it is called outside the lock.
        var recent = GamePassAvailabilityRules.IsRecent(LastPositive(), DateTime.UtcNow);
        return (state ?? GamePassState.Unconfirmed, recent);
    }

    /// <summary>The delayed checks, planned once per account generation.</summary>
    private static void ScheduleRechecks(int generation) {
        lock (Gate) {
            // A schedule started under an older generation is not planned. The flag is reset by
            // Forget, so each new account gets one schedule.
            if (_rechecksScheduled || generation != _generation) return;
            _rechecksScheduled = true;
        }
        _ = RunRechecksAsync(generation);
    }

    private static async Task RunRechecksAsync(int generation) {
        var schedule = GamePassAvailabilityRules.RecheckAt;
        for (var i = 0; i < schedule.Count; i++) {
            // Fixed times, anchored at this process's start, rather than gaps slept from now.
            var wait = SessionStartUtc + schedule[i] - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait).ConfigureAwait(false);

            if (!StillUnconfirmed(generation)) return;
            if (await RecheckAsync($"recheck #{i + 1} (+{GamePassAvailabilityRules.Minutes(schedule[i])})",
                    generation, NextRecheckAfter(i)).ConfigureAwait(false)) return;
        }
    }

    /// <summary>How long a resume is left to settle before the question is asked again.</summary>
    private static readonly TimeSpan ResumeSettle = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Sleep recovery: once per session, an Unconfirmed verdict, or an Unavailable one the
    /// Store answered, is asked again after the network had time to come back.
    /// </summary>
    private static void OnResumeConfirmed() {
        int generation;
        lock (Gate) {
            // The resume recheck is owed only when the tab might be wrongly hidden: an Unconfirmed
            // verdict, or an Unavailable one the Store gave. An Unavailable verdict from "no
            // account linked" is never rechecked here.
            var owed = _state == GamePassState.Unconfirmed
                || (_state == GamePassState.Unavailable && _storeAnswered);
            if (!owed || _resumeRecheckUsed) return;
            _resumeRecheckUsed = true;
            generation = _generation;
        }

        _ = Task.Run(async () => {
            await Task.Delay(ResumeSettle).ConfigureAwait(false);
            // The state may settle to Available during the 30-second wait, or the account may
            // change. In either case the recheck is dropped.
            if (StillWithoutGamePass(generation))
                await RecheckAsync("recheck on resume", generation, null).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// One re-ask, skipped while a game is running or without a catalogue. Returns whether the
    /// schedule is done: a settled verdict ends it, and so does a change of account generation.
    /// </summary>
    private static async Task<bool> RecheckAsync(string label, int generation, TimeSpan? nextRecheck) {
        try {
            if (BRITEZA.PlatformControl.Managers.AppStatusManager.AppStatus == BRITEZA.PlatformControl.Managers.AppStatusManager.GameState.Running) {
                Logger.Instance.Log($"{Tag} {label}: skipped, a game is running");
                return false;
            }

            var ids = GamePassAvailabilityRules.ProbeIds(
                GamePassCatalogService.Entries.Select(e => e.StoreId));
            if (ids.Count == 0) {
                Logger.Instance.Log($"{Tag} {label}: skipped, no catalog in hand");
                return false;
            }

            lock (Gate) {
                // A changed generation ends the schedule (true); an ask already in flight only
                // skips this step (false), so the next scheduled time tries again.
                if (generation != _generation || _asking) return generation != _generation;
                _asking = true;
            }

            var verdict = await AskAsync(ids, label, nextRecheck, generation).ConfigureAwait(false);
            return verdict.State != GamePassState.Unconfirmed;
        }
        catch (Exception ex) {
            Logger.Instance.LogError($"{Tag} {label} failed: {ex.GetType().Name} {ex.Message}");
            lock (Gate) { _asking = false; }
            return false;
        }
    }

    /// <summary>True while the state is Unavailable or Unconfirmed — and only within the
    /// account the check was planned under.</summary>
    private static bool StillWithoutGamePass(int generation) {
        lock (Gate) {
            return generation == _generation
                && _state is GamePassState.Unavailable or GamePassState.Unconfirmed;
        }
    }

    private static bool StillUnconfirmed(int generation) {
        lock (Gate) { return generation == _generation && _state == GamePassState.Unconfirmed; }
    }

    /// <summary>The time left until the next scheduled check after <paramref name="index"/>, or
    /// null when there is none — for the debug line.</summary>
    private static TimeSpan? NextRecheckAfter(int index) {
        var at = GamePassAvailabilityRules.RecheckAt;
        // Index -1 gives the first scheduled time, which is used for the initial check's log line.
        // The last index gives null, so the log shows no further recheck.
        if (index + 1 >= at.Count) return null;
        var remaining = SessionStartUtc + at[index + 1] - DateTime.UtcNow;
        // A time already passed shows as 0m rather than a negative wait.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private static DateTime ReadSessionStart() {
        // Reading the start time can throw, for example when access to the process is denied. In
        // that case the schedule is anchored at the moment this class is first initialised.
        try { return Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch { return DateTime.UtcNow; }
    }

    private static void Settle(GamePassState state, bool visible) {
        lock (Gate) {
            _state = state;
            _active = visible;
            _asking = false;
        }
        // Decided is raised after the lock is released, so a handler can read Known or State
        // without deadlocking.
        Decided?.Invoke();
    }
}

/// <summary>
/// The verdict arithmetic and the diagnostic line, pulled out of the network path so the rules
/// run without a store.
/// </summary>
public readonly record struct GamePassVerdict(
    GamePassState State, int Probed, int Positive, bool TabVisible, bool Persist, bool Recheck);

public static class GamePassAvailabilityRules {
    /// <summary>How many catalogue ids the endpoint is put in front of.</summary>
    public const int ProbeCount = 3;

    /// <summary>A confirmation that old still decides a verdict that could not be given.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// When the re-check fires, as offsets from process start: five minutes, a quarter of an
    /// hour, and an hour.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RecheckAt = new[] {
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(60)
    };

    public static IReadOnlyList<string> ProbeIds(IEnumerable<string> catalogStoreIds)
        => catalogStoreIds.Where(id => !string.IsNullOrWhiteSpace(id))
                          .Select(id => id.Trim())
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .Take(GamePassAvailabilityRules.ProbeCount)
                          .ToList();

    /// <summary>A confirmation within the window — and no later than shortly after <paramref name="nowUtc"/>,
    /// so a stamp written under a clock that has since been set back does not count.</summary>
    public static bool IsRecent(DateTime? lastPositiveUtc, DateTime nowUtc)
        => lastPositiveUtc is { } seen
           && nowUtc - seen < RecentWindow
           && seen <= nowUtc + TimeSpan.FromMinutes(5);

    /// <summary>
    /// An entitlement counts only when it is held through a subscription. Isolated so the
    /// reading has exactly one home.
    /// </summary>
    public static bool IsPositive(StoreEntitlement entitlement)
        => entitlement.IsEntitled && entitlement.Kind == EntitlementKind.Subscription;

    /// <summary>
    /// A negative is only an answer when the endpoint has actually answered; until then the
    /// verdict is Unconfirmed and the recent memory decides whether the tab stays.
    /// </summary>
    public static GamePassVerdict Decide(
        int probed, StoreBatchAnswer answer, DateTime? lastPositiveUtc, DateTime nowUtc) {
        var recent = IsRecent(lastPositiveUtc, nowUtc);

        // A null answer, an unanswered call, or an answered call with an empty list all count as
        // no answer. Only a non-empty list can give Available or Unavailable.
        if (answer == null || !answer.Answered || answer.Entitlements.Count == 0)
            // No answer: wait again, and vouch for the tab only with a recent confirmation.
            return new GamePassVerdict(GamePassState.Unconfirmed, probed, 0, recent, false, true);

        // One subscription-held entitlement among the probed ids is enough for Available. An
        // entitlement that is held but not through a subscription does not count.
        var positive = answer.Entitlements.Count(IsPositive);
        if (positive > 0)
            return new GamePassVerdict(GamePassState.Available, probed, positive, true, true, false);

        // Answered with nothing, but a recent confirmation keeps the tab while asking again.
        if (recent)
            return new GamePassVerdict(GamePassState.Unconfirmed, probed, 0, true, false, true);

        // Signed in, hit the endpoint, nothing — an answer, not a flake.
        return new GamePassVerdict(GamePassState.Unavailable, probed, 0, false, false, false);
    }

    /// <summary>
    /// Whether an install decision may rely on the subscription: a confirmed state, or an
    /// unconfirmed one with a recent positive.
    /// </summary>
    public static bool VouchesForInstall(GamePassState state, bool recentPositive)
        => state == GamePassState.Available
           || (state == GamePassState.Unconfirmed && recentPositive);

    /// <summary>
    /// One greppable line for the logs, with the numbers and HResult behind the verdict.
    /// Said even with the endpoint unanswered, so "Unconfirmed" is visibly that.
    /// </summary>
    public static string Line(string label, GamePassVerdict verdict, StoreBatchAnswer answer,
        DateTime? lastPositiveUtc, TimeSpan? nextRecheck) {
        string answered;
        if (answer != null && answer.Answered)
            answered = answer.Entitlements.Count == 0
                ? $"probed={verdict.Probed} answered=0"
                : $"probed={verdict.Probed} " +
                  $"positive={verdict.Positive}" +
                  (verdict.Positive == 0 ? " lastPositive=" + Iso(lastPositiveUtc) : string.Empty);
        else
            answered = "store=null" +
                       (answer?.ErrorHResult is { } h ? $" hresult=0x{(uint)h:X8}" : string.Empty) +
                       (answer?.Failure is { } f ? " reason=" + f : string.Empty);

        var state = verdict.State switch {
            GamePassState.Available => "Available (persisted)",
            GamePassState.Unavailable => "Unavailable (tab hidden)",
            _ => "Unconfirmed (tab " + (verdict.TabVisible ? "kept" : "hidden") +
                 (nextRecheck is { } g ? ", recheck in " + Minutes(g) + ")" : ")")
        };
        return $"{label}: {answered} -> {state}";
    }

    public static string Iso(DateTime? utc) => utc is { } seen
        ? seen.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm'Z'", System.Globalization.CultureInfo.InvariantCulture)
        : "none";

    /// <summary>
    /// Minutes are rounded and clamped at zero, so 89 seconds shows as 1m and a negative span shows
    /// as 0m.
    /// </summary>
    public static string Minutes(TimeSpan span) => $"{Math.Max(0, (int)Math.Round(span.TotalMinutes))}m";
}
