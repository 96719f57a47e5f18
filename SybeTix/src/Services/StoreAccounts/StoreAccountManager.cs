using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Owns the set of store-account providers for the session. Panels ask
/// here rather than holding their own provider instances, so a single
/// in-flight request per provider can be enforced and capability checked
/// uniformly.
/// </summary>
public static class StoreAccountManager
{
    /// <summary>
    /// Keyed by provider, so there is at most one instance per store; a second Register replaces
    /// the first.
    /// </summary>
    private static readonly Dictionary<StoreProvider, IStoreAccountProvider> _providers = new();

    /// <summary>
    /// A fresh list is returned each call, so callers can enumerate it while a Register happens
    /// later.
    /// </summary>
    public static IReadOnlyList<IStoreAccountProvider> Providers => _providers.Values.ToList();

    public static void Register(IStoreAccountProvider provider)
    {
        // A null provider is ignored without logging.
        if (provider == null) return;
        if (_providers.ContainsKey(provider.Provider))
        {
            Logger.Instance.Log($"[StoreAccountManager] Register: {provider.Provider} was already registered, replacing it.");
        }
        _providers[provider.Provider] = provider;
        Logger.Instance.Log($"[StoreAccountManager] Registered {provider.Provider} capabilities:{provider.Capabilities} serverProxy:{provider.RequiresServerProxy}");
    }

    public static IStoreAccountProvider? Get(StoreProvider provider)
        => _providers.TryGetValue(provider, out var p) ? p : null;

    public static bool Supports(StoreProvider provider, StoreCapabilities capabilities)
    {
        var p = Get(provider);
        // Every requested flag must be declared; a partial overlap returns false, and an
        // unregistered provider returns false.
        return p != null && (p.Capabilities & capabilities) == capabilities;
    }

    /// <summary>
    /// Sign in through <paramref name="provider"/> using the given options.
    /// ForceAccountPicker is only honoured if the provider declared its
    /// capability; asking a provider that never declared it would be a
    /// button that does nothing, so it is refused loudly at the source
    /// rather than silently carried out blind.
    /// </summary>
    public static Task<LinkResult> LinkAsync(
        IStoreAccountProvider provider, LinkOptions? options, CancellationToken ct)
    {
        System.ArgumentNullException.ThrowIfNull(provider);
        options ??= LinkOptions.Default;

        // Only the picker request is checked; any other option the caller set is discarded too,
        // because the replacement is Default.
        if (options.ForceAccountPicker && !provider.Capabilities.HasFlag(StoreCapabilities.AccountPicker))
        {
            Logger.Instance.LogError(
                $"[StoreAccountManager] PROGRAMMING ERROR: ForceAccountPicker was requested for a provider " +
                $"that does not declare AccountPicker ({provider.Provider}). The flag is dropped; the UI " +
                $"should not have offered this action.");
            // The call still goes ahead with Default rather than failing, so the user gets an
            // ordinary sign-in.
            options = LinkOptions.Default;
        }

        return provider.LinkAsync(options, ct);
    }
}
