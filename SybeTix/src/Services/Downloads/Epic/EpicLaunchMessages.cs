/*
 * Maps launch refusal reasons and offline-start notices to message keys. RecordUnusable, None and
 * any other reason not listed fall back to the generic failure key.
 */
namespace SybeTix.Services.Downloads.Epic;

public static class EpicLaunchMessages
{
    public const string NoNetwork = "epic_launch_no_network";

    public const string SignIn = "epic_launch_sign_in";

    public const string ExchangeRejected = "epic_launch_rejected";

    public const string OwnershipRejected = "epic_launch_ownership_rejected";

    public const string ExecutableMissing = "epic_launch_executable_missing";

    public const string OfflineSession = "epic_launch_offline_session";

    public const string Failed = "launch_failed";

    public static string RefusalKey(EpicLaunchReason reason) => reason switch
    {
        EpicLaunchReason.NoNetwork => NoNetwork,
        EpicLaunchReason.LinkNeeded => SignIn,
        EpicLaunchReason.ExchangeRejected => ExchangeRejected,
        EpicLaunchReason.OwnershipRejected => OwnershipRejected,
        EpicLaunchReason.ExecutableMissing => ExecutableMissing,
        _ => Failed
    };

    /// <summary>
    /// A bare start always shows the offline-session notice, and LinkNeeded adds the sign-in prompt
    /// after it.
    /// </summary>
    public static IReadOnlyList<string> BareNoticeKeys(EpicLaunchReason reason) => reason == EpicLaunchReason.LinkNeeded ? [OfflineSession, SignIn] : [OfflineSession];
}
