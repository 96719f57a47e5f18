using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.ZDCard;

/// <summary>
/// A detected card: the <see cref="CardId"/> parsed from its <c>.ZDCard</c> manifest, and whether
/// that manifest's deviceId belongs to another machine (<see cref="ForeignDevice"/>).
/// </summary>
public readonly record struct DetectedCard(string CardId, bool ForeignDevice);

/// <summary>
/// Watches removable drives for ZD cards, keyed by <c>.ZDCard</c>. <see cref="GetInsertedCardIdsAsync"/>
/// is the startup enumeration that establishes the inserted-card set.
/// </summary>
/// <remarks>
/// <para>
/// A card is identified by the <c>cardId</c> in the <c>.ZDCard</c> manifest at the removable drive's
/// root. Drive letters are reused by Windows, so the watcher only keeps a drive→card map to resolve
/// removals back to the card that left.
/// </para>
/// <para>
/// WMI volume-change events report arrivals and removals: an arrival raises <see cref="DriveArrived"/>
/// for a removable drive, a removal of a mapped drive raises <see cref="CardRemoved"/>.
/// </para>
/// </remarks>
public sealed class SDDriveWatcher : IDisposable
{
    /// <summary>
    /// The card marker file at the removable-drive root; its <c>cardId</c> identifies the card.
    /// </summary>
    private const string ManifestFileName = ".ZDCard";

    /// <summary>
    /// Win32_VolumeChangeEvent EventType codes: 2 is arrival and 3 is removal; other types are only
    /// logged.
    /// </summary>
    private const int WMI_EVENT_ARRIVAL = 2;
    private const int WMI_EVENT_REMOVAL = 3;

    public event Action<string, string, List<Game>>? CardInserted;
    /// <summary>A removable volume arrived (drive letter root).</summary>
    public event Action<string>? DriveArrived;
    public event Action<string>? CardRemoved; // cardId

    private System.Management.ManagementEventWatcher? _wmiWatcher;
    private bool _disposed;
    /// <summary>
    /// Keys are normalized roots such as "E:\"; the map is the only way a removal, which carries a
    /// drive letter alone, is resolved to a card id.
    /// </summary>
    private readonly Dictionary<string, string> _activeCards = new(StringComparer.OrdinalIgnoreCase); // drivePath → cardId
    private readonly Lock _lock = new();

    public void Start()
    {
        StartWatchOnly();

        // Volumes already present raise no insertion event, so walk them once.
        _ = ScanExistingDrivesAsync();
    }

