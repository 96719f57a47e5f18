namespace BRITEZA.PlatformControl.Events;

/// <summary>
/// App-wide notifications between parts that do not know each other. Handlers run on the thread
/// that raises the event.
/// </summary>
public static class AppEvents
{
    /// <summary>A smart profile was applied; the argument is its id (0 when the applied profile has none).</summary>
    public static event Action<int>? OnSmartProfileApplied;

    public static void ProfileApplied(int profileId) => OnSmartProfileApplied?.Invoke(profileId);
}
