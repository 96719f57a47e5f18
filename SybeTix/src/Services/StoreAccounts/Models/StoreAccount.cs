/*
 * One linked store account: provider, the user's id and name there, link status, and when it was
 * linked and last synced.
 */
namespace SybeTix.Services.StoreAccounts.Models
{
    using System;

    public sealed class StoreAccount
    {
        public StoreProvider Provider { get; init; }

        public string? ProviderUserId { get; init; }

        public string? DisplayName { get; init; }

        public AccountStatus Status { get; init; }

        public DateTime? LinkedAt { get; init; }

        public DateTime? LastSyncAt { get; init; }
    }
}
