/*
 * Builds display-catalog query URLs for batches of product ids and parses the JSON reply into one
 * XboxCatalogEntry per product, with images, the desktop download size, a bundle id, an
 * installable-package verdict and a launcher. Parse walks each product through Images, Size,
 * NoPackage, LauncherOf and BundledChildren, which read the same DisplaySkuAvailabilities data
 * independently. A shell product without its own size can later be passed to MergeShell with the
 * parsed entries for its bundled children, which fills gaps from those answers. PackageStateOf and
 * FromPackageState turn the verdict, launcher and stub flag into a single nullable int and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Xbox;

public static class XboxCatalog
{
    public const int MaxBatch = 20;
    public const string StubApplicationId = "GDKStubGame";
    private const int NoPackageBase = 10;
    private const int StubBase = 20;

    public static readonly TimeSpan Ttl = TimeSpan.FromDays(7);

    /// <summary>
    /// Ids are joined with commas and market and language are appended unencoded; the neutral
    /// language is always requested alongside the given one.
    /// </summary>
    public static string BuildUrl(IEnumerable<string> productIds, string market, string language)
        => "https://displaycatalog.mp.microsoft.com/v7.0/products?bigIds="
           + string.Join(',', productIds)
           + "&market=" + market + "&languages=" + language + ",neutral";

    /// <summary>
    /// A missing timestamp always needs a refresh, and exactly seven days elapsed counts as stale.
    /// </summary>
    public static bool NeedsRefresh(DateTime? fetchedAt, DateTime nowUtc)
        => fetchedAt is not { } at || nowUtc - at >= Ttl;

    /// <summary>
    /// Empty or whitespace input, a missing Products array or malformed JSON all yield a list
    /// rather than an exception; on a parse failure, entries added before the failure are still
    /// returned.
    /// </summary>
    public static List<XboxCatalogEntry> Parse(string json)
    {
        var entries = new List<XboxCatalogEntry>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return entries;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Products", out var products)
                || products.ValueKind != JsonValueKind.Array)
            {
                return entries;
            }

            foreach (var product in products.EnumerateArray())
            {
                var productId = Text(product, "ProductId");
                // Products without a string ProductId are dropped, so the result can be shorter
                // than the request.
                if (string.IsNullOrEmpty(productId))
                {
                    continue;
                }

                var (poster, hero) = Images(product);
                var (size, bundled, isStub, stubInstall) = Size(product);
                // A stub package forces the verdict to true without consulting NoPackage.
                var noInstallable = isStub ? true : NoPackage(product, size, bundled);
                var launcher = LauncherOf(FamilyNameOf(product));
                // Child ids are only gathered for sizeless, non-stub products, the case MergeShell
                // can complete.
                var children = size is null && !isStub ? BundledChildren(product) : null;
                entries.Add(new XboxCatalogEntry(productId, poster, hero, size, bundled, noInstallable, launcher, children, isStub, stubInstall));
            }
        }
        catch
        {
            return entries;
        }

        return entries;
    }

    /// <summary>
    /// Across all locales the first URI of each purpose wins; Poster beats BoxArt and SuperHeroArt
    /// beats TitledHeroArt regardless of which locale or position they appear in.
    /// </summary>
    private static (string? Poster, string? Hero) Images(JsonElement product)
    {
        string? poster = null, boxArt = null, bannerHero = null, titledHero = null;
        if (product.TryGetProperty("LocalizedProperties", out var localized)
            && localized.ValueKind == JsonValueKind.Array)
        {
            foreach (var locale in localized.EnumerateArray())
            {
                if (!locale.TryGetProperty("Images", out var images)
                    || images.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var item in images.EnumerateArray())
                {
                    var uri = Https(Text(item, "Uri"));
                    // Items with no usable Uri are skipped so an empty string never becomes an
                    // image URL.
                    if (uri.Length == 0)
                    {
                        continue;
                    }

                    switch (Text(item, "ImagePurpose"))
                    {
                        case "Poster":
                            poster ??= uri;
                            break;
                        case "BoxArt":
                            boxArt ??= uri;
                            break;
                        case "SuperHeroArt":
                            bannerHero ??= uri;
                            break;
                        case "TitledHeroArt":
                            titledHero ??= uri;
                            break;
                    }
                }
            }
        }

        return (poster ?? boxArt, bannerHero ?? titledHero);
    }

    // The byte size of the first sized Windows.Desktop package, or else
    // the primary BundledSkus content id when one is declared.
    private static (long? Size, string? Bundled, bool IsStub, long? StubInstall)
        Size(JsonElement product)
    {
        // Returns all-null with no stub flag when the product has no availabilities array.
        if (!product.TryGetProperty("DisplaySkuAvailabilities", out var availabilities)
            || availabilities.ValueKind != JsonValueKind.Array)
        {
            return (null, null, false, null);
        }

        string? bundled = null;
        foreach (var availability in availabilities.EnumerateArray())
        {
            // Only SKUs whose SkuType is full, compared case-insensitively, and which have
            // Properties are examined.
            if (!availability.TryGetProperty("Sku", out var sku)
                || !Text(sku, "SkuType").Equals("full", StringComparison.OrdinalIgnoreCase)
                || !sku.TryGetProperty("Properties", out var properties))
            {
                continue;
            }

            if (properties.TryGetProperty("Packages", out var packages)
                && packages.ValueKind == JsonValueKind.Array)
            {
                foreach (var package in packages.EnumerateArray())
                {
                    if (!Platform(package).Equals("Windows.Desktop", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var bytes = Bytes(package, "MaxDownloadSizeInBytes");
                    // Packages with a zero, negative, missing or unparsable download size are
                    // passed over, so the next desktop package can still supply the size.
                    if (bytes <= 0)
                    {
                        continue;
                    }

                    // A sized desktop package hosting the stub application returns no download
                    // size; its install size is kept only when positive.
                    if (IsStubPackage(package))
                    {
                        var stubInstall = Bytes(package, "MaxInstallSizeInBytes");
                        return (null, null, IsStub: true, StubInstall: stubInstall > 0 ? stubInstall : null);
                    }

                    return (bytes, null, false, null);
                }
            }

            // Reached only when this SKU produced no sized package; the first SKU that declares a
            // bundle fixes the id.
            bundled ??= PrimaryBundle(properties);
        }

        return (null, bundled, false, null);
    }

    // GDKStubGame hosts the framework package, never a title entry point.
    private static bool IsStubPackage(JsonElement package)
    {
        if (!package.TryGetProperty("Applications", out var applications)
            || applications.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Any one application with the exact, case-sensitive stub id marks the whole package.
        foreach (var application in applications.EnumerateArray())
        {
            if (Text(application, "ApplicationId").Equals(StubApplicationId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    // The full-download SKU's BundledSkus list, in manifest order; null when
    // the shell declares none.
    private static IReadOnlyList<string>? BundledChildren(JsonElement product)
    {
        if (!product.TryGetProperty("DisplaySkuAvailabilities", out var availabilities)
            || availabilities.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var ids = new List<string>();
        foreach (var availability in availabilities.EnumerateArray())
        {
            if (!availability.TryGetProperty("Sku", out var sku)
                || !Text(sku, "SkuType").Equals("full", StringComparison.OrdinalIgnoreCase)
                || !sku.TryGetProperty("Properties", out var properties)
                || !properties.TryGetProperty("BundledSkus", out var bundled)
                || bundled.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var bundle in bundled.EnumerateArray())
            {
                var id = Text(bundle, "BigId");
                // Ids are deduplicated case-insensitively across all full SKUs, keeping the first
                // spelling seen.
                if (id.Length > 0 && !ids.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    ids.Add(id);
                }
            }
        }

        return ids.Count > 0 ? ids : null;
    }

    // A present size always proves a package exists. True only when a
    // full-download SKU's Properties object was seen and none of them
    // carries a non-empty Packages array; null when nothing is known.
    private static bool? NoPackage(JsonElement product, long? size, string? bundled)
    {
        if (size is not null)
        {
            return false;
        }

        // With a bundle id declared, the result is null rather than true even when no packages are
        // listed.
        if (bundled is not null)
        {
            return null;
        }

        if (!product.TryGetProperty("DisplaySkuAvailabilities", out var availabilities)
            || availabilities.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var sawFullDownload = false;
        foreach (var availability in availabilities.EnumerateArray())
        {
            if (availability.TryGetProperty("Sku", out var sku)
                && Text(sku, "SkuType").Equals("full", StringComparison.OrdinalIgnoreCase)
                && sku.TryGetProperty("Properties", out var properties))
            {
                // One full SKU with Properties is enough to allow a true result; a single
                // non-empty Packages array anywhere ends the scan with false.
                sawFullDownload = true;
                if (properties.TryGetProperty("Packages", out var packages)
                    && packages.ValueKind == JsonValueKind.Array
                    && packages.GetArrayLength() > 0)
                {
                    return false;
                }
            }
        }

        return sawFullDownload ? true : null;
    }

    public static XboxCatalogEntry MergeShell(
        XboxCatalogEntry shell, IReadOnlyDictionary<string, XboxCatalogEntry> childAnswers)
    {
        // Answers are ordered by the shell's child list first, then any supplied answers not in
        // that list, in dictionary order.
        var children = shell.Children;
        var answers = new List<XboxCatalogEntry>(children.Count);
        foreach (var id in children)
        {
            if (childAnswers.TryGetValue(id, out var answer))
            {
                answers.Add(answer);
            }
        }

        foreach (var extra in childAnswers.Values)
        {
            if (!children.Contains(extra.ProductId, StringComparer.OrdinalIgnoreCase))
            {
                answers.Add(extra);
            }
        }

        // The declared bundle's answer, when supplied, takes precedence over the other answers for
        // size and images.
        XboxCatalogEntry? bundledAnswer = shell.BundledProductId is { } bundledId
            && childAnswers.TryGetValue(bundledId, out var declared)
            ? declared : null;

        // Size falls back from the shell, to the declared bundle, to the largest child size; for
        // example children of 3000 and 5000 bytes give 5000.
        var size = shell.DownloadSizeBytes ?? bundledAnswer?.DownloadSizeBytes;
        if (size is null)
        {
            foreach (var answer in answers)
            {
                if (answer.DownloadSizeBytes is { } bytes && (size is null || bytes > size))
                {
                    size = bytes;
                }
            }
        }

        bool? noInstallablePackage;
        if (size is not null)
        {
            noInstallablePackage = false;
        }
        else if (answers.Count >= children.Count && answers.Count > 0
                 && answers.TrueForAll(entry =>
                     entry.NoInstallablePackage == true && entry.DownloadSizeBytes is null))
        {
            noInstallablePackage = true;
        }
        else
        {
            noInstallablePackage = null;
        }

        var launcher = shell.Launcher;
        // The shell's own launcher stands unless it is None, in which case the first answer with a
        // launcher is used.
        if (launcher == InstallLauncher.None)
        {
            foreach (var answer in answers)
            {
                if (answer.Launcher != InstallLauncher.None)
                {
                    launcher = answer.Launcher;
                    break;
                }
            }
        }

        var poster = shell.PosterUrl ?? bundledAnswer?.PosterUrl;
        var hero = shell.HeroUrl ?? bundledAnswer?.HeroUrl;
        // Each image is filled from the first answer that has it, after the shell and declared
        // bundle.
        foreach (var answer in answers)
        {
            poster ??= answer.PosterUrl;
            hero ??= answer.HeroUrl;
        }

        // The declared bundle's stub install size leads; otherwise the
        // largest one among the children.
        var isStub = noInstallablePackage == true && answers.Exists(entry => entry.IsStub);
        var installSize = isStub ? bundledAnswer?.StubInstallSizeBytes : null;
        if (installSize is null && isStub)
        {
            foreach (var answer in answers)
            {
                if (answer.StubInstallSizeBytes is { } bytes && (installSize is null || bytes > installSize))
                {
                    installSize = bytes;
                }
            }
        }

        return new XboxCatalogEntry(
            shell.ProductId, poster, hero, size, shell.BundledProductId, noInstallablePackage,
            launcher, shell.BundledProductIds, isStub,
            installSize);
    }

    private static string FamilyNameOf(JsonElement product)
        => product.TryGetProperty("Properties", out var properties)
            ? Text(properties, "PackageFamilyName")
            : string.Empty;

    // The suffix after the family name's final underscore picks the launcher.
    public static InstallLauncher LauncherOf(string packageFamilyName)
    {
        var family = packageFamilyName ?? string.Empty;
        var underscore = family.LastIndexOf('_');
        if (underscore < 0 || underscore == family.Length - 1)
        {
            return InstallLauncher.None;
        }

        return family[(underscore + 1)..].ToLowerInvariant() switch
        {
            "q5ha1ztykcgvj" => InstallLauncher.EaApp,
            "ngz4m417e0mpw" => InstallLauncher.UbisoftConnect,
            "kdg5n7x41qwkg" => InstallLauncher.BattleNet,
            "htdcg2kgmrmva" => InstallLauncher.RiotClient,
            _ => InstallLauncher.None,
        };
    }

    // Null is don't-know; the stub base marks a GDK stub shell.
    public static int? PackageStateOf(bool? noInstallablePackage, InstallLauncher launcher, bool isStub = false)
        => noInstallablePackage switch
        {
            false => 0,
            true => (isStub ? StubBase : NoPackageBase) + (int)launcher,
            _ => null,
        };

    /// <summary>
    /// Inverts PackageStateOf: 0 is false, values from 20 whose offset is a defined launcher are
    /// stub states, values from 10 to 19 are non-stub states; for example 22 decodes to true,
    /// launcher 2, stub.
    /// </summary>
    public static (bool? NoInstallablePackage, InstallLauncher Launcher, bool IsStub) FromPackageState(int? state)
    {
        if (state == 0)
        {
            return (false, InstallLauncher.None, false);
        }

        if (state is { } isStub && isStub >= StubBase
            && Enum.IsDefined(typeof(InstallLauncher), isStub - StubBase))
        {
            return (true, (InstallLauncher)(isStub - StubBase), true);
        }

        if (state is { } value && value >= NoPackageBase && value < StubBase
            && Enum.IsDefined(typeof(InstallLauncher), value - NoPackageBase))
        {
            return (true, (InstallLauncher)(value - NoPackageBase), false);
        }

        // Null, negative values, gaps such as 1 to 9 and offsets that are not defined launchers
        // all decode to unknown with no launcher.
        return (null, InstallLauncher.None, false);
    }

    /// <summary>
    /// Only the first platform dependency is checked; a missing or empty array yields an empty
    /// name, which never matches Windows.Desktop.
    /// </summary>
    private static string Platform(JsonElement package)
        => package.TryGetProperty("PlatformDependencies", out var platforms)
           && platforms.ValueKind == JsonValueKind.Array && platforms.GetArrayLength() > 0
            ? Text(platforms[0], "PlatformName")
            : string.Empty;

    /// <summary>
    /// Returns the first bundle flagged IsPrimary with a literal true, otherwise the first
    /// non-empty id, and null when the list is absent or holds no ids.
    /// </summary>
    private static string? PrimaryBundle(JsonElement properties)
    {
        if (!properties.TryGetProperty("BundledSkus", out var bundled)
            || bundled.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        string? first = null;
        foreach (var sku in bundled.EnumerateArray())
        {
            var id = Text(sku, "BigId");
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            first ??= id;
            if (sku.TryGetProperty("IsPrimary", out var primary)
                && primary.ValueKind == JsonValueKind.True)
            {
                return id;
            }
        }

        return first;
    }

    private static string Https(string uri)
        => uri.StartsWith("//", StringComparison.Ordinal)
            ? "https:" + uri
            : uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? "https://" + uri[7..]
                : uri;

    /// <summary>
    /// Sizes may arrive as strings or numbers; a missing, non-numeric or unparsable value gives 0,
    /// which callers treat as no size, and fractional numbers are truncated.
    /// </summary>
    private static long Bytes(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value))
        {
            return 0;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(value.GetString(), out var text) ? text : 0,
            JsonValueKind.Number => value.TryGetInt64(out var integer) ? integer : (long)value.GetDouble(),
            _ => 0,
        };
    }

    /// <summary>
    /// Returns an empty string for non-object parents, missing properties and non-string values, so
    /// callers can compare results without null checks.
    /// </summary>
    private static string Text(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
}
