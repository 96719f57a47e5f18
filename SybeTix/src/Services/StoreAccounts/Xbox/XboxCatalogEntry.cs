using System.Collections.Generic;

namespace SybeTix.Services.StoreAccounts.Xbox;

// Catalog data for one Xbox title: artwork, sizes, bundle membership and the
// launcher an installed copy is handed to.
public readonly record struct XboxCatalogEntry(
    string ProductId,
    string? PosterUrl,
    string? HeroUrl,
    long? DownloadSizeBytes,
    string? BundledProductId,
    bool? NoInstallablePackage = null,
    // Where an installed copy is handed for launching.
    InstallLauncher Launcher = InstallLauncher.None,
    // Every product bundled under this title; null or empty when none is named,
    // in which case Children falls back to BundledProductId.
    IReadOnlyList<string>? BundledProductIds = null,
    bool IsStub = false,
    // Declared install size in bytes; null where none is declared.
    long? StubInstallSizeBytes = null)
{
    // The bundled product ids: BundledProductIds when it has any entries,
    // otherwise BundledProductId alone, otherwise none.
    public IReadOnlyList<string> Children =>
        BundledProductIds is { Count: > 0 } ids ? ids
        : BundledProductId is not null ? new[] { BundledProductId }
        : System.Array.Empty<string>();
}
