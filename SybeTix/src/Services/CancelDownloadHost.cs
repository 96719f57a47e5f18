using SybeTix.Interface;

namespace SybeTix.Services;

/// <summary>A surface where a confirmed cancel goes back to: a fresh details page on the same tile state already saw, the library's failed tile on its retry pill.</summary>
public sealed record CancelDownloadHost(
    INavigationZone Anchor,
    string Pfn,
    string ProductId,
    string Title,
    Action<bool> OnDone,
    Action? OnRetry = null);
