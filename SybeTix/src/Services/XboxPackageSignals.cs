using System.Diagnostics;
using Windows.ApplicationModel;
using Microsoft.Win32;
using SybeTix.Util;

using SybeTix.Services.StoreAccounts;
namespace SybeTix.Services;

/// <summary>
/// <b>WPF-side Xbox signal readers</b>: the owned/played/game-list/Gaming-Services
/// pfn sets the <see cref="XboxGameRule"/> inputs are assembled from. Never throws upward — a
/// dead signal degrades the verdict (logged), it never aborts a scan.
/// </summary>
internal static class XboxPackageSignals
{
    public const string GamingServicesRepositoryKey = @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Package";
    public sealed record GameListResult(Dictionary<string, string>? CategoryByPfn, long ElapsedMs,
        string? Error, bool TimedOut = false);

    /// <summary>
    /// How long the <c>GameList.FindAllAsync</c> enumeration may take before the list read is
    /// given up and reported as timed out.
    /// </summary>
    public static readonly TimeSpan GameListTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Game list category per pfn (max-confidence entry wins). Null = the list read failed;
    /// the caller logs it and proceeds without it.
    /// </summary>
    public static async Task<GameListResult> LoadGameListAsync()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The timeout only stops the wait; the enumeration may keep running in the background
            // after a timed-out result is returned.
            var (finished, entries) = await TaskTimeout.WaitAsync(
                WindowsRuntimeSystemExtensions.AsTask(Windows.Gaming.Preview.GamesEnumeration.GameList.FindAllAsync()),
                GameListTimeout);
            if (!finished)
                return new GameListResult(null, sw.ElapsedMilliseconds, $"timed out after {GameListTimeout.TotalMilliseconds:F0} ms", TimedOut: true);
            if (entries is null)
                return new GameListResult(null, sw.ElapsedMilliseconds, "null list");
            // Keys are case-insensitive, so family names that differ only in case collapse into
            // one entry that keeps the highest-ranked category.
            var best = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
                if (entry.Properties.TryGetValue("PackageFamilyName", out var pfn) && pfn is string s && s.Length > 0)
                {
                    var cat = entry.Category.ToString();
                    // A strict greater-than keeps the first entry on a tie, so with two Candidate
                    // entries the earlier one stays.
                    if (!best.TryGetValue(s, out var kept) || CategoryRank(cat) > CategoryRank(kept))
                        best[s] = cat;
                }

            return new GameListResult(best, sw.ElapsedMilliseconds, null);
        }
        catch (Exception ex)
        {
            // Any failure becomes a null map with the exception type and HRESULT, so a scan never
            // aborts because of the list.
            return new GameListResult(null, sw.ElapsedMilliseconds, $"{ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }
    /// <summary>
    /// Unknown category strings rank 0, below Candidate, so any known category replaces them.
    /// </summary>
    internal static int CategoryRank(string c) => c switch
    {
        "ConfirmedByUser" => 3,
        "ConfirmedBySystem" => 2,
        "Candidate" => 1,
        _ => 0,
    };
    /// <summary>Value names under GamingServices\PackageRepository\Package.</summary>
    public static HashSet<string> ReadGamingServicesPackages(out string? error)
    {
        error = null;
        try
        {
            // The 64-bit view is opened explicitly so the key is read from the same place
            // regardless of process bitness.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(GamingServicesRepositoryKey);
            // A missing key returns an empty set with an error note, which differs from a thrown
            // read, where null is returned.
            if (key is null)
            {
                error = "key absent";
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name}: {ex.Message}";
            // Null here means the read failed, unlike an empty set; the rule treats both as no
            // gaming-services evidence.
            return null;
        }
    }
    /// <summary>Every owned Xbox-store pfn.</summary>
    public static HashSet<string> ReadOwnedXboxPfns()
    {
        // Unlike the game-list map, this set is case-sensitive, so a pfn stored in different
        // casing will not match.
        var pfns = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // Only the second part of each owned key is kept, taken as the pfn.
            foreach (var identity in Data.DatabaseHelper.GetOwnedGamesIndexed(StoreProvider.Xbox).Keys)
                pfns.Add(identity.Item2);
        }
        catch (Exception ex) { Logger.Instance.LogError($"[GameScanner] xbox rule: owned pfns unreadable, deciding without them: {ex.Message}"); }
        return pfns;
    }
    /// <summary>Package family ids the user actually played.</summary>
    public static HashSet<string> ReadPlayedXboxPfns()
    {
        try { return Data.DatabaseHelper.GetPlayedXboxPackageFamilyIds(); }
        catch (Exception ex) { Logger.Instance.LogError($"[GameScanner] xbox rule: played pfns unreadable, deciding without them: {ex.Message}"); return new HashSet<string>(StringComparer.Ordinal); }
    }
    public static bool TryGetInstalledDate(Package package, out DateTime localInstalled)
    {
        localInstalled = default;
        try
        {
            var d = package.InstalledDate;      // DateTimeOffset; bogus values observed in the wild (0001-01-01, BCL min-date sentinel)
            // Dates before 2000 or more than a day ahead are rejected; the day of slack allows for
            // clock and timezone differences.
            if (d.Year < 2000 || d > DateTimeOffset.Now.AddDays(1))
                return false;
            localInstalled = d.LocalDateTime;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
