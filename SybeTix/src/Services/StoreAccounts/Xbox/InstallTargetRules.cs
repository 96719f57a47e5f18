namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>One selectable volume. Drive-card and system-partition states belong here;
/// Away/missing Store content-link state is health, not eligibility.</summary>
public sealed record InstallVolume(string MountPoint, bool IsOffline, bool AppxSupported,
    bool FullTrustSupported, bool DriveReady, string Format, bool HasGamingRoot,
    DiskKind Kind, long FreeBytes, long TotalBytes, bool StoreFolderExists = true)
{
    /// <summary>
    /// Normalized key used for dedupe, ordering and matching: "d:\" and "D:/" both become "D:".
    /// </summary>
    public string Mount => MountPoint.TrimEnd('\\', '/').ToUpperInvariant();
}

/// <summary>Pure target logic. Hardware probes live in InstallTargetReader; this is the deciding
/// core, fully unit-testable.</summary>
public static class InstallTargetRules
{
    /// <summary>Collapse duplicate drive rows WITHOUT erasing offline-ness. When
    /// one physical volume is enumerated twice — the Store's offline `*.OFFLINE` volume shadowing
    /// the real `\\?\Volume{guid}\` one — a plain mount-point dedupe randomly kept whichever came
    /// first and DROPPED its offline flag, so an Away drive read identical to a healthy one and
    /// every repair routed back through the stuck-download path. Distinct mounts are all kept,
    /// and where two DO collide we keep the most capable reading: online beats offline, and an
    /// online row whose Store-folder query succeeded beats one that couldn't.</summary>
    public static List<InstallVolume> Dedupe(IEnumerable<InstallVolume> volumes)
        => volumes.GroupBy(v => v.Mount).Select(g => g.OrderBy(v => v.IsOffline
            // An online row beats an offline one; among online rows, a resolved Store folder beats an unresolved one.
            ? 2 : (!v.StoreFolderExists ? 1 : 0)).First()).ToList();

    /// <summary>Classify a volume into its target state and, for Unsupported, a one-line reason.</summary>
    public static (InstallTargetState State, string? Reason) Classify(InstallVolume v)
    {
        // Readiness and format are checked before the capability flags, so a not-ready drive
        // always reports drive-not-ready even if it is also non-NTFS.
        if (!v.DriveReady) return (InstallTargetState.Unsupported, "drive-not-ready");
        if (!string.Equals(v.Format, "NTFS", StringComparison.OrdinalIgnoreCase))
            return (InstallTargetState.Unsupported, "not-ntfs");
        // Ready needs every flag at once; any online/offline or capability gap that passes the two
        // checks above falls through to NeedsSetup.
        if (!v.IsOffline && v.AppxSupported && v.FullTrustSupported && v.StoreFolderExists)
            return (InstallTargetState.Ready, null);
        // StoreFolderExists==false means our drive→folder mapping couldn't see it (unlettered
        // mount or a query failure), NOT that the drive lacks the folder — so send the user to
        // Microsoft's own "Prepare this drive" wizard to finish setup there rather than abandoning
        // the drive as unsupported. A part-offline drive is also NeedsSetup (catch-all below).
        return (InstallTargetState.NeedsSetup, null);
    }

    /// <summary>Candidates: dedupe, sort system → cards → other, then mount.</summary>
    public static List<InstallVolume> Candidates(IEnumerable<InstallVolume> volumes)
        => Dedupe(volumes)
            .OrderBy(v => v.Kind switch
            {
                DiskKind.System => 0,
                DiskKind.Card => 1,
                _ => 2
            })
            .ThenBy(v => v.Mount, StringComparer.Ordinal)
            .ToList();

    /// <summary>Only Ready and NeedsSetup volumes may be chosen.</summary>
    public static List<InstallVolume> Eligible(IEnumerable<InstallVolume> volumes)
        => Candidates(volumes).Where(v => Classify(v).State != InstallTargetState.Unsupported).ToList();

    /// <summary>Compact per-volume summary for the dialog-show log line, e.g.
    /// "D:(ready),E:(unsupported:drive-not-ready)". Per-volume StoreFolderExists is not listed here —
    /// the show line's sfOk= field (true iff every eligible volume's folder resolved) tells that
    /// case; the derived reason carries the rest.</summary>
    public static string OfferedForLog(IReadOnlyList<InstallVolume> candidates)
        => candidates.Count == 0 ? "none"
            : string.Join(",", candidates.Select(v =>
            {
                // Classify runs again here per volume, so the logged state always matches what
                // Eligible filtered on.
                var (state, reason) = Classify(v);
                return state switch
                {
                    InstallTargetState.Ready => v.Mount + "(ready)",
                    InstallTargetState.NeedsSetup => v.Mount + "(needs-setup)",
                    _ => v.Mount + "(unsupported:" + reason + ")"
                };
            }));

    /// <summary>True when the size is unknown or the volume has at least that much free space.</summary>
    public static bool Fits(InstallVolume v, long? sizeBytes) => sizeBytes is > 0 and var need ? v.FreeBytes >= need : true;

    /// <summary>Radio default: the remembered last target if still eligible AND has enough free
    /// space ("free" only — mount/ready are already implied, since a non-eligible volume is never
    /// `eligible`); else the default target on the same terms; else the first fitting eligible;
    /// else the first eligible.</summary>
    public static InstallVolume? DefaultChoice(IReadOnlyList<InstallVolume> eligible, string? lastMount, string? defaultMount, long? sizeBytes)
    {
        // Requires the volume to fit, so a remembered drive that is now too full is passed over.
        // Blank mounts yield null, letting the chain fall through.
        InstallVolume byMount(string? mount) => string.IsNullOrWhiteSpace(mount)
            ? null!
            : eligible.FirstOrDefault(v => v.Mount == mount.TrimEnd('\\', '/').ToUpperInvariant() && Fits(v, sizeBytes))!;
        // The last fallback ignores space, so a non-empty eligible list always gives a choice;
        // only an empty list returns null.
        return byMount(lastMount) ?? byMount(defaultMount) ?? eligible.FirstOrDefault(v => Fits(v, sizeBytes)) ?? eligible.FirstOrDefault();
    }

    /// <summary>
    /// One eligible volume is "single" whether or not the user clicked; with none or several and no
    /// user pick, "default".
    /// </summary>
    public static string Reason(int eligibleCount, bool userChose)
        => eligibleCount == 1 ? "single" : eligibleCount == 0 ? "default" : userChose ? "user" : "default";
}
