using System.Text.Json.Serialization;

namespace BRITEZA.PlatformControl.Lossless;

/// <summary>Whether the engine can run here; Reason is a token (not_installed, signature_unverified, windows_too_old, external_app_running, init_failed).</summary>
public sealed record LosslessAvailability(bool IsAvailable, string? Reason);

/// <summary>A snapshot of the engine's session.</summary>
public sealed class LosslessScalingState
{
    public bool IsScaling { get; init; }
    public bool IsSuspended { get; init; }
    /// <summary>Count of the engine's "session up" callbacks since it was loaded; only grows.</summary>
    public long CallbackCount { get; init; }
    public int InputWidth { get; init; }
    public int InputHeight { get; init; }
    public int OutputWidth { get; init; }
    public int OutputHeight { get; init; }
    /// <summary>The engine's last error bucket (e.g. CAPTURE_FAILED), null when none.</summary>
    public string? LastErrorName { get; init; }
}

public enum LosslessReapplyResult
{
    Applied,
    RejectedSameConfig,
    NotRunning,
    Failed,
}

public enum LosslessRestartOutcome
{
    /// <summary>The new session on the given window is up (confirmed by the engine).</summary>
    Started,
    /// <summary>No new session; see PreviousSessionUntouched for whether the old one still runs.</summary>
    NotStarted,
    /// <summary>The engine took the request but has not confirmed it yet.</summary>
    Unknown,
}

public sealed class LosslessRestartResult
{
    public LosslessRestartOutcome Outcome { get; init; }
    public bool PreviousSessionUntouched { get; init; }
    public bool ConfirmedByCallback { get; init; }
    public int OutputWindowsBefore { get; init; }
    public int OutputWindowsAfter { get; init; }
}

/// <summary>One verified build of Lossless Scaling's engine file, by its SHA-256.</summary>
public sealed class LosslessSignatureEntry
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
}

public static class LosslessSignatures
{
    /// <summary>
    /// A hash is verified only when a listed signature carries it and no revocation names it;
    /// compared without regard to hex case. No list means nothing is verified.
    /// </summary>
    public static bool IsVerified(IEnumerable<LosslessSignatureEntry>? signatures, IEnumerable<string>? revoked, string? sha256)
    {
        if (string.IsNullOrEmpty(sha256) || signatures == null) return false;
        if (revoked != null && revoked.Any(r => string.Equals(r, sha256, StringComparison.OrdinalIgnoreCase))) return false;
        return signatures.Any(s => string.Equals(s?.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The decisions the manager takes from what it found, kept apart from the finding.</summary>
public static class LosslessRules
{
    /// <summary>
    /// First failing condition wins, in the order the user can act on: Windows, the installed
    /// copy, its signature, the app running on its own, then the engine's start.
    /// initOk is null while the engine was not started yet.
    /// </summary>
    public static LosslessAvailability Availability(bool windowsSupported, bool installed, bool signatureVerified, bool externalAppRunning, bool? initOk)
    {
        if (!windowsSupported) return new(false, "windows_too_old");
        if (!installed) return new(false, "not_installed");
        if (!signatureVerified) return new(false, "signature_unverified");
        if (externalAppRunning) return new(false, "external_app_running");
        if (initOk == false) return new(false, "init_failed");
        return new(true, null);
    }

    /// <summary>
    /// A restart stops the old session, then starts on the new window. A stop the engine refused
    /// leaves the old session as it was; a refused start leaves nothing running; a start is only
    /// Started once the engine's callback confirms it, else Unknown.
    /// </summary>
    public static LosslessRestartResult Restart(bool stopped, bool started, bool callbackSeen, int windowsBefore, int windowsAfter) => new()
    {
        Outcome = !stopped || !started ? LosslessRestartOutcome.NotStarted
            : callbackSeen ? LosslessRestartOutcome.Started : LosslessRestartOutcome.Unknown,
        PreviousSessionUntouched = !stopped,
        ConfirmedByCallback = stopped && started && callbackSeen,
        OutputWindowsBefore = windowsBefore,
        OutputWindowsAfter = windowsAfter,
    };
}
