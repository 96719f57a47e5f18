using System;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>
/// The persisted Epic token pair plus the account identity. Timestamps are
/// absolute, which is what makes expiry decidable from the stored bytes alone.
/// </summary>
/// <remarks>
/// Plaintext only ever exists inside EpicTokenStore's Protect/Unprotect call;
/// the DPAPI blob is what reaches the disk.
/// </remarks>
internal sealed class EpicTokens
{
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// This is an absolute instant, refreshed five minutes ahead of time by EpicTokenSession.
    /// </summary>
    public DateTimeOffset AccessExpiresAt { get; set; }

    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// Once this passes, no refresh is attempted and a new sign-in is required.
    /// </summary>
    public DateTimeOffset RefreshExpiresAt { get; set; }

    public string AccountId { get; set; } = string.Empty;

    /// <summary>The Epic display name captured at sign in; empty when there was none.</summary>
    public string DisplayName { get; set; } = string.Empty;
}
