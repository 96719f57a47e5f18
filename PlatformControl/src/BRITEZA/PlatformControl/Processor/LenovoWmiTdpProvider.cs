/*
 * Sets processor power limits through firmware WMI objects in root\WMI. The constructor checks the
 * manufacturer, caches the first instance of each of two WMI classes and checks elevation, keeping
 * the first failure in UnavailableReason; IsAvailable is simply that reason being null. SetTDP and
 * RunCapabilityProbe both send the custom mode first and then route every limit read and write
 * through Get and Set on the cached method object. Dispose releases and clears both cached objects
 * but leaves UnavailableReason untouched.
 */
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Processor;

/// <summary>
/// TDP on Lenovo handhelds through the firmware's WMI interface (root\WMI): the GameZone class
/// switches the machine to its custom power mode, and LENOVO_OTHER_METHOD reads and sets the
/// three package limits (sustained, slow and fast PPT) in watts.
/// </summary>
public sealed class LenovoWmiTdpProvider : IProcessor, IDisposable
{
    private const string Scope = @"root\WMI";
    /// <summary>
    /// Feature IDs passed as the IDs parameter; the pairing with each limit is the one
    /// RunCapabilityProbe and SetTDP use.
    /// </summary>
    private const uint FeatureSustained = 0x0101FF00;
    private const uint FeatureSlow = 0x0102FF00;
    private const uint FeatureFast = 0x0103FF00;
    private const int CustomMode = 255;
    private static readonly string[] ConflictingProcesses = { "LegionSpace", "LegionGoQuickSettings" };

    private ManagementObject? _other;
    private ManagementObject? _gameZone;

    public sealed record ProbeRow(string Limit, int? Before, int Written, int? ReadBack)
    {
        public override string ToString()
            => $"{Limit}: before={Show(Before)} wrote={Written} W read back={Show(ReadBack)}" + (ReadBack == Written ? "" : "  <-- not taken");
        private static string Show(int? v) => v.HasValue ? v + " W" : "?";
    }

    public sealed class ProbeResult
    {
        public bool Completed { get; set; }
        public string Summary { get; set; } = "";
        public List<ProbeRow> Rows { get; } = new List<ProbeRow>();
    }

    public LenovoWmiTdpProvider()
    {
        try
        {
            if (!string.Equals(SystemHardwareInfo.SystemManufacturer, "LENOVO", StringComparison.OrdinalIgnoreCase))
            {
                UnavailableReason = $"not a Lenovo machine (manufacturer '{SystemHardwareInfo.SystemManufacturer}')";
                return;
            }
            _other = First("LENOVO_OTHER_METHOD");
            _gameZone = First("LENOVO_GAMEZONE_DATA");
            // Only the first matching reason is kept. A missing class is reported ahead of
            // elevation, and elevation is checked only once both objects were found.
            if (_other == null || _gameZone == null)
                UnavailableReason = "the firmware exposes no LENOVO_OTHER_METHOD / LENOVO_GAMEZONE_DATA in root\\WMI";
            else if (!IsProcessElevated)
                UnavailableReason = "ObdaVel is not elevated; the firmware refuses TDP writes from a normal process";
        }
        catch (Exception e)
        {
            // Any exception makes the provider unavailable instead of escaping the constructor; an
            // object cached before the failure stays held until Dispose.
            UnavailableReason = $"WMI unreadable ({e.GetType().Name}: {e.Message})";
        }
    }

    public static bool IsProcessElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>True on a Lenovo whose firmware offers the WMI TDP interface (no driver needed).</summary>
    internal static bool HasFirmwareInterface()
    {
        try
        {
            if (!string.Equals(SystemHardwareInfo.SystemManufacturer, "LENOVO", StringComparison.OrdinalIgnoreCase)) return false;
            // Only the method class is checked here, not the game-zone class. A machine can
            // therefore pass this test and still get a provider whose constructor marks it
            // unavailable.
            using var other = First("LENOVO_OTHER_METHOD");
            return other != null;
        }
        catch { return false; }
    }

    public bool IsAvailable => UnavailableReason == null;

    public string? UnavailableReason { get; private set; }

    /// <summary>Lenovo's own tool, when it runs: it rewrites the limits on its own.</summary>
    public string? ConflictingProcessName
        => ConflictingProcesses.FirstOrDefault(n => { var p = Process.GetProcessesByName(n); foreach (var x in p) x.Dispose(); return p.Length > 0; });

