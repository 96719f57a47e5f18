namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The resource keys of the prerequisite prompt's strings.
/// </summary>
public static class EpicPrerequisiteMessages
{
    /// <summary>
    /// These are lookup keys, not text. Changing a value needs the matching resource entry changed
    /// too.
    /// </summary>
    public const string Running = "epic_prereq_running";
    public const string RestartNeeded = "epic_prereq_restart_needed";
    public const string FailedTitle = "epic_prereq_failed_title";
    public const string Declined = "epic_prereq_declined";
    public const string FailedCode = "epic_prereq_failed_code";
    public const string AnotherInstall = "epic_prereq_another_install";
    public const string Sha1Mismatch = "epic_prereq_sha1_mismatch";
    public const string Missing = "epic_prereq_missing";
    public const string UnsafePath = "epic_prereq_unsafe_path";
    public const string Retry = "epic_prereq_retry";
    public const string PlayAnyway = "epic_prereq_play_anyway";
    /// <summary>
    /// Unlike the others, this key carries no "epic_prereq_" prefix.
    /// </summary>
    public const string Cancel = "cancel";

    /// <summary>The resource key of the reason text for an outcome; anything without its own text shows the failure code.</summary>
    public static string ReasonKey(EpicPrerequisiteOutcome o) => o switch
    {
        EpicPrerequisiteOutcome.Declined => Declined,
        EpicPrerequisiteOutcome.AnotherInstallInProgress => AnotherInstall,
        EpicPrerequisiteOutcome.Sha1Mismatch => Sha1Mismatch,
        EpicPrerequisiteOutcome.InstallerMissing => Missing,
        EpicPrerequisiteOutcome.UnsafePath => UnsafePath,
        _ => FailedCode,
    };
}
