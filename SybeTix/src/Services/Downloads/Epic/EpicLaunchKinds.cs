/*
 * Shared types for launch preparation: the mode and refusal reason of a decision, the state of the
 * stored account link, the outcome of one timed remote call, the caller's options and the
 * resulting plan. A refused plan carries empty strings for the executable and directory, no
 * arguments and no token file.
 */
using System.Net.Http;

namespace SybeTix.Services.Downloads.Epic;

public enum EpicLaunchMode
{
    Refused,
    Bare,
    WithTicket
}

public enum EpicLaunchReason
{
    None,
    LinkNeeded,
    NoNetwork,
    ExchangeRejected,
    OwnershipRejected,
    ExecutableMissing,
    RecordUnusable
}

public sealed record EpicLaunchIdentity(string AccountId, string DisplayName);

public enum EpicLinkState
{
    Linked,
    Missing,
    Expired,
    Unreachable
}

public enum EpicCallOutcome
{
    NotTried,
    Ok,
    Unreachable,
    Rejected,
    Refused,
    CredentialsRejected
}

public sealed class EpicLaunchRequest
{
    public required string Folder { get; init; }

    public required string AppName { get; init; }

    public required string OwnershipTokenDirectory { get; init; }

    /// <summary>
    /// Applies to each remote call on its own, through TimedAsync, not to the whole preparation.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public required string Locale { get; init; }

    /// <summary>
    /// When null, progress notes are dropped.
    /// </summary>
    public Action<string>? Log { get; init; }
}

public sealed record EpicLaunchPlan(EpicLaunchDecision Decision, string? Executable, string? WorkingDirectory, IReadOnlyList<string>? Arguments, string? OwnershipTokenFile)
{
    /// <summary>
    /// Uses empty strings rather than null so callers reading a refused plan get no null paths.
    /// </summary>
    public static EpicLaunchPlan Refused(EpicLaunchReason why) => new(EpicLaunchDecision.Refuse(why), "", "", Array.Empty<string>(), null);
}

public sealed class EpicManifestException : Exception
{
    public EpicManifestException(EpicDownloadReason reason, string detail) : base(detail)
    {
        Reason = reason;
    }

    public EpicDownloadReason Reason { get; }
}