    /// <summary>Starts only the WMI insertion/removal watcher, without walking the drives already present.</summary>
    public void StartWatchOnly()
    {
        try
        {
            var query = new System.Management.WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
            var opts = new System.Management.ConnectionOptions { EnablePrivileges = true };
            var scope = new System.Management.ManagementScope(@"root\CIMV2", opts);
            _wmiWatcher = new System.Management.ManagementEventWatcher(scope, query);
            _wmiWatcher.EventArrived += OnWmiEventArrived;
            _wmiWatcher.Start();
            Logger.Instance.Log("[SDDriveWatcher] WMI watcher started.");
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] Failed to start WMI watcher: " + ex.Message);
        }
    }

    /// <summary>
    /// Enumerates removable drives with a readable manifest and returns each card's manifest cardId and
    /// whether the manifest was written on another machine; records the drive→card mapping as it goes.
    /// Identification only — no drive mounting or unmounting.
    /// </summary>
    public async Task<IReadOnlyList<DetectedCard>> GetInsertedCardIdsAsync()
    {
        var results = new List<DetectedCard>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not removable, or that have no media ready, are skipped before
                // any file access, because reading a not-ready drive throws.
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;
                var drivePath = drive.RootDirectory.FullName;

                var manifestPath = System.IO.Path.Combine(drivePath, ManifestFileName);
                if (!File.Exists(manifestPath)) continue;
                try
                {
                    var manifest = ZDCardManifestFile.Parse(
                        await File.ReadAllBytesAsync(manifestPath), out var manifestProblem);
                    if (manifest == null)
                    {
                        Logger.Instance.LogDebug($"[SDDriveWatcher] GetInsertedCardIds({drivePath}): corrupt .ZDCard ({manifestProblem}), not a card yet");
                        continue;
                    }
                    // Any device id that differs from this machine's, an empty one included, marks
                    // the card as foreign.
                    var foreign = !string.Equals(manifest.DeviceId, ZDCardManifest.LocalDeviceId,
                        StringComparison.OrdinalIgnoreCase);
                    // Records the drive mapping during enumeration so a removal that comes before
                    // any insertion event still resolves.
                    lock (_lock) _activeCards[drivePath] = manifest.CardId;
                    results.Add(new DetectedCard(manifest.CardId, foreign));
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError("[SDDriveWatcher] GetInsertedCardIds(" + drivePath + "): " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] GetInsertedCardIdsAsync: " + ex.Message);
        }
        return results;
    }

    /// <summary>Detects inserted removable drives; returns each one's drive path, manifest cardId, and games from the database. Cards without games are skipped.</summary>
    public async Task<List<(string DrivePath, string CardId, List<Game> Games)>> GetInsertedCardsAsync()
    {
        var results = new List<(string, string, List<Game>)>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;
                var drivePath = drive.RootDirectory.FullName;

                var manifestPath = System.IO.Path.Combine(drivePath, ManifestFileName);
                if (!File.Exists(manifestPath)) continue;

                string? problem;
                List<Game> games;
                try
                {
                    var manifest = ZDCardManifestFile.Parse(await File.ReadAllBytesAsync(manifestPath), out problem);
                    if (manifest == null)
                    {
                        Logger.Instance.LogDebug($"[SDDriveWatcher] GetInsertedCards({drivePath}): corrupt .ZDCard ({problem}), not a card yet");
                        continue;
                    }

                    // A manifest written on another machine marks the card's Xbox games as foreign.
                    games = await Task.Run(() => DatabaseHelper.GetGamesByCardId(manifest.CardId));
                    // A card with no games in the database is left out of the results and is not
                    // mapped, so its later removal raises no CardRemoved.
                    if (games.Count == 0) continue;
                    if (!string.Equals(manifest.DeviceId, ZDCardManifest.LocalDeviceId, StringComparison.OrdinalIgnoreCase))
                        foreach (var g in games.Where(g => g.LibrarySource == "Xbox")) g.IsSDOnForeignDevice = true;

                    lock (_lock) _activeCards[drivePath] = manifest.CardId;
                    results.Add((drivePath, manifest.CardId, games));
                    Logger.Instance.Log($"[SDDriveWatcher] GetInsertedCards: cardId={manifest.CardId}, {games.Count} game(s) on {drivePath}");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError("[SDDriveWatcher] GetInsertedCards(" + drivePath + "): " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] GetInsertedCardsAsync: " + ex.Message);
        }
        return results;
    }

    public void Stop()
    {
        try
        {
            _wmiWatcher?.Stop();
            _wmiWatcher?.Dispose();
            _wmiWatcher = null;
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    // --- WMI event:直接検知 ---

    private void OnWmiEventArrived(object sender, System.Management.EventArrivedEventArgs e)
    {
        try
        {
            int eventType = Convert.ToInt32(e.NewEvent["EventType"]);
            // WMI may report the drive as "E:" or as "E"; normalizing gives the "E:\" form that
            // DriveInfo roots and the map keys use.
            string drivePath = NormalizeDrivePath(e.NewEvent["DriveName"]?.ToString() ?? string.Empty);

            Logger.Instance.Log($"[SDDriveWatcher] Volume event type={eventType} drive={drivePath}");

            if (eventType == WMI_EVENT_ARRIVAL)
                HandleInsertionAsync(drivePath);
            else if (eventType == WMI_EVENT_REMOVAL)
                HandleRemoval(drivePath);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] OnWmiEventArrived: " + ex.Message);
        }
    }

    private async Task HandleInsertionAsync(string drivePath)
    {
        if (string.IsNullOrEmpty(drivePath))
            return;

        // Give a normal SD mount time to finish before looking at the drive.
        await Task.Delay(1500);

        try
        {
            // The type is checked only after the delay, because a volume that is still mounting
            // may not report itself as removable yet.
            if (!IsRemovableDrive(drivePath))
                return;

            DriveArrived?.Invoke(drivePath);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] HandleInsertionAsync(" + drivePath + "): " + ex.Message);
        }
    }

    /// <summary>
    /// Raises <see cref="CardInserted"/> for a card the scan pipeline identified on <paramref name="drivePath"/>,
    /// with its games from the database, and records the drive→card mapping. Does nothing when the card
    /// has no games.
    /// </summary>
    public async Task NotifyCardScannedAsync(string drivePath, string cardId, bool isForeignDevice)
    {
        if (string.IsNullOrEmpty(drivePath) || string.IsNullOrEmpty(cardId))
            return;

        var games = await Task.Run(() => DatabaseHelper.GetGamesByCardId(cardId));
        if (games.Count == 0)
        {
            Logger.Instance.Log($"[SDDriveWatcher] cardId={cardId} scanned but no games in DB — nothing to insert.");
            return;
        }

        if (isForeignDevice)
            foreach (var g in games.Where(g => g.LibrarySource == "Xbox")) g.IsSDOnForeignDevice = true;

        lock (_lock)
            _activeCards[drivePath] = cardId;

        Logger.Instance.Log($"[SDDriveWatcher] Card inserted (via scan pipeline): cardId={cardId}, {games.Count} game(s).");
        CardInserted?.Invoke(drivePath, cardId, games);
    }

    /// <summary>Attaches a drive letter to a card identified elsewhere, so a later
    /// removal of that letter resolves to the right card. Sets only, idempotent.</summary>
    public void TrackCard(string drivePath, string cardId)
    {
        if (string.IsNullOrEmpty(drivePath) || string.IsNullOrEmpty(cardId))
            return;
        lock (_lock)
            _activeCards[drivePath] = cardId;
    }

    /// <summary>Walks the removable drives already present once, handling each as a fresh insertion.</summary>
    private async Task ScanExistingDrivesAsync()
    {
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;

                // Awaited one drive at a time, so each drive present at start adds its own 1.5s
                // delay before DriveArrived fires.
                await HandleInsertionAsync(drive.RootDirectory.FullName);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[SDDriveWatcher] ScanExistingDrivesAsync: " + ex.Message);
        }
    }

    private void HandleRemoval(string drivePath)
    {
        string cardId;
        lock (_lock)
        {
            // Removal of a drive that has no mapping is ignored, so non-card volumes raise no
            // CardRemoved.
            if (!_activeCards.TryGetValue(drivePath, out cardId!))
                return;
            _activeCards.Remove(drivePath);
        }

        Logger.Instance.Log($"[SDDriveWatcher] Card removed: cardId={cardId} drive={drivePath}");
        CardRemoved?.Invoke(cardId);
    }

    private static string NormalizeDrivePath(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;
        // Trims and drops trailing backslashes first; for example "E" becomes "E:\" and "E:\\"
        // becomes "E:\".
        var p = raw.Trim().TrimEnd('\\');
        if (p.Length == 1)
            p += ":";
        if (!p.EndsWith("\\"))
            p += "\\";
        return p;
    }

    private static bool IsRemovableDrive(string drivePath)
    {
        try
        {
            var drive = new DriveInfo(drivePath);
            return drive.DriveType == DriveType.Removable;
        }
        catch
        {
            return false;
        }
    }
}
