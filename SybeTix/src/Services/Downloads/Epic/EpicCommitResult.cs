namespace SybeTix.Services.Downloads.Epic
{
    /// <summary>The outcome of a differential commit, which decides whether to roll back and retry with a full download.</summary>
    /// <param name="Outcome">What the commit did.</param>
    /// <param name="Detail">The reason for a failure or an overflow, when there is one.</param>
    /// <param name="Record">The updated install record on success, which reflects a renamed EXE.</param>
    public sealed record EpicCommitResult(
        EpicCommitOutcome Outcome,
        string Detail = null,
        EpicInstallRecord Record = null)
    {
        /// <summary>True once the chunk files are in place and the cache and record are updated.</summary>
        public bool Succeeded => Outcome == EpicCommitOutcome.Done;
    }
}
