namespace SybeTix.Processes;

/// <summary>
/// Optional UX notice for Xbox launches that are waiting for GamingServicesNet to start.
/// This is intentionally presentation-only: recognition continues to work without it.
/// </summary>
public sealed class XboxSlowStartNotice
{
    public static readonly TimeSpan After = TimeSpan.FromSeconds(20);

    private DateTime? _aloneSince;
    private bool _shown;

    public void Reset()
    {
        _aloneSince = null;
        _shown = false;
    }

    public bool Observe(bool onlyGamingServicesWindow, DateTime now)
    {
        if (_shown) return false;
        if (!onlyGamingServicesWindow)
        {
            _aloneSince = null;
            return false;
        }

        // The clock starts on the first call that sees only the GamingServices window. Any other
        // window clears it at line 29, so the 20 seconds must be continuous.
        _aloneSince ??= now;
        if (now - _aloneSince.Value < After) return false;

        // Latched: Observe returns true at most once until Reset, even if the window stays alone.
        _shown = true;
        return true;
    }
}
