/*
 * Abstract base for GPU back ends. Its constructor calls the subclass's Initialize, which is
 * expected to set IsReady. Execute lets subclasses guard calls on readiness and on a halt flag
 * shared by all devices. It also offers WMI helpers: a memory-size fallback and a vendor check
 * over the installed video controllers.
 */
using System.Management;
using SharpDX.Direct3D9;

namespace BRITEZA.PlatformControl.Hardware.GPU;

public abstract class GpuDevice : IDisposable
{
    public bool IsReady = false;
    /// <summary>
    /// This field is static, so Start or Stop on any one device changes the halt state seen by
    /// every device's Execute.
    /// </summary>
    protected static bool IsHalting = false;
    protected static readonly object LockObject = new();

    protected int DeviceIndex = -1;
    protected int DisplayIndex = -1;

    /// <summary>
    /// Initialize runs inside this constructor, before the derived constructor body, so it may use
    /// derived field initializers but not anything that body sets.
    /// </summary>
    protected GpuDevice(AdapterInformation adapterInfo)
    {
        Initialize(adapterInfo);
    }

    protected abstract void Initialize(AdapterInformation adapterInfo);

    public virtual void Start()
    {
        IsHalting = false;
    }

    public virtual void Stop()
    {
        IsHalting = true;
    }

    // scaling
    public abstract bool SupportsIntegerScaling();

    public abstract bool GetIntegerScaling();

    public abstract bool SetIntegerScaling(bool enabled, byte type = 0);

    // sharpening
    public abstract bool SupportsSharpening();

    public abstract bool GetSharpening();

    public abstract bool SetSharpening(bool enabled);

    public abstract int GetSharpeningLevel();

    public abstract bool SetSharpeningLevel(int level);

    // gpu scaling
    public abstract bool SupportsGpuScaling();

    public abstract bool GetGpuScaling();

    public abstract bool SetGpuScaling(bool enabled);

    // scaling type
    public abstract bool SupportsScalingMode();

    public abstract int GetScalingMode();

    public abstract bool SetScalingMode(int mode);

    protected T Execute<T>(Func<T> func, T fallback)
    {
        // Returns fallback without calling func while not ready or halting. It also returns
        // fallback when func throws; the exception is swallowed, not logged.
        if (!IsReady || IsHalting) return fallback;
        try
        {
            return func();
        }
        catch
        {
            return fallback;
        }
    }

    public abstract float GetClockSpeed();
    public abstract float GetTemperature();
    public abstract float GetPowerUsage();
    public abstract float GetLoad();

    // Returns the adapter's total memory in MB, not its current usage;
    // serves as a fallback where no live reading is available
    public virtual float GetVramUsage()
    {
        try
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT AdapterRAM FROM Win32_VideoController");

            foreach (ManagementObject obj in searcher.Get())
            {
                var raw = obj["AdapterRAM"];
                if (raw != null)
                {
                    var ramBytes = Convert.ToUInt64(raw);
                    // For example, an AdapterRAM of 4294967296 bytes gives 4294967296 / 1024 /
                    // 1024 = 4096. Only the first controller that reports a value is used.
                    return ramBytes / 1024f / 1024f;
                }
            }
        }
        catch
        {
        }

        return 0;
    }

    public static bool HasVendorGpu(string vendor)
    {
        try
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");

            foreach (ManagementObject mo in searcher.Get())
            {
                var name = mo["Name"]?.ToString()?.ToLower();
                // Case-insensitive substring test on each controller name, so vendor "amd" matches
                // any name containing "AMD". A WMI error or a null vendor yields false.
                if (!string.IsNullOrEmpty(name) && name.Contains(vendor.ToLower()))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