    /// <summary>
    /// Custom mode, then for each limit: read, write a test value, read back; the limits are left
    /// at 15/25/35 W. Stops at the first call the firmware refuses.
    /// </summary>
    public ProbeResult RunCapabilityProbe()
    {
        var result = new ProbeResult();
        if (!IsAvailable) { result.Summary = UnavailableReason!; return result; }
        try
        {
            PlatformLog.Log("[TdpProbe] SetSmartFanMode(" + CustomMode + ")");
            _gameZone!.InvokeMethod("SetSmartFanMode", new object[] { CustomMode });

            // Each limit gets two writes and two rows, six rows in all on success. The second
            // row's Before is the test value just written, not a read: SPL's second row shows
            // before=12 W, wrote=15 W.
            foreach (var (name, id, test, final) in new[] { ("SPL", FeatureSustained, 12, 15), ("SPPT", FeatureSlow, 20, 25), ("FPPT", FeatureFast, 30, 35) })
            {
                int? before = Get(id);
                Set(id, test);
                result.Rows.Add(new ProbeRow(name, before, test, Get(id)));
                Set(id, final);
                result.Rows.Add(new ProbeRow(name, test, final, Get(id)));
            }
            result.Completed = true;
            // A row counts as taken when its read-back matches, so one clamped write out of six
            // gives 5/6.
            int taken = result.Rows.Count(r => r.ReadBack == r.Written);
            result.Summary = $"Probe completo: {taken}/{result.Rows.Count} escrituras confirmadas por lectura.";
        }
        catch (Exception e)
        {
            // Rows gathered before the failure stay in the result. A throw between the test write
            // and the final write leaves that limit at its test value.
            result.Summary = $"Probe interrumpido tras {result.Rows.Count} filas: {e.GetType().Name}: {e.Message}";
            PlatformLog.LogError("[TdpProbe] " + result.Summary);
        }
        return result;
    }

    /// <summary>
    /// The TDP code's limits: custom mode, then the sustained (stapm), slow and fast limits.
    /// Nothing is written where the provider is unavailable (not elevated, no interface).
    /// </summary>
    public void SetTDP(int stapm, int slow, int fast)
    {
        if (!IsAvailable) { PlatformLog.Log("[LenovoWmiTdp] SetTDP skipped: " + UnavailableReason); return; }
        try
        {
            // Writes go in sustained, slow, fast order. An exception stops the remaining writes
            // and is only logged, so earlier limits keep their new values.
            _gameZone!.InvokeMethod("SetSmartFanMode", new object[] { CustomMode });
            Set(FeatureSustained, stapm);
            Set(FeatureSlow, slow);
            Set(FeatureFast, fast);
        }
        catch (Exception e)
        {
            PlatformLog.LogError($"[LenovoWmiTdp] SetTDP {stapm}/{slow}/{fast}: {e.GetType().Name}: {e.Message}");
        }
    }

    private int? Get(uint feature)
    {
        var inParams = _other!.GetMethodParameters("GetFeatureValue");
        inParams["IDs"] = feature;
        using var outParams = _other.InvokeMethod("GetFeatureValue", inParams, null);
        // Null when the call returns no out-parameters or no Value; Convert.ToInt32 accepts
        // whichever numeric type WMI returns.
        object? value = outParams?["Value"];
        PlatformLog.Log($"[TdpProbe] GetFeatureValue(0x{feature:X8}) = {value ?? "null"}");
        return value == null ? null : Convert.ToInt32(value);
    }

    private void Set(uint feature, int watts)
    {
        var inParams = _other!.GetMethodParameters("SetFeatureValue");
        inParams["IDs"] = feature;
        inParams["value"] = watts;
        PlatformLog.Log($"[TdpProbe] SetFeatureValue(0x{feature:X8}, {watts})");
        // The out-parameters are disposed unread. A refused write shows only as an exception or a
        // mismatching later read.
        using var _ = _other.InvokeMethod("SetFeatureValue", inParams, null);
    }

    private static ManagementObject? First(string className)
    {
        using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM " + className);
        using var found = searcher.Get();
        return found.Cast<ManagementObject>().FirstOrDefault();
    }

    public void Dispose()
    {
        _other?.Dispose();
        _gameZone?.Dispose();
        // After this, Get and Set throw on the null field. SetTDP and RunCapabilityProbe catch
        // that, while IsAvailable still reads true.
        _other = _gameZone = null;
    }
}
