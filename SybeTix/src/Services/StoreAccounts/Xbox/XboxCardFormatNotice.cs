using System.Collections.Generic;
using System.IO;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

// Warns when a removable card that is not NTFS is inserted, since Xbox installs
// need an NTFS volume.
public static class XboxCardFormatNotice
{
    private const string Tag = "[XboxInstall]";

    // Repeated arrivals of the same drive within this span count as one
    // insertion and are not announced again.
    private static readonly System.TimeSpan SameInsertion = System.TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keyed by drive path, ignoring case, so "E:\" and "e:\" share one entry. Entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, System.DateTime> _lastShown
        = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Threading.Lock _lock = new();

    public static void OnDriveArrived(string drivePath)
    {
        try
        {
            var info = new DriveInfo(drivePath);

            // Only a removable volume can be the card. A fixed disk that is
            // simply not NTFS gets no notice.
            if (info.DriveType != DriveType.Removable || !info.IsReady)
                return;

            var format = info.DriveFormat;

            // Only a volume reported as NTFS is exempted; any other filesystem
            // gets the notice.
            if (string.Equals(format, "NTFS", System.StringComparison.OrdinalIgnoreCase))
                return;

            var now = System.DateTime.UtcNow;
            // Check and stamp happen under one lock so two near-simultaneous arrivals cannot both
            // pass and show two toasts.
            using (_lock.EnterScope())
            {
                // Example: arrivals at 0 s and 4 s announce once; a third at 12 s is 8 s after the
                // stamp at 4 s and stays silent.
                if (_lastShown.TryGetValue(drivePath, out var prev) && now - prev < SameInsertion)
                    return;
                // The stamp is refreshed only when a notice is shown.
                _lastShown[drivePath] = now;
            }

            Logger.Instance.Log($"{Tag} card {drivePath} inserted as {format}: Xbox installs need NTFS, notice shown");

            ObdaVel.Notifications.ToastManager.Show(
                Localization.LocalizationManager.GetString("disk_space_sd_card") ?? "SD card",
                Localization.LocalizationManager.GetString("install_target_needs_ntfs") ?? "Format the card as NTFS to install Xbox games",
                null,
                3500);
        }
        catch (System.Exception ex)
        {
            Logger.Instance.LogError($"{Tag} card format notice for {drivePath}: {ex.GetType().Name} hr=0x{ex.HResult:X8}");
        }
    }
}
