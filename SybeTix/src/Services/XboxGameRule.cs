namespace SybeTix.Services;

/// <summary>
/// <b>Xbox presence rule (WPF side)</b>.
/// Pure: every input is data, so the rule can be tested headless.
/// </summary>
public static class XboxGameRule
{
    /// <summary>Positive evidence inputs. Signals are "not removed" tokens — the rule never claims certainty.</summary>
    public static List<string> PositiveSignals(string fullName, string pfn, Inputs inputs)
    {
        var signals = new List<string>(4);
        // A null set counts as no evidence rather than failing, since the registry reader returns
        // null when the read throws.
        if (inputs.GamingServicesFullNames?.Contains(fullName) ?? false)
            signals.Add("gamingServices");
        // Only confirmed categories count; a Candidate entry is kept by the loader but adds no
        // signal here.
        if (inputs.GameListCategoryByPfn is { } cats && cats.TryGetValue(pfn, out var cat)
            && (cat == "ConfirmedBySystem" || cat == "ConfirmedByUser"))
            signals.Add("gameList:" + cat);
        // Unlike the two checks above, these sets are used without a null check, so callers must
        // pass empty sets, not null.
        if (inputs.OwnedPfns.Contains(pfn))
            signals.Add("owned");
        if (inputs.PlayedPfns.Contains(pfn))
            signals.Add("played");
        return signals;
    }

    /// <summary>Deny list. Returns the verifier token to log on the excluded line, or null when not denied.</summary>
    public static string? DenyReason(string familyName, string idName)
    {
        // System families are matched case-insensitively against the family name, and they are
        // checked before the id-name list, so a package matching both logs "system-prefix".
        foreach (var prefix in SystemFamilyPrefixes)
            if (familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return "system-prefix";
        // Id-name prefixes are case-sensitive, and the matching prefix goes into the token so the
        // log shows which entry excluded the package.
        foreach (var prefix in IgnoredIdNamePrefixes)
            if (idName.StartsWith(prefix, StringComparison.Ordinal))
                return "ignore-list:" + prefix;
        return null;
    }

    /// <summary>Sealed pfn → classification input.</summary>
    public sealed record Inputs(
        IReadOnlySet<string> GamingServicesFullNames,
        IReadOnlyDictionary<string, string> GameListCategoryByPfn,
        IReadOnlySet<string> OwnedPfns,
        IReadOnlySet<string> PlayedPfns);

    /// <summary>
    /// Entries are prefixes, so "Windows" also excludes every family that starts with that text.
    /// </summary>
    public static readonly string[] SystemFamilyPrefixes =
    [
        "Microsoft.Windows", "Microsoft.NET", "Microsoft.VCLibs", "Microsoft.Advertising",
        "Microsoft.XboxIdentityProvider", "Windows", "Microsoft.PowerAutomateDesktop",
        "AdvancedMicroDevicesInc-2.AMDRadeonSoftware",
        "Microsoft.ScreenSketch",
        "B9ECED6F.Glidex",
    ];
    public static readonly string[] IgnoredIdNamePrefixes =
    [
        "Microsoft.Paint", "Microsoft.Whiteboard", "Microsoft.MicrosoftJournal",
        "SpotifyAB.SpotifyMusic", "Microsoft.GamingApp",
        "Microsoft.YourPhone",
        "B9ECED6F.ArmouryCrateSE",
        "TheBrowserCompany.Arc",
        "AppleInc.AppleMusicWin",
        "12030rocksdanister.LivelyWallpaper",
        "AppleInc.iTunes",
        "AD2F1837.HPPrinterControl",
        "Microsoft.SkypeApp",
    ];
}
