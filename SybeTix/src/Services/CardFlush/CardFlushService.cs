namespace SybeTix.Services.CardFlush;

/// <summary>What admitting a flush request meant.</summary>
public enum FlushAdmission
{
    StartNow,
    RunAfterCurrent,
    JoinedPending,
}

/// <summary>How a flush ended.</summary>
public enum CardFlushOutcome
{
    /// <summary>
    /// Flushed is the default value, 0, so an unassigned outcome reads as Flushed.
    /// </summary>
    Flushed,
    Failed,
    VolumeGone,
    NotACard,
}
