namespace SybeTix.Services.Downloads.Epic;

/// <summary>A start's permission, with the reason behind it.</summary>
public readonly record struct EpicLaunchDecision(EpicLaunchMode Mode, EpicLaunchReason Reason)
{
    public static EpicLaunchDecision SignedIn => new(EpicLaunchMode.WithTicket, EpicLaunchReason.None);
    public static EpicLaunchDecision Bare(EpicLaunchReason why) => new(EpicLaunchMode.Bare, why);
    public static EpicLaunchDecision Refuse(EpicLaunchReason why) => new(EpicLaunchMode.Refused, why);
}

public static class EpicLaunchRules
{
    /// <summary>
    /// Decides a start from the link state, the exchange's outcome and the ownership check's. Without a
    /// required token a start that cannot be authorised goes bare; with one it is refused.
    /// </summary>
    public static EpicLaunchDecision Decide(bool tokenRequired, EpicLinkState link, EpicCallOutcome exchange, EpicCallOutcome ownership)
    {
        // The link is judged before the exchange. Usable link states fall through to the exchange
        // outcome.
        switch (link)
        {
            case EpicLinkState.Missing:
            case EpicLinkState.Expired:
                return Offline(tokenRequired, EpicLaunchReason.LinkNeeded);
            case EpicLinkState.Unreachable: return Offline(tokenRequired, EpicLaunchReason.NoNetwork);
        }
        switch (exchange)
        {
            // An exchange that was never attempted is treated as no network.
            case EpicCallOutcome.NotTried:
            case EpicCallOutcome.Unreachable:
                return Offline(tokenRequired, EpicLaunchReason.NoNetwork);
            case EpicCallOutcome.CredentialsRejected:
                return Offline(tokenRequired, EpicLaunchReason.LinkNeeded);
            // Refused even when no token is required: a rejected exchange never goes bare.
            case EpicCallOutcome.Rejected:
                return EpicLaunchDecision.Refuse(EpicLaunchReason.ExchangeRejected);
        }
        // Without a token requirement, the ownership outcome is ignored.
        if (!tokenRequired) return EpicLaunchDecision.SignedIn;
        // A token is required here, so there is no bare fallback. Any ownership outcome not
        // listed, including NotTried and Unreachable, refuses as no network.
        return ownership switch
        {
            EpicCallOutcome.Ok => EpicLaunchDecision.SignedIn,
            EpicCallOutcome.CredentialsRejected => EpicLaunchDecision.Refuse(EpicLaunchReason.LinkNeeded),
            EpicCallOutcome.Rejected => EpicLaunchDecision.Refuse(EpicLaunchReason.OwnershipRejected),
            _ => EpicLaunchDecision.Refuse(EpicLaunchReason.NoNetwork),
        };
    }

    private static EpicLaunchDecision Offline(bool tokenRequired, EpicLaunchReason why) =>
        tokenRequired ? EpicLaunchDecision.Refuse(why) : EpicLaunchDecision.Bare(why);

    /// <summary>Whether the title demands the token: the refresh's answer, else the recorded one, else yes.</summary>
    public static bool TokenRequired(bool? recorded, bool? refreshed) => refreshed ?? recorded ?? true;
}
