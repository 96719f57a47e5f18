namespace SybeTix.Controls;

/// <summary>
/// What the host's chrome is doing around a launch, as data rather than as a
/// run of interleaved animation starts, timers and flags in <see cref="GameDetailView"/>.
///
/// Four questions it answers in one place:
///   can the player launch             — <see cref="PlayButtonUsable"/>
///   is the page mid-transition        — <see cref="RevealRunning"/>
///   did a session end while it was hidden — <see cref="ReversePending"/>
///   is the detail column back to 1    — <see cref="DetailOpacity"/>
///
/// Plain class, no WPF types, so the sequencing can be checked without a
/// dispatcher.
/// </summary>
public sealed class LaunchChromeState
{
    public const double Hidden = 0;
    public const double Shown = 1;

    public bool RevealRunning { get; private set; }
    public bool ReversePending { get; private set; }

    /// <summary>
    /// The page before its entrance: invisible and not hit-testable, with no
    /// reveal running.
    /// </summary>
    public void PrepareEntrance()
    {
        EntranceOpacity = Hidden;
        EntranceHitTestable = false;
        // This also clears a reveal flag left from a previous entrance, so StopReveal then has
        // nothing to cancel.
        RevealRunning = false;
    }

    /// <summary>
    /// The page is making its way to <see cref="Shown"/>. Recorded so a launch
    /// starting in the same frame can replace the animation rather than queue
    /// behind it.
    /// </summary>
    public void BeginReveal() => RevealRunning = true;

    /// <summary>
    /// The reveal ran to completion. Also what ends a reveal that has to be
    /// cancelled, so the page is never left at its pre-reveal opacity.
    /// </summary>
    public void RevealSettled()
    {
        RevealRunning = false;
        EntranceOpacity = Shown;
        EntranceHitTestable = true;
    }

    /// <summary>
    /// Cancel the reveal and snap it to its end state. A reveal that has
    /// already settled is left alone. Returns whether there was anything to
    /// cancel, for the caller's log line.
    /// </summary>
    public bool StopReveal()
    {
        // A reveal that has already settled is left alone, so it is not settled again.
        if (!RevealRunning) return false;
        // Cancelling finishes in the same end state as completion, so the page is never left
        // invisible or without hit testing.
        RevealSettled();
        return true;
    }

    /// <summary>
    /// A launch was accepted: the details drop away.
    /// </summary>
    public void Launch()
    {
        // Only the detail column hides; entrance opacity and hit testing stay as they are, so
        // PlayButtonUsable depends on them alone.
        DetailOpacity = Hidden;
        PlayEnabled = true;
    }

    /// <summary>
    /// The launch succeeded.
    /// </summary>
    public void GameFound() => PlayEnabled = true;

    /// <summary>
    /// The game is no longer running. Reverses into a host that is still the
    /// window on screen; otherwise waits for it to come back.
    /// </summary>
    /// <returns>True when the reverse should run now.</returns>
    public bool GameExited(bool hostVisible)
    {
        // Play is re-enabled even when the reverse is deferred, so it never stays locked after a
        // session ends.
        PlayEnabled = true;
        if (hostVisible)
        {
            // A reverse run now drops any earlier deferral, so coming back later does not run it a
            // second time.
            ReversePending = false;
            return true;
        }
        // The host is not on screen, so the reverse is recorded here and run by HostBecameVisible.
        ReversePending = true;
        return false;
    }

    /// <summary>
    /// The host became the window on screen again. Runs the reverse only when
    /// one was actually deferred.
    /// </summary>
    /// <returns>True when a deferred reverse should run now.</returns>
    public bool HostBecameVisible()
    {
        // Only one deferred reverse runs: the flag is cleared on first use, so repeated visibility
        // changes do not replay it.
        if (!ReversePending) return false;
        ReversePending = false;
        return true;
    }

    /// <summary>
    /// The reverse animations ran: the cover and logo are back, so the details
    /// come back with them.
    /// </summary>
    public void ReverseRan() => DetailOpacity = Shown;

    /// <summary>
    /// Whether this screen's Play control can be pressed: the page is visible,
    /// hit-testable and Play is enabled.
    /// </summary>
    public bool PlayButtonUsable => EntranceOpacity > 0 && EntranceHitTestable && PlayEnabled;

    /// <summary>
    /// These start at their shown values, so a host that never calls PrepareEntrance begins fully
    /// usable.
    /// </summary>
    public double EntranceOpacity { get; private set; } = Shown;
    public bool EntranceHitTestable { get; private set; } = true;
    public double DetailOpacity { get; private set; } = Shown;
    public bool PlayEnabled { get; private set; } = true;

    /// <summary>
    /// Current state as one log line, for diagnosing a stuck transition.
    /// </summary>
    public string Describe(string at) =>
        $"{at}: entrance op={EntranceOpacity:0.00} hit={EntranceHitTestable.ToString().ToLowerInvariant()} " +
        $"detail op={DetailOpacity:0.00} reveal={(RevealRunning ? "running" : "settled")} " +
        $"reversePending={ReversePending.ToString().ToLowerInvariant()}";
}
