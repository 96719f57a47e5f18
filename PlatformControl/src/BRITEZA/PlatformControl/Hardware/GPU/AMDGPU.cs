/*
 * Wraps the ADLX interop bindings to read and change per-GPU 3D features (anti-lag, boost, image
 * sharpening, RSR, AFMF) and to sample live GPU metrics. ADLXBinds keeps no state beyond a log
 * tag. Each public call fetches the feature or metrics interface afresh through a SWIG out-pointer
 * container, copies the value out and frees the container. Feature interfaces are then wrapped in
 * an adapter, and a non-OK result becomes false, 0 or null. AMDGraphics owns the ADLX session:
 * Initialize opens it and gets the settings, GPU and performance-monitoring interfaces, and Stop
 * releases them. Its overrides and extra feature methods hand those fields to ADLXBinds.
 */
using SharpDX.Direct3D9;
using BRITEZA.PlatformControl.Hardware.GPU.AMDFeatures;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Hardware.GPU;

public static class ADLXBinds
{
    private static string _tag = "ADLXBinds";

    // ------------------------------------------------------------
    // Non exported raw interface getters
    // ------------------------------------------------------------
    private static IADLX3DRadeonSuperResolution GetRSR_ADLX(IADLX3DSettingsServices settings)
    {
        // new_RSRP_Ptr allocates a native pointer-to-pointer slot for the ADLX call to fill;
        // finally frees it whether the call succeeds, fails or throws.
        var ptr = ADLX.new_RSRP_Ptr();
        try
        {
            var res = settings.GetRadeonSuperResolution(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            // The interface pointer is copied out of the container before finally deletes it, so
            // the returned interface outlives the container.
            return ADLX.RSRP_Ptr_value(ptr);
        }
        catch (Exception)
        {
        }
        finally
        {
            ADLX.delete_RSRP_Ptr(ptr);
            // GC.KeepAlive keeps the managed settings wrapper reachable until the native call has
            // returned, so its finalizer cannot release the underlying object mid-call.
            GC.KeepAlive(settings);
        }

        // Reached only when the ADLX call threw; the exception is swallowed, so callers see the
        // same null as for an unsupported feature.
        return null;
    }

    /// <summary>
    /// Takes the v1 settings interface, which AMDGraphics obtains through QueryInterface; unlike
    /// anti-lag, boost and sharpening, this lookup takes no GPU argument.
    /// </summary>
    private static IADLX3DAMDFluidMotionFrames GetAFMF_ADLX(IADLX3DSettingsServices1 settings)
    {
        SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames ptr = ADLX.new_AFMFP_Ptr();
        try
        {
            if (settings.GetAMDFluidMotionFrames(ptr) != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            return ADLX.AFMFP_Ptr_value(ptr);
        }
        catch (Exception)
        {
        }
        finally
        {
            ADLX.delete_AFMFP_Ptr(ptr);
            GC.KeepAlive(settings);
        }

        return null;
    }

    private static IADLX3DAntiLag GetAntiLag_ADLX(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        SWIGTYPE_p_p_adlx__IADLX3DAntiLag ptr = ADLX.new_AntiLagP_Ptr();
        try
        {
            var res = settings.GetAntiLag(gpu, ptr);
            // The anti-lag, boost and sharpening lookups log the result name and its integer value
            // on every call, success included, so each public query writes one log line.
            PlatformLog.Log($"[{_tag}] GetAntiLag -> {res} ({(int)res})");

            if (res != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            return ADLX.AntiLagP_Ptr_value(ptr);
        }
        catch (Exception ex)
        {
            // Exceptions are logged with message and stack trace, then null is returned as for a
            // failed lookup.
            PlatformLog.LogError($"[{_tag}] - Initialize - {ex.Message} Stack: {ex.StackTrace}");
        }

        return null;
    }

    private static IADLX3DBoost GetBoost_ADLX(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var ptr = ADLX.new_BoostP_Ptr();
        try
        {
            var res = settings.GetBoost(gpu, ptr);
            PlatformLog.Log($"[{_tag}] GetBoost -> {res} ({(int)res})");

            if (res != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            return ADLX.BoostP_Ptr_value(ptr);
        }
        catch (Exception)
        {
        }
        finally
        {
            ADLX.delete_BoostP_Ptr(ptr);
            GC.KeepAlive(settings);
        }


        return null;
    }

    private static IADLX3DImageSharpening GetSharpening_ADLX(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var ptr = ADLX.new_SharpeningP_Ptr();
        try
        {
            var res = settings.GetImageSharpening(gpu, ptr);
            PlatformLog.Log($"[{_tag}] GetImageSharpening -> {res} ({(int)res})");

            if (res != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            return ADLX.SharpeningP_Ptr_value(ptr);
        }
        catch (Exception)
        {
        }
        finally
        {
            ADLX.delete_SharpeningP_Ptr(ptr);
            GC.KeepAlive(settings);
        }

        return null;
    }

    // ------------------------------------------------------------
    // Metrics
    // ------------------------------------------------------------

    private static IADLXGPUMetrics GetMetrics_ADLX(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        // This container is deleted once its value is read. Each metrics read takes a fresh snapshot
        // of the current GPU metrics and allocates a new container.
        SWIGTYPE_p_p_adlx__IADLXGPUMetrics ptr = ADLX.new_metricsP_Ptr();
        // There is no catch here. An exception from GetCurrentGPUMetrics propagates to the stat
        // reader and its caller, whereas a non-OK result yields null.
        try
        {
            var res = _monitoring.GetCurrentGPUMetrics(gpu, ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return null;
            }

            // The snapshot interface goes to the caller, which disposes it after reading one
            // value.
            return ADLX.metricsP_Ptr_value(ptr);
        }
        finally
        {
            ADLX.delete_metricsP_Ptr(ptr);
        }
    }

    // ============================================================
    // Normalized wrappers (handles null feature -> safe default)
    // ============================================================
    private static bool Apply<TFeature, TAdapter>(TFeature feature, Func<IADLXSwitchableFeature, bool> action)
        where TFeature : class
        where TAdapter : IADLXSwitchableFeature
    {
        // A missing feature maps to false, so to callers "unsupported", "disabled" and "failed to
        // set" look the same.
        if (feature == null) return false;
        // Activator.CreateInstance picks TAdapter's constructor by the runtime type of feature, so
        // each adapter needs a public constructor taking the raw ADLX interface. Otherwise it
        // throws MissingMethodException, which is not caught here.
        var instance = (IADLXSwitchableFeature)Activator.CreateInstance(typeof(TAdapter), feature);

        return action(instance);
    }

    private static int? Apply<TFeature, TAdapter>(TFeature feature, Func<IADLXSwitchableFeature, int> action)
        where TFeature : class
        where TAdapter : IADLXSwitchableFeature
    {
        // Same adapter construction as the bool overload, but a missing feature gives null instead
        // of false.
        if (feature == null) return null;
        var instance = (IADLXSwitchableFeature)Activator.CreateInstance(typeof(TAdapter), feature);

        return action(instance);
    }

    // ============================================================
    // Public API: Anti-lag
    // ============================================================

    public static bool GetAntiLag(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        // Nothing is cached between Get, Set and Supported; each call performs its own ADLX lookup
        // and builds a new adapter.
        var z = GetAntiLag_ADLX(gpu, settings);
        return Apply<IADLX3DAntiLag, AntiLagFeature>(z, f => f.IsEnabled());
    }

    public static bool SetAntiLag(IADLXGPU gpu, IADLX3DSettingsServices settings, bool newValue)
    {
        var z = GetAntiLag_ADLX(gpu, settings);
        return Apply<IADLX3DAntiLag, AntiLagFeature>(z, f => f.SetEnabled(newValue));
    }

    public static bool AntiLagSupported(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetAntiLag_ADLX(gpu, settings);
        return Apply<IADLX3DAntiLag, AntiLagFeature>(z, f => f.IsSupported());
    }

    // ============================================================
    // Public API: RSR
    // ============================================================
    public static bool GetRSR(IADLX3DSettingsServices settings)
    {
        var z = GetRSR_ADLX(settings);
        // RSR is called through IADLXSwitchableFeature2 directly instead of Apply. The &&
        // short-circuit returns false when the interface could not be obtained.
        return z != null && ((IADLXSwitchableFeature2)new RSRFeature(z)).IsEnabled();
    }

    public static bool SetRSR(IADLX3DSettingsServices settings, bool newValue)
    {
        var z = GetRSR_ADLX(settings);
        return z != null && ((IADLXSwitchableFeature2)new RSRFeature(z)).SetEnabled(newValue);
    }

    public static bool RSRSupported(IADLX3DSettingsServices settings)
    {
        var z = GetRSR_ADLX(settings);
        // Only a probe state of exactly AvailableNow counts as supported; any other
        // FeatureProbeState gives false.
        return z != null && ((IADLXSwitchableFeature2)new RSRFeature(z)).IsSupported() == FeatureProbeState.AvailableNow;
    }

    public static int? GetRSRSharpness(IADLX3DSettingsServices settings)
    {
        var z = GetRSR_ADLX(settings);
        // A failed lookup reports sharpness 0, not null, so a null result can come only from
        // GetSharpness itself.
        if (z == null) return 0;
        var feature = new RSRFeature(z);
        return feature.GetSharpness();
    }

    public static bool SetRSRSharpness(IADLX3DSettingsServices settings, int sharpness)
    {
        var z = GetRSR_ADLX(settings);
        // Without the interface nothing is written. The sharpness value is passed on with no range
        // check in this method.
        if (z == null) return false;
        var feature = new RSRFeature(z);
        return feature.SetSharpness(sharpness);
    }


    // ============================================================
    // Public API: AFMF
    // ============================================================
    public static bool GetAFMF(IADLX3DSettingsServices1 settings)
    {
        // If _settings1 is null, the call on it throws inside GetAFMF_ADLX's try, and the result
        // is false.
        var z = GetAFMF_ADLX(settings);
        return Apply<IADLX3DAMDFluidMotionFrames, AFMFFeature>(z, f => f.IsEnabled());
    }

    public static bool SetAFMF(IADLX3DSettingsServices1 settings, bool newValue)
    {
        var z = GetAFMF_ADLX(settings);
        return Apply<IADLX3DAMDFluidMotionFrames, AFMFFeature>(z, f => f.SetEnabled(newValue));
    }

    public static bool AFMFSupported(IADLX3DSettingsServices1 settings)
    {
        var z = GetAFMF_ADLX(settings);
        return Apply<IADLX3DAMDFluidMotionFrames, AFMFFeature>(z, f => f.IsSupported());
    }

    // ============================================================
    // Public API: Boost
    // ============================================================
    public static bool GetBoost(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetBoost_ADLX(gpu, settings);
        return Apply<IADLX3DBoost, BoostFeature>(z, f => f.IsEnabled());
    }

    public static bool SetBoost(IADLXGPU gpu, IADLX3DSettingsServices settings, bool newValue)
    {
        var z = GetBoost_ADLX(gpu, settings);
        return Apply<IADLX3DBoost, BoostFeature>(z, f => f.SetEnabled(newValue));
    }

    public static bool BoostSupported(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetBoost_ADLX(gpu, settings);
        return Apply<IADLX3DBoost, BoostFeature>(z, f => f.IsSupported());
    }

    // ============================================================
    // Public API: Sharpening
    // ============================================================
    public static bool GetImageSharpening(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetSharpening_ADLX(gpu, settings);
        return Apply<IADLX3DImageSharpening, ImageSharpeningFeature>(z, f => f.IsEnabled());
    }

    public static bool SetImageSharpening(IADLXGPU gpu, IADLX3DSettingsServices settings, bool newValue)
    {
        var z = GetSharpening_ADLX(gpu, settings);
        return Apply<IADLX3DImageSharpening, ImageSharpeningFeature>(z, f => f.SetEnabled(newValue));
    }

    public static bool ImageSharpeningSupported(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetSharpening_ADLX(gpu, settings);
        return Apply<IADLX3DImageSharpening, ImageSharpeningFeature>(z, f => f.IsSupported());
    }

    public static int? GetImageSharpeningSharpness(IADLXGPU gpu, IADLX3DSettingsServices settings)
    {
        var z = GetSharpening_ADLX(gpu, settings);
        // As with RSR, a failed lookup reads as sharpness 0.
        if (z == null) return 0;
        var feature = new ImageSharpeningFeature(z);
        return feature.GetSharpness();
    }

    public static bool SetImageSharpeningSharpness(IADLXGPU gpu, IADLX3DSettingsServices settings, int sharpness)
    {
        var z = GetSharpening_ADLX(gpu, settings);
        if (z == null) return false;
        var feature = new ImageSharpeningFeature(z);
        return feature.SetSharpness(sharpness);
    }


    // ============================================================
    // Public API: GPU stats
    // ============================================================

    public static double GetGPUUsage(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        // Each stat takes its own metrics snapshot. Reading usage, temperature and power back to
        // back makes three ADLX queries whose values may come from different moments.
        var metrics = GetMetrics_ADLX(gpu, _monitoring);
        // A missing snapshot and a non-OK read both return 0, which callers cannot tell apart from
        // a genuine zero reading.
        if (metrics == null) return 0;

        // The doubleP and intP containers allocated in these stat readers are freed after each read,
        // together with the metrics snapshot.
        var ptr = ADLX.new_doubleP();
        try
        {
            var res = metrics.GPUUsage(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return 0;
            }

            // doubleP_value copies the reading into a managed double before finally deletes the
            // container and disposes the snapshot.
            return ADLX.doubleP_value(ptr);
        }
        finally
        {
            ADLX.delete_doubleP(ptr);
            metrics.Dispose();
        }
    }

    /// <summary>
    /// Same snapshot-per-call pattern as GetGPUUsage, but the reading comes through an int
    /// container.
    /// </summary>
    public static int GetGPUVRAM(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        var metrics = GetMetrics_ADLX(gpu, _monitoring);
        if (metrics == null) return 0;

        var ptr = ADLX.new_intP();
        try
        {
            var res = metrics.GPUVRAM(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return 0;
            }

            return ADLX.intP_value(ptr);
        }
        finally
        {
            ADLX.delete_intP(ptr);
            metrics.Dispose();
        }
    }

    public static double GetGPUTemperature(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        var metrics = GetMetrics_ADLX(gpu, _monitoring);
        if (metrics == null) return 0;

        var ptr = ADLX.new_doubleP();
        try
        {
            var res = metrics.GPUTemperature(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return 0;
            }

            return ADLX.doubleP_value(ptr);
        }
        finally
        {
            ADLX.delete_doubleP(ptr);
            metrics.Dispose();
        }
    }

    /// <summary>
    /// Clock speed is read as an int; 0 means either no reading or a failed query.
    /// </summary>
    public static int GetGPUClock(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        var metrics = GetMetrics_ADLX(gpu, _monitoring);
        if (metrics == null) return 0;

        var ptr = ADLX.new_intP();
        try
        {
            var res = metrics.GPUClockSpeed(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return 0;
            }

            return ADLX.intP_value(ptr);
        }
        finally
        {
            ADLX.delete_intP(ptr);
            metrics.Dispose();
        }
    }

    public static double GetGPUTotalPower(IADLXGPU gpu, IADLXPerformanceMonitoringServices _monitoring)
    {
        var metrics = GetMetrics_ADLX(gpu, _monitoring);
        if (metrics == null) return 0;

        var ptr = ADLX.new_doubleP();
        try
        {
            var res = metrics.GPUPower(ptr);
            if (res != ADLX_RESULT.ADLX_OK)
            {
                return 0;
            }

            return ADLX.doubleP_value(ptr);
        }
        finally
        {
            ADLX.delete_doubleP(ptr);
            metrics.Dispose();
        }
    }
}

public class AMDGraphics : GpuDevice
{
    public event Action<bool, bool, int> RsrChanged;
    public event Action<bool, bool> AfmfChanged;

    // 1. INITIALIZE ---------------------------------------------------------
    private ADLXHelper _helper;
    /// <summary>
    /// These interface fields are set only by Initialize and cleared only by Stop. The feature
    /// methods below read them without checking IsReady.
    /// </summary>
    private IADLXSystem _system;
    private IADLX3DSettingsServices _settings;
    /// <summary>
    /// Used only by the AFMF methods. It is not checked in IsReady, but it is always set when the
    /// other three are, because its lookup throws rather than returning null.
    /// </summary>
    private IADLX3DSettingsServices1 _settings1;
    private IADLXGPU _gpu;
    private IADLXPerformanceMonitoringServices _performance;

    /// <summary>
    /// The field initializer runs before the GpuDevice constructor calls Initialize, so the tag is
    /// already set when Initialize logs.
    /// </summary>
    private string _tag = "AMDGraphics";


    /// <summary>
    /// The base constructor calls the overridden Initialize, so the ADLX session is opened before
    /// this (empty) constructor body runs.
    /// </summary>
    public AMDGraphics(AdapterInformation adapterInfo) : base(adapterInfo)
    {
    }

    protected override void Initialize(AdapterInformation adapterInfo)
    {
        PlatformLog.Log($"[{_tag}] - Initialize");
        IsReady = false;

        try
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            _helper = new ADLXHelper();
            // A failed helper init returns from inside the try, which skips the null checks and
            // the IsReady computation at the end. IsReady stays false from above.
            var init = _helper.Initialize();
            if (init != ADLX_RESULT.ADLX_OK)
            {
                PlatformLog.LogError($"[{_tag}] - Initialize - Helper not initialized");
                return;
            }

            _system = _helper.GetSystemServices();

            SWIGTYPE_p_p_adlx__IADLX3DSettingsServices settingsBase = ADLX.new_settingsP_Ptr();
            var settingsRes = _system.Get3DSettingsServices(settingsBase);
            if (settingsRes == ADLX_RESULT.ADLX_OK)
            {
                _settings = ADLX.settingsP_Ptr_value(settingsBase);
                // If QueryInterface for the v1 interface fails, GetSettingsV1_FromBase throws. The
                // catch below then skips the GPU and monitoring lookups, so IsReady ends false
                // even though _settings was set.
                _settings1 = GetSettingsV1_FromBase(_settings);

                SWIGTYPE_p_p_adlx__IADLXGPUList gpuListPtr = ADLX.new_gpuListP_Ptr();
                var gpuRes = _system.GetGPUs(gpuListPtr);
                if (gpuRes == ADLX_RESULT.ADLX_OK)
                {
                    IADLXGPUList gpuList = ADLX.gpuListP_Ptr_value(gpuListPtr);
                    SWIGTYPE_p_p_adlx__IADLXGPU gpuPtr = ADLX.new_gpuP_Ptr();
                    // Only the GPU at index 0 of ADLX's list is bound; any further GPU is ignored.
                    var atRes = gpuList.At(0, gpuPtr);
                    if (atRes == ADLX_RESULT.ADLX_OK)
                    {
                        _gpu = ADLX.gpuP_Ptr_value(gpuPtr);

                        SWIGTYPE_p_p_char namePtr = ADLX.new_charP_Ptr();
                        // The name is read only for logging; failing to get it does not affect
                        // readiness.
                        var nameRes = _gpu.Name(namePtr);
                        if (nameRes == ADLX_RESULT.ADLX_OK)
                        {
                            var name = ADLX.charP_Ptr_value(namePtr);
                            PlatformLog.Log($"[{_tag}] - Initialize - GPU name: '{name}'");
                        }
                    }
                    else
                    {
                        PlatformLog.LogError($"[{_tag}] - Initialize - Could not get GPU at pos 0");
                    }
                }
                else
                {
                    PlatformLog.LogError($"[{_tag}] - Initialize - Could not get GPUs");
                }

                // Performance services come from _system, so they are requested even when the GPU
                // lookup failed.
                SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices perfRes = ADLX.new_performanceP_Ptr();
                var perfMon = _system.GetPerformanceMonitoringServices(perfRes);
                if (perfMon == ADLX_RESULT.ADLX_OK)
                {
                    _performance = ADLX.performanceP_Ptr_value(perfRes);
                }
                else
                {
                    PlatformLog.LogError($"[{_tag}] - Initialize - Could not get Performance Monitoring Services");
                }
            }
            else
            {
                PlatformLog.LogError($"[{_tag}] - Initialize - Could not get 3D Settings Services");
            }
        }
        catch (Exception e)
        {
            PlatformLog.LogError($"[{_tag}] - Initialize - {e.Message} Stack: {e.StackTrace}");
        }


        if (_gpu == null) PlatformLog.LogError($"[{_tag}] - Initialize - GPU null");
        if (_performance == null) PlatformLog.LogError($"[{_tag}] - Initialize - Performance null");
        if (_settings == null) PlatformLog.LogError($"[{_tag}] - Initialize - Settings null");

        IsReady = _gpu != null && _performance != null && _settings != null;
    }

    /// <summary>
    /// Gets the v1 settings interface from the base one through QueryInterface with
    /// IADLX3DSettingsServices1.IID(). It wraps the raw pointer in a proxy built with cMemoryOwn
    /// false and throws on a non-OK result or a null pointer.
    /// </summary>
    private static IADLX3DSettingsServices1 GetSettingsV1_FromBase(IADLX3DSettingsServices settingsBase)
    {
        string iidName = "IADLX3DSettingsServices1";

        // New out pointer: **void (container)
        var outPtr = ADLX.new_voidP_Ptr();

        var wstr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(iidName);
        var iidWchar = new SWIGTYPE_p_wchar_t(wstr, false);

        ADLX_RESULT result = settingsBase.QueryInterface(
            IADLX3DSettingsServices1.IID(),
            outPtr
        );

        if (result != ADLX_RESULT.ADLX_OK)
            throw new InvalidOperationException($"QueryInterface(IADLX3DSettingsServices1) failed: {result}");

        var inner = ADLX.voidP_Ptr_value(outPtr); // now safe to dereference
        // getCPtr(...).Handle extracts the raw native address so it can be tested for zero and
        // re-wrapped as the v1 proxy type.
        IntPtr raw = SWIGTYPE_p_void.getCPtr(inner).Handle;
        if (raw == IntPtr.Zero)
            throw new InvalidOperationException("QueryInterface returned null pointer for IADLX3DSettingsServices1.");

        return new IADLX3DSettingsServices1(raw, false);
    }

    // 2. CLOSE RESOURCES --------------------------------------------------------
    public override void Stop()
    {
        PlatformLog.Log($"[{_tag}] - Stop");
        IsReady = false;

        // Dispose of managed objects if they have Dispose
        _gpu?.Dispose();
        _settings?.Dispose();
        _settings1?.Dispose();
        _performance?.Dispose();

        // Terminate helper/ADLX session
        if (_helper != null)
        {
            // Terminate runs after the interfaces above have been disposed, so each is released
            // while the ADLX session is still open; keep this order when adding interfaces.
            _helper.Terminate();
            _helper.Dispose();
            _helper = null;
        }

        // Null out to avoid reuse
        _system = null;
        _gpu = null;
        _settings = null;
        _settings1 = null;
        _performance = null;
    }

    // SCALING *************************************************
    public override bool SupportsIntegerScaling()
    {
        // Integer scaling, GPU scaling and scaling mode are not implemented here. The Supports and
        // Get methods report false or 0, and setters return false without calling ADLX.
        return false;
    }

    public override bool GetIntegerScaling()
    {
        return false;
    }

    public override bool SetIntegerScaling(bool enabled, byte type = 0)
    {
        return false;
    }

    // SHARPENING *************************************************
    public override bool SupportsSharpening()
    {
        return ADLXBinds.ImageSharpeningSupported(_gpu, _settings);
    }

    public override bool GetSharpening()
    {
        return ADLXBinds.GetImageSharpening(_gpu, _settings);
    }

    public override int GetSharpeningLevel()
    {
        // A null sharpness is reported as 0.
        var lvl = ADLXBinds.GetImageSharpeningSharpness(_gpu, _settings);
        if (lvl == null)
            return 0;
        return (int)lvl;
    }

    public override bool SetSharpening(bool enabled)
    {
        return ADLXBinds.SetImageSharpening(_gpu, _settings, enabled);
    }

    public override bool SetSharpeningLevel(int level)
    {
        return ADLXBinds.SetImageSharpeningSharpness(_gpu, _settings, level);
    }

    // GPU SCALING
    public override bool SupportsGpuScaling()
    {
        return false;
    }

    public override bool GetGpuScaling()
    {
        return false;
    }

    public override bool SetGpuScaling(bool enabled)
    {
        return false;
    }

    // SCALING MODE
    public override bool SupportsScalingMode()
    {
        return false;
    }

    public override int GetScalingMode()
    {
        return 0;
    }

    public override bool SetScalingMode(int mode)
    {
        return false;
    }

    // ANTI LAG
    public bool SupportsAntiLag()
    {
        // Anti-lag, boost, RSR and AFMF are public methods that GpuDevice does not declare, so
        // callers need an AMDGraphics reference to reach them.
        return ADLXBinds.AntiLagSupported(_gpu, _settings);
    }

    public bool GetAntiLag()
    {
        return ADLXBinds.GetAntiLag(_gpu, _settings);
    }

    public bool SetAntiLag(bool enabled)
    {
        return ADLXBinds.SetAntiLag(_gpu, _settings, enabled);
    }

    // BOOST
    public bool SupportsBoost()
    {
        return ADLXBinds.BoostSupported(_gpu, _settings);
    }

    public bool GetBoost()
    {
        return ADLXBinds.GetBoost(_gpu, _settings);
    }

    public bool SetBoost(bool enabled)
    {
        return ADLXBinds.SetBoost(_gpu, _settings, enabled);
    }


    // RSR
    public bool SupportsRSR()
    {
        // RSR uses only the settings service, not _gpu.
        return ADLXBinds.RSRSupported(_settings);
    }

    public bool GetRSR()
    {
        return ADLXBinds.GetRSR(_settings);
    }

    public bool SetRSR(bool enabled)
    {
        return ADLXBinds.SetRSR(_settings, enabled);
    }

    public int GetRSRSharpness()
    {
        var fsr = ADLXBinds.GetRSRSharpness(_settings);
        if (fsr == null)
            return 0;
        return (int)fsr;
    }

    public bool SetRSRSharpness(int value)
    {
        return ADLXBinds.SetRSRSharpness(_settings, value);
    }

    // AFMF
    public bool SupportsAFMF()
    {
        return ADLXBinds.AFMFSupported(_settings1);
    }

    public bool GetAFMF()
    {
        return ADLXBinds.GetAFMF(_settings1);
    }

    public bool SetAFMF(bool enabled)
    {
        return ADLXBinds.SetAFMF(_settings1, enabled);
    }


    public override float GetClockSpeed()
    {
        return ADLXBinds.GetGPUClock(_gpu, _performance);
    }

    public override float GetTemperature()
    {
        return (float)ADLXBinds.GetGPUTemperature(_gpu, _performance);
    }

    public override float GetPowerUsage()
    {
        return (float)ADLXBinds.GetGPUTotalPower(_gpu, _performance);
    }

    public override float GetLoad()
    {
        return (float)ADLXBinds.GetGPUUsage(_gpu, _performance);
    }

    public override float GetVramUsage()
    {
        // Overrides GpuDevice's WMI total-memory fallback with ADLX's VRAM metric, read from a
        // fresh snapshot.
        return ADLXBinds.GetGPUVRAM(_gpu, _performance);
    }
}
