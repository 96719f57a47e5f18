namespace SybeTix.Services;

/// <summary>The outcome of one candidate in a manual add batch (ManualGameAddResult).</summary>
public enum ManualGameAddStatus
{
    Added,
    AlreadyInLibrary,
    NotAGame,
    Failed,
    TimedOut,
    Unresolved,
    Cancelled
}
