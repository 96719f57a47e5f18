namespace SybeTix.Processes;

/// <summary>
/// These are pure rules; callers apply the returned state and write the log lines.
/// </summary>
public static class LaunchButtonRules
{
    // How long after a state change the primary button ignores activations.
    public static readonly TimeSpan PrimarySettle = TimeSpan.FromMilliseconds(400);

    // The state the button should show, given what the watcher reports now:
    //   nothing running             -> Play
    //   only the post-cancel watch  -> Play
    //   running                     -> Running, when the button shows Launching or TimedOut
    // Any other state is left alone.
    public static (LaunchButton State, string? Reason) Resync(LaunchButton current, GameActivity activity)
    {
        switch (activity)
        {
            // Returns a reason only when the state actually changes. A null reason means the
            // caller has nothing to log.
            case GameActivity.None when current != LaunchButton.Play:
                return (LaunchButton.Play, "nothing running");
            case GameActivity.Watching when current != LaunchButton.Play:
                return (LaunchButton.Play, "only the post-cancel watch");
            // Running does not override Play or any other state; it only resolves a pending launch
            // or a timeout.
            case GameActivity.Running when current is LaunchButton.Launching or LaunchButton.TimedOut:
                return (LaunchButton.Running, "game running");
            default:
                return (current, null);
        }
    }

    // True when the button is off Play but no game is running, so cancel only resets the button.
    public static bool CancelFindsNothing(LaunchButton current, GameActivity activity)
        => current != LaunchButton.Play && activity <= GameActivity.Watching;

    // A press during the primary-settle window is swallowed, and so is a press held since before
    // the last state change. Ticks are in milliseconds.
    public static string? RejectPrimaryActivation(long nowTicks, long stateChangedTicks, long pressTicks)
    {
        // A non-positive stateChangedTicks means no state change has been recorded yet, so nothing
        // is rejected.
        if (stateChangedTicks <= 0) return null;
        // A pressTicks of 0 or below means no press time is known. A press that began before the
        // change comes from a hold that started in the earlier state.
        if (pressTicks > 0 && pressTicks < stateChangedTicks) return "button still held";
        // With a 400 ms settle, a change at 1000 rejects a press at 1399 and accepts one at 1400.
        if (nowTicks - stateChangedTicks < (long)PrimarySettle.TotalMilliseconds)
            return "state just changed";
        return null;
    }

    public static string ActivationIgnoredLine(string reason) => "[GameLaunchOverlay] activation ignored (" + reason + ")";

    public static string CancelNothingLine(string title) => "[GameLaunchOverlay] cancel with nothing running for '" + title + "' -> reset to play";

    // D-pad focus skips hidden, disabled and decorative entries.
    public static IReadOnlyList<int> FocusTargets(IReadOnlyList<(bool Visible, bool Enabled, bool Decorative)> items)
    {
        var targets = new List<int>();
        for (int i = 0; i < items.Count; i++)
            if (items[i].Visible && items[i].Enabled && !items[i].Decorative)
                targets.Add(i);
        return targets;
    }

    // Returns the next target in the step's direction, or -1 at either end of the group.
    public static int NextFocus(IReadOnlyList<int> targets, int current, int step)
    {
        if (step > 0)
        {
            // Targets come from FocusTargets in ascending order, so the first one above current is
            // the nearest one.
            foreach (int t in targets) if (t > current) return t;
        }
        else
        {
            // Searches from the end so that stepping backwards finds the nearest lower target. Any
            // step of 0 or less counts as backwards.
            for (int i = targets.Count - 1; i >= 0; i--) if (targets[i] < current) return targets[i];
        }
        return -1;
    }

    // The one log line used for every resync.
    public static string ResyncLine(string when, LaunchButton from, LaunchButton to, string? reason)
        => $"[GameLaunchOverlay] state resynced on {when}: {from} -> {to} (reason={reason})";
}

/// <summary>What the launch overlay's primary button shows.</summary>
public enum LaunchButton
{
    Play,
    Launching,
    TimedOut,
    Running,
}
