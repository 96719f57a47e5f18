namespace SybeTix.Services.StoreAccounts.Models
{
    // Result pattern — how a link attempt ended arrives here as a status and a
    // reason, never as an exception.
    public sealed class LinkResult
    {
        public AccountStatus Status { get; init; }

        /// <summary>
        /// Null when no account was linked.
        /// </summary>
        public StoreAccount? Account { get; init; }

        public bool WasCancelled { get; init; }

        // Why the link ended.
        public LinkFailureReason Reason { get; init; }

        // Provider-supplied detail beside the Reason; null when there is none.
        public string? Detail { get; init; }
    }
}
