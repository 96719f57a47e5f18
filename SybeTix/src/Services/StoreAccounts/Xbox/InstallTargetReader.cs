using System.IO;
using Windows.Management.Deployment;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// The hardware probes behind the install-target choice: which drives can take an install, as
/// <see cref="InstallVolume"/> facts for InstallTargetRules, each with the Store package volume
/// registered on it when there is one.
/// </summary>
public static class InstallTargetReader
{
    /// <summary>One drive that may take an install: its facts, and its Store volume (null when none is registered).</summary>
    public sealed record Target(InstallVolume Facts, PackageVolume? Volume);

    /// <summary>
    /// The Store's package volumes plus every ready drive without one (such a drive reads as
    /// NeedsSetup, and the launcher registers it), and the system drive's mount.
    /// </summary>
    public static async Task<(List<Target> Targets, string SystemMount)> ReadAsync()
    {
        var disks = await DiskSpaceReader.ReadAsync().ConfigureAwait(false);
        var volumes = await Task.Run(() => new PackageManager().FindPackageVolumes().ToList()).ConfigureAwait(false);
        var targets = new List<Target>();
        foreach (var volume in volumes)
        {
            string mount = (volume.MountPoint ?? string.Empty).TrimEnd('\\', '/').ToUpperInvariant();
            var disk = disks.FirstOrDefault(d => MountOf(d.Root) == mount);
            targets.Add(new Target(new InstallVolume(volume.MountPoint ?? string.Empty, volume.IsOffline,
                volume.IsAppxInstallSupported, volume.IsFullTrustPackageSupported, disk != null, disk?.Format,
                disk != null && HasGamingRoot(disk.Root), disk?.Kind ?? DiskKind.Fixed, disk?.FreeBytes ?? 0,
                disk?.TotalBytes ?? 0, XboxInstallVolumes.StoreFolderExists(volume)), volume));
        }
        foreach (var disk in disks.Where(d => targets.All(t => t.Facts.Mount != MountOf(d.Root))))
            targets.Add(new Target(FactsOf(disk, storeFolderExists: false), null));
        string systemMount = disks.FirstOrDefault(d => d.Kind == DiskKind.System) is { } system ? MountOf(system.Root) : null;
        return (targets, systemMount);
    }

    /// <summary>The ready drives a plain folder install can go to (NTFS, exFAT or ReFS), without Store volumes.</summary>
    public static async Task<List<Target>> ReadFileDrivesAsync()
    {
        var disks = await DiskSpaceReader.ReadAsync().ConfigureAwait(false);
        return disks.Where(d => d.Format is { } f && (f.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                || f.Equals("exFAT", StringComparison.OrdinalIgnoreCase) || f.Equals("ReFS", StringComparison.OrdinalIgnoreCase)))
            .Select(d => new Target(FactsOf(d, storeFolderExists: true), null)).ToList();
    }

    private static InstallVolume FactsOf(DiskInfo disk, bool storeFolderExists)
        => new InstallVolume(disk.Root, false, false, false, true, disk.Format, HasGamingRoot(disk.Root),
            disk.Kind, disk.FreeBytes, disk.TotalBytes, storeFolderExists);

    private static string MountOf(string root) => root.TrimEnd('\\', '/').ToUpperInvariant();

    // The Xbox app marks a drive it installs to with a .GamingRoot file at its root.
    private static bool HasGamingRoot(string root)
    {
        try { return File.Exists(Path.Combine(root, ".GamingRoot")); }
        catch { return false; }
    }
}
