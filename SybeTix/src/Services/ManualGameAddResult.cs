using SybeTix.Models;

namespace SybeTix.Services;

/// <summary>The outcome of one candidate in a manual add batch.</summary>
public sealed class ManualGameAddResult
{
    public ManualGameCandidate Candidate { get; }

    public ManualGameAddStatus Status { get; }

    /// <summary>Title of the library row the candidate matched, when it was already there.</summary>
    public string? ExistingTitle { get; }

    /// <summary>
    /// existingTitle is set only for AlreadyInLibrary results; every other status leaves it null.
    /// </summary>
    public ManualGameAddResult(ManualGameCandidate candidate, ManualGameAddStatus status, string? existingTitle = null)
    {
        Candidate = candidate;
        Status = status;
        ExistingTitle = existingTitle;
    }
}
