using System;
using SybeTix.Services.Downloads.Epic;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// A failed call to Epic's account service or an authorized Epic request. <see cref="Reason"/> is
/// what a link attempt reports; a network failure or an overloaded server is transient, so the
/// stored link is not judged broken by it.
/// </summary>
public sealed class EpicAuthException : Exception, IEpicRequestFailure
{
    public EpicAuthException(LinkFailureReason reason, string message) : base(message) => Reason = reason;

    public LinkFailureReason Reason { get; }

    /// <summary>The stored sign-in itself was refused; only a new sign-in recovers.</summary>
    public bool CredentialsRejected { get; init; }

    public bool IsTransient => Reason is LinkFailureReason.NetworkError or LinkFailureReason.Network;
}
