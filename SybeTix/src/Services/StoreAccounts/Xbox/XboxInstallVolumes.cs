using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Management.Deployment;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// Ensures a package volume is registered with <c>PackageManager</c> before we ask it to install
/// an offline package.
/// </summary>
public static class XboxInstallVolumes
{
    private const string Tag = "[XboxInstall]";

    /// <summary>
    /// Makes sure the package volume mounted at <paramref name="driveRoot"/> is registered,
    /// and returns it. An already-registered volume is reused; otherwise the drive's
    /// <c>WindowsApps</c> folder is added as a new volume. Nothing here removes a registration.
    /// </summary>
    public static Task<EnsuredVolume> EnsurePackageVolumeAsync(string driveRoot) => Task.Run(async () =>
    {
        // Normalises e.g. "d:\" or "d:/" to "D:" so it can be compared with each volume's mount
        // point after the same trailing-separator trim.
        var mount = driveRoot.TrimEnd('\\', '/').ToUpperInvariant();
        var root = mount + "\\";
        try
        {
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return Fail(mount, "drive-not-ready");
            if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                return Fail(mount, "not-ntfs", $"format={drive.DriveFormat}");
        }
        catch (Exception ex)
        {
            // A DriveInfo failure is reported as not ready, with the exception type and HRESULT
            // kept as detail for the log.
            return Fail(mount, "drive-not-ready", $"{ex.GetType().Name} hr=0x{ex.HResult:X8}");
        }

        var manager = new PackageManager();
        List<PackageVolume> volumes;
        try
        {
            volumes = manager.FindPackageVolumes().Where(v => string.Equals(
                (v.MountPoint ?? string.Empty).TrimEnd('\\', '/'), mount, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} volume {mount}: FindPackageVolumes threw {ex.GetType().Name} hr=0x{ex.HResult:X8}");
            // A failed lookup is treated as no registered volumes, so the code falls through to
            // adding one instead of giving up.
            volumes = new List<PackageVolume>();
        }

        // Offline registrations for this mount are only counted and logged; they are never removed
        // here.
        var offlineCount = volumes.Count(v => v.IsOffline);
        if (offlineCount > 0)
            Logger.Instance.Log($"{Tag} volume {mount}: {offlineCount} stale offline entr{(offlineCount == 1 ? "y" : "ies")} left as is");

        // Offline entries and entries whose store folder is gone are skipped; only an online
        // volume with an existing PackageStorePath is reused.
        var registered = volumes.FirstOrDefault(v => !v.IsOffline && StoreFolderExists(v));
        if (registered != null)
        {
            var reason = Unsupported(registered);
            if (reason != null) return Fail(mount, "volume-unsupported", reason);
            Logger.Instance.Log($"{Tag} volume {mount} already online ({registered.PackageStorePath})");
            return new EnsuredVolume(registered, null, false);
        }

        var folder = Path.Combine(root, "WindowsApps");
        var existed = Directory.Exists(folder);
        if (existed)
            Logger.Instance.Log($"{Tag} volume {mount}: {folder} already exists, registering it anyway");

        PackageVolume? added;
        try
        {
            added = await manager.AddPackageVolumeAsync(folder);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} volume {mount}: AddPackageVolumeAsync({folder}) threw {ex.GetType().Name} hr=0x{ex.HResult:X8}");
            // This path logs through LogError instead of Fail, so the reason carries the HRESULT,
            // e.g. "add-volume-failed:0x80070005".
            return new EnsuredVolume(null, $"add-volume-failed:0x{ex.HResult:X8}", false);
        }

        if (added == null) return Fail(mount, "add-volume-failed:null");
        // A freshly added volume can still come back offline, which makes it unusable for the
        // install.
        if (added.IsOffline) return Fail(mount, "volume-unsupported", "offline after add");
        var unsupportedReason = Unsupported(added);
        if (unsupportedReason != null) return Fail(mount, "volume-unsupported", unsupportedReason);
        Logger.Instance.Log($"{Tag} volume {mount} registered via AddPackageVolumeAsync ({added.PackageStorePath}, folderExisted={existed})");
        return new EnsuredVolume(added, null, true);
    });

    /// <summary>
    /// Returns null when the volume accepts both appx and full-trust packages; otherwise the first
    /// missing capability.
    /// </summary>
    private static string? Unsupported(PackageVolume v) =>
        !v.IsAppxInstallSupported ? "appx install not supported" :
        !v.IsFullTrustPackageSupported ? "full trust not supported" :
        null;

    /// <summary>
    /// Any exception from reading the path counts as the folder not existing.
    /// </summary>
    internal static bool StoreFolderExists(PackageVolume v)
    {
        try { return !string.IsNullOrEmpty(v.PackageStorePath) && Directory.Exists(v.PackageStorePath); }
        catch { return false; }
    }

    private static EnsuredVolume Fail(string mount, string reason, string? detail = null)
    {
        var log = Logger.Instance;
        log.Log($"{Tag} volume {mount} not usable: {reason}{(detail != null ? " (" + detail + ")" : string.Empty)}");
        return new EnsuredVolume(null, reason, false);
    }
}

/// <summary>Result of XboxInstallVolumes.EnsurePackageVolumeAsync.</summary>
/// <param name="Volume">Registered volume (with its current PackageStorePath), or null if unusable.</param>
/// <param name="Reason">Why the volume could not be used when Volume is null; null on success.</param>
/// <param name="Added">True when the volume was registered here (AddPackageVolumeAsync) rather than adopting one Windows already had.</param>
public sealed record EnsuredVolume(PackageVolume? Volume, string? Reason, bool Added);
