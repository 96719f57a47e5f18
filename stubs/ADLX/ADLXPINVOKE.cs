// Stand-in for ADLXPINVOKE, the binding's P/Invoke class into the ADLX native wrapper library and
// the AMD driver behind it (a device library not available here). Compiled into PlatformControl.
// Instead of calling native code it holds one simulated AMD GPU in memory: the objects the
// wrappers receive are fixed addresses of that GPU's interfaces, the out-values go into real
// unmanaged cells (the ADLX module's new_*/delete_* pointers), and Anti-Lag, Boost, RSR and its
// sharpness, image sharpening and its level, and AFMF keep what the wrappers set. Its metrics are
// those of the GPU at idle. Interfaces the simulated GPU does not offer answer ADLX_NOT_SUPPORTED.
// Only the functions the tree calls.

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Every wrapper call lands in a method that either writes into the caller's out-cell through the
/// Write helpers, which answer INVALID_ARGS for a zero cell, or returns NOT_SUPPORTED at once.
/// Interface getters write one of the fixed addresses, and later calls on that object arrive with
/// that address as self. The IID functions hand out one UTF-16 string per name, and QueryInterface
/// reads that string back to decide what to answer. Setters store into the single SimulatedGpu
/// under its lock, so every wrapper for the same feature sees the same value for the life of the
/// process, and unlike the real P/Invoke class no call reaches native code.
/// </summary>
class ADLXPINVOKE {
  const int OK = (int)ADLX_RESULT.ADLX_OK;
  const int INVALID_ARGS = (int)ADLX_RESULT.ADLX_INVALID_ARGS;
  const int UNKNOWN_INTERFACE = (int)ADLX_RESULT.ADLX_UNKNOWN_INTERFACE;
  const int NOT_SUPPORTED = (int)ADLX_RESULT.ADLX_NOT_SUPPORTED;

  /// <summary>
  /// The simulated GPU's state. Features start off; sharpness values lie in SharpnessMin..Max.
  /// </summary>
  sealed class SimulatedGpu {
    public bool AntiLag, Boost, Rsr, Sharpening, Afmf;
    public int RsrSharpness = 80, SharpeningLevel = 80;
    public readonly int SharpnessMin = 0, SharpnessMax = 100;
    // Idle readings: % load, MHz, °C, W, MB of VRAM in use
    public double Usage = 0, Temperature = 40, Power = 3;
    public int ClockSpeed = 200, VRAM = 256;
  }

  static readonly SimulatedGpu Gpu = new SimulatedGpu();

  // The interfaces of the simulated GPU, each at a fixed address
  static readonly IntPtr HelperObj = new IntPtr(0x1000);
  static readonly IntPtr SystemObj = new IntPtr(0x1010);
  static readonly IntPtr SettingsObj = new IntPtr(0x1020);
  static readonly IntPtr Settings1Obj = new IntPtr(0x1030);
  static readonly IntPtr GpuListObj = new IntPtr(0x1040);
  static readonly IntPtr GpuObj = new IntPtr(0x1050);
  static readonly IntPtr PerformanceObj = new IntPtr(0x1060);
  static readonly IntPtr GpuMetricsObj = new IntPtr(0x1070);
  static readonly IntPtr AntiLagObj = new IntPtr(0x1080);
  static readonly IntPtr BoostObj = new IntPtr(0x1090);
  static readonly IntPtr RsrObj = new IntPtr(0x10A0);
  static readonly IntPtr SharpeningObj = new IntPtr(0x10B0);
  static readonly IntPtr AfmfObj = new IntPtr(0x10C0);

  static readonly Dictionary<IntPtr, string> InterfaceNames = new Dictionary<IntPtr, string> {
    { SettingsObj, "IADLX3DSettingsServices" }, { Settings1Obj, "IADLX3DSettingsServices1" },
    { GpuListObj, "IADLXGPUList" }, { GpuObj, "IADLXGPU" }, { PerformanceObj, "IADLXPerformanceMonitoringServices" },
    { GpuMetricsObj, "IADLXGPUMetrics" }, { AntiLagObj, "IADLX3DAntiLag" }, { BoostObj, "IADLX3DBoost" },
    { RsrObj, "IADLX3DRadeonSuperResolution" }, { SharpeningObj, "IADLX3DImageSharpening" },
    { AfmfObj, "IADLX3DAMDFluidMotionFrames" },
  };

  static readonly IntPtr GpuName = Marshal.StringToHGlobalAnsi("AMD Radeon Graphics");

  // The IID strings, allocated once and kept for the life of the process
  static readonly Dictionary<string, IntPtr> Iids = new Dictionary<string, IntPtr>();

  static IntPtr Iid(string name) {
    lock (Iids) {
      if (!Iids.TryGetValue(name, out IntPtr p))
        Iids[name] = p = Marshal.StringToHGlobalUni(name);
      return p;
    }
  }

  /// <summary>
  /// The 3D settings services also answer as IADLX3DSettingsServices1 (and back); every interface
  /// answers as itself and as IADLXInterface.
  /// </summary>
  static int QueryInterface(HandleRef self, HandleRef interfaceId, HandleRef ppInterface) {
    // Only the conversions listed above exist: any other IID gives UNKNOWN_INTERFACE here,
    // whatever the hardware. For example, asking the GPU object for a newer interface version
    // fails in this case, while the settings services convert between their two versions.
    if (interfaceId.Handle == IntPtr.Zero) return INVALID_ARGS;
    string name = Marshal.PtrToStringUni(interfaceId.Handle);
    IntPtr found = IntPtr.Zero;
    if (self.Handle == SettingsObj || self.Handle == Settings1Obj) {
      if (name == "IADLX3DSettingsServices1") found = Settings1Obj;
      else if (name == "IADLX3DSettingsServices") found = SettingsObj;
    }
    if (found == IntPtr.Zero && (name == "IADLXInterface" || (InterfaceNames.TryGetValue(self.Handle, out string own) && own == name)))
      found = self.Handle;
    return found == IntPtr.Zero ? UNKNOWN_INTERFACE : WritePtr(ppInterface, found);
  }

  // ---- unmanaged out-cells (the ADLX module's pointer functions) ----

  public static IntPtr new_cell() {
    // Room for the largest value written into a cell, an ADLX_IntRange
    IntPtr p = Marshal.AllocHGlobal(16);
    Marshal.WriteInt64(p, 0, 0);
    Marshal.WriteInt64(p, 8, 0);
    return p;
  }

  public static void delete_cell(HandleRef cell) {
    if (cell.Handle != IntPtr.Zero) Marshal.FreeHGlobal(cell.Handle);
  }

  public static bool cell_bool(HandleRef cell) { return Marshal.ReadByte(cell.Handle) != 0; }
  public static int cell_int(HandleRef cell) { return Marshal.ReadInt32(cell.Handle); }
  public static double cell_double(HandleRef cell) { return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(cell.Handle)); }
  public static IntPtr cell_ptr(HandleRef cell) { return Marshal.ReadIntPtr(cell.Handle); }

  static int WritePtr(HandleRef cell, IntPtr value) {
    if (cell.Handle == IntPtr.Zero) return INVALID_ARGS;
    Marshal.WriteIntPtr(cell.Handle, value);
    return OK;
  }

  static int WriteBool(HandleRef cell, bool value) {
    if (cell.Handle == IntPtr.Zero) return INVALID_ARGS;
    Marshal.WriteByte(cell.Handle, value ? (byte)1 : (byte)0);
    return OK;
  }

  static int WriteInt(HandleRef cell, int value) {
    if (cell.Handle == IntPtr.Zero) return INVALID_ARGS;
    Marshal.WriteInt32(cell.Handle, value);
    return OK;
  }

  static int WriteDouble(HandleRef cell, double value) {
    if (cell.Handle == IntPtr.Zero) return INVALID_ARGS;
    Marshal.WriteInt64(cell.Handle, BitConverter.DoubleToInt64Bits(value));
    return OK;
  }

  // ADLX_IntRange: minValue, maxValue, step
  static int WriteRange(HandleRef cell, int min, int max, int step) {
    if (cell.Handle == IntPtr.Zero) return INVALID_ARGS;
    Marshal.WriteInt32(cell.Handle, 0, min);
    Marshal.WriteInt32(cell.Handle, 4, max);
    Marshal.WriteInt32(cell.Handle, 8, step);
    return OK;
  }

  // ---- the binding's functions ----

  public static IntPtr ADLXHelper_GetSystemServices(HandleRef self) {
    return SystemObj;
  }

  /// <summary>
  /// This always returns OK with no driver loaded. The real helper's Initialize fails when the ADLX
  /// library or the AMD driver cannot be loaded, so code that handles that failure never takes that
  /// path here.
  /// </summary>
  public static int ADLXHelper_Initialize(HandleRef self) {
    return OK;
  }

  public static int ADLXHelper_Terminate(HandleRef self) {
    return OK;
  }

  public static IntPtr IADLX3DAMDFluidMotionFrames_IID() {
    return Iid("IADLX3DAMDFluidMotionFrames");
  }

  public static int IADLX3DAMDFluidMotionFrames_IsEnabled(HandleRef self, HandleRef enabled) {
    return WriteBool(enabled, Gpu.Afmf);
  }

  /// <summary>
  /// Reported as supported whatever the machine's GPU, as Anti-Lag, Boost, image sharpening and RSR
  /// are too; the real driver reports what the installed hardware supports.
  /// </summary>
  public static int IADLX3DAMDFluidMotionFrames_IsSupported(HandleRef self, HandleRef supported) {
    return WriteBool(supported, true);
  }

  public static IntPtr IADLX3DAMDFluidMotionFrames_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DAMDFluidMotionFrames_SetEnabled(HandleRef self, bool enable) {
    lock (Gpu) Gpu.Afmf = enable;
    return OK;
  }

  public static int IADLX3DAnisotropicFiltering_GetLevel(HandleRef self, HandleRef currentLevel) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DAnisotropicFiltering_IID() {
    return Iid("IADLX3DAnisotropicFiltering");
  }

  public static int IADLX3DAnisotropicFiltering_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAnisotropicFiltering_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DAnisotropicFiltering_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DAnisotropicFiltering_SetEnabled(HandleRef self, bool enable) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAnisotropicFiltering_SetLevel(HandleRef self, int level) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAntiAliasing_GetLevel(HandleRef self, HandleRef currentLevel) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAntiAliasing_GetMethod(HandleRef self, HandleRef currentMethod) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAntiAliasing_GetMode(HandleRef self, HandleRef currentMode) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DAntiAliasing_IID() {
    return Iid("IADLX3DAntiAliasing");
  }

  public static int IADLX3DAntiAliasing_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DAntiAliasing_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DAntiAliasing_SetLevel(HandleRef self, int level) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAntiAliasing_SetMethod(HandleRef self, int method) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DAntiAliasing_SetMode(HandleRef self, int mode) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DAntiLag_IID() {
    return Iid("IADLX3DAntiLag");
  }

  public static int IADLX3DAntiLag_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return WriteBool(isEnabled, Gpu.AntiLag);
  }

  public static int IADLX3DAntiLag_IsSupported(HandleRef self, HandleRef supported) {
    return WriteBool(supported, true);
  }

  public static IntPtr IADLX3DAntiLag_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DAntiLag_SetEnabled(HandleRef self, bool enable) {
    lock (Gpu) Gpu.AntiLag = enable;
    return OK;
  }

  public static IntPtr IADLX3DBoost_IID() {
    return Iid("IADLX3DBoost");
  }

  public static int IADLX3DBoost_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return WriteBool(isEnabled, Gpu.Boost);
  }

  public static int IADLX3DBoost_IsSupported(HandleRef self, HandleRef supported) {
    return WriteBool(supported, true);
  }

  public static IntPtr IADLX3DBoost_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DBoost_SetEnabled(HandleRef self, bool enable) {
    lock (Gpu) Gpu.Boost = enable;
    return OK;
  }

  public static IntPtr IADLX3DEnhancedSync_IID() {
    return Iid("IADLX3DEnhancedSync");
  }

  public static int IADLX3DEnhancedSync_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DEnhancedSync_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DEnhancedSync_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DEnhancedSync_SetEnabled(HandleRef self, bool enable) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DFrameRateTargetControl_GetFPS(HandleRef self, HandleRef currentFPS) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DFrameRateTargetControl_GetFPSRange(HandleRef self, HandleRef range) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DFrameRateTargetControl_IID() {
    return Iid("IADLX3DFrameRateTargetControl");
  }

  public static int IADLX3DFrameRateTargetControl_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DFrameRateTargetControl_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DFrameRateTargetControl_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DFrameRateTargetControl_SetEnabled(HandleRef self, bool enable) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DFrameRateTargetControl_SetFPS(HandleRef self, int maxFPS) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DImageSharpening_GetSharpness(HandleRef self, HandleRef currentSharpness) {
    return WriteInt(currentSharpness, Gpu.SharpeningLevel);
  }

  public static int IADLX3DImageSharpening_GetSharpnessRange(HandleRef self, HandleRef range) {
    return WriteRange(range, Gpu.SharpnessMin, Gpu.SharpnessMax, 1);
  }

  public static IntPtr IADLX3DImageSharpening_IID() {
    return Iid("IADLX3DImageSharpening");
  }

  public static int IADLX3DImageSharpening_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return WriteBool(isEnabled, Gpu.Sharpening);
  }

  public static int IADLX3DImageSharpening_IsSupported(HandleRef self, HandleRef supported) {
    return WriteBool(supported, true);
  }

  public static IntPtr IADLX3DImageSharpening_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DImageSharpening_SetEnabled(HandleRef self, bool enable) {
    lock (Gpu) Gpu.Sharpening = enable;
    return OK;
  }

  public static int IADLX3DImageSharpening_SetSharpness(HandleRef self, int sharpness) {
    // An out-of-range value is refused with INVALID_ARGS and the stored level is kept. The bounds
    // are the fixed 0..100 that GetSharpnessRange reports with step 1, so for example 101 fails
    // and 100 is stored.
    if (sharpness < Gpu.SharpnessMin || sharpness > Gpu.SharpnessMax) return INVALID_ARGS;
    lock (Gpu) Gpu.SharpeningLevel = sharpness;
    return OK;
  }

  public static IntPtr IADLX3DMorphologicalAntiAliasing_IID() {
    return Iid("IADLX3DMorphologicalAntiAliasing");
  }

  public static int IADLX3DMorphologicalAntiAliasing_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DMorphologicalAntiAliasing_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DMorphologicalAntiAliasing_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DMorphologicalAntiAliasing_SetEnabled(HandleRef self, bool enable) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DRadeonSuperResolution_GetSharpness(HandleRef self, HandleRef currentSharpness) {
    return WriteInt(currentSharpness, Gpu.RsrSharpness);
  }

  public static IntPtr IADLX3DRadeonSuperResolution_IID() {
    return Iid("IADLX3DRadeonSuperResolution");
  }

  public static int IADLX3DRadeonSuperResolution_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return WriteBool(isEnabled, Gpu.Rsr);
  }

  public static int IADLX3DRadeonSuperResolution_IsSupported(HandleRef self, HandleRef supported) {
    return WriteBool(supported, true);
  }

  public static IntPtr IADLX3DRadeonSuperResolution_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DRadeonSuperResolution_SetEnabled(HandleRef self, bool enable) {
    lock (Gpu) Gpu.Rsr = enable;
    return OK;
  }

  public static int IADLX3DRadeonSuperResolution_SetSharpness(HandleRef self, int sharpness) {
    if (sharpness < Gpu.SharpnessMin || sharpness > Gpu.SharpnessMax) return INVALID_ARGS;
    lock (Gpu) Gpu.RsrSharpness = sharpness;
    return OK;
  }

  public static IntPtr IADLX3DSettingsChangedEvent1_IID() {
    return Iid("IADLX3DSettingsChangedEvent1");
  }

  public static bool IADLX3DSettingsChangedEvent1_IsAMDFluidMotionFramesChanged(HandleRef self) {
    return false;
  }

  public static IntPtr IADLX3DSettingsChangedEvent1_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DSettingsChangedEvent_GetGPU(HandleRef self, HandleRef ppGPU) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DSettingsChangedEvent_IID() {
    return Iid("IADLX3DSettingsChangedEvent");
  }

  public static bool IADLX3DSettingsChangedEvent_IsAnisotropicFilteringChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsAntiAliasingChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsAntiLagChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsBoostChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsChillChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsEnhancedSyncChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsFrameRateTargetControlChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsImageSharpeningChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsMorphologicalAntiAliasingChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsRadeonSuperResolutionChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsResetShaderCache(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsTessellationModeChanged(HandleRef self) {
    return false;
  }

  public static bool IADLX3DSettingsChangedEvent_IsWaitForVerticalRefreshChanged(HandleRef self) {
    return false;
  }

  /// <summary>
  /// Listeners cannot be registered in this stub, and every IsXChanged query above returns false,
  /// so no 3D settings change is ever reported. The real driver accepts listeners and calls them
  /// when a setting changes.
  /// </summary>
  public static int IADLX3DSettingsChangedHandling_Add3DSettingsEventListener(HandleRef self, HandleRef p3DSettingsChangedListener) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DSettingsChangedHandling_IID() {
    return Iid("IADLX3DSettingsChangedHandling");
  }

  public static int IADLX3DSettingsChangedHandling_Remove3DSettingsEventListener(HandleRef self, HandleRef p3DSettingsChangedListener) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DSettingsChangedHandling_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static bool IADLX3DSettingsChangedListener_On3DSettingsChanged(HandleRef self, HandleRef p3DSettingsChangedEvent) {
    return false;
  }

  public static int IADLX3DSettingsServices1_GetAMDFluidMotionFrames(HandleRef self, HandleRef pp3DAMDFluidMotionFrames) {
    return WritePtr(pp3DAMDFluidMotionFrames, AfmfObj);
  }

  public static IntPtr IADLX3DSettingsServices1_IID() {
    return Iid("IADLX3DSettingsServices1");
  }

  public static IntPtr IADLX3DSettingsServices1_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DSettingsServices_Get3DSettingsChangedHandling(HandleRef self, HandleRef pp3DSettingsChangedHandling) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetAnisotropicFiltering(HandleRef self, HandleRef pGPU, HandleRef pp3DAnisotropicFiltering) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetAntiAliasing(HandleRef self, HandleRef pGPU, HandleRef pp3DAntiAliasing) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetAntiLag(HandleRef self, HandleRef pGPU, HandleRef pp3DAntiLag) {
    // The getters that take a GPU compare the handle with the one fixed GPU address; any other
    // handle, including a zero one, gives INVALID_ARGS instead of a feature object.
    return pGPU.Handle == GpuObj ? WritePtr(pp3DAntiLag, AntiLagObj) : INVALID_ARGS;
  }

  public static int IADLX3DSettingsServices_GetBoost(HandleRef self, HandleRef pGPU, HandleRef pp3DBoost) {
    return pGPU.Handle == GpuObj ? WritePtr(pp3DBoost, BoostObj) : INVALID_ARGS;
  }

  public static int IADLX3DSettingsServices_GetChill(HandleRef self, HandleRef pGPU, HandleRef pp3DChill) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetEnhancedSync(HandleRef self, HandleRef pGPU, HandleRef pp3DEnhancedSync) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetFrameRateTargetControl(HandleRef self, HandleRef pGPU, HandleRef pp3DFrameRateTargetControl) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetImageSharpening(HandleRef self, HandleRef pGPU, HandleRef pp3DImageSharpening) {
    return pGPU.Handle == GpuObj ? WritePtr(pp3DImageSharpening, SharpeningObj) : INVALID_ARGS;
  }

  public static int IADLX3DSettingsServices_GetMorphologicalAntiAliasing(HandleRef self, HandleRef pGPU, HandleRef pp3DMorphologicalAntiAliasing) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetRadeonSuperResolution(HandleRef self, HandleRef pp3DRadeonSuperResolution) {
    return WritePtr(pp3DRadeonSuperResolution, RsrObj);
  }

  public static int IADLX3DSettingsServices_GetResetShaderCache(HandleRef self, HandleRef pGPU, HandleRef pp3DResetShaderCache) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetTessellation(HandleRef self, HandleRef pGPU, HandleRef pp3DTessellation) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DSettingsServices_GetWaitForVerticalRefresh(HandleRef self, HandleRef pGPU, HandleRef pp3DWaitForVerticalRefresh) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DSettingsServices_IID() {
    return Iid("IADLX3DSettingsServices");
  }

  public static IntPtr IADLX3DSettingsServices_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DTessellation_GetLevel(HandleRef self, HandleRef currentLevel) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DTessellation_GetMode(HandleRef self, HandleRef currentMode) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DTessellation_IID() {
    return Iid("IADLX3DTessellation");
  }

  public static int IADLX3DTessellation_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DTessellation_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DTessellation_SetLevel(HandleRef self, int level) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DTessellation_SetMode(HandleRef self, int mode) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DWaitForVerticalRefresh_GetMode(HandleRef self, HandleRef currentMode) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DWaitForVerticalRefresh_IID() {
    return Iid("IADLX3DWaitForVerticalRefresh");
  }

  public static int IADLX3DWaitForVerticalRefresh_IsEnabled(HandleRef self, HandleRef isEnabled) {
    return NOT_SUPPORTED;
  }

  public static int IADLX3DWaitForVerticalRefresh_IsSupported(HandleRef self, HandleRef supported) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLX3DWaitForVerticalRefresh_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLX3DWaitForVerticalRefresh_SetMode(HandleRef self, int mode) {
    return NOT_SUPPORTED;
  }

  public static int IADLXAllMetricsList_Add_Back(HandleRef self, HandleRef pItem) {
    return NOT_SUPPORTED;
  }

  public static int IADLXAllMetricsList_At(HandleRef self, uint location, HandleRef ppItem) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLXAllMetricsList_IID() {
    return Iid("IADLXAllMetricsList");
  }

  public static IntPtr IADLXAllMetricsList_ITEM_IID() {
    return Iid("IADLXAllMetrics");
  }

  public static IntPtr IADLXAllMetricsList_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static IntPtr IADLXAllMetrics_IID() {
    return Iid("IADLXAllMetrics");
  }

  public static IntPtr IADLXAllMetrics_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLXGPUList_At(HandleRef self, uint location, HandleRef ppItem) {
    // The simulated list has a single entry, so only index 0 yields the GPU and every other index
    // gives INVALID_ARGS; the real list holds whatever GPUs the driver finds.
    return location == 0 ? WritePtr(ppItem, GpuObj) : INVALID_ARGS;
  }

  public static IntPtr IADLXGPUList_IID() {
    return Iid("IADLXGPUList");
  }

  public static IntPtr IADLXGPUList_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  /// <summary>
  /// The five metrics return SimulatedGpu's idle readings, and nothing in the stub changes them, so
  /// every poll reads the same numbers rather than live driver samples.
  /// </summary>
  public static int IADLXGPUMetrics_GPUClockSpeed(HandleRef self, HandleRef data) {
    return WriteInt(data, Gpu.ClockSpeed);
  }

  public static int IADLXGPUMetrics_GPUPower(HandleRef self, HandleRef data) {
    return WriteDouble(data, Gpu.Power);
  }

  public static int IADLXGPUMetrics_GPUTemperature(HandleRef self, HandleRef data) {
    return WriteDouble(data, Gpu.Temperature);
  }

  public static int IADLXGPUMetrics_GPUUsage(HandleRef self, HandleRef data) {
    return WriteDouble(data, Gpu.Usage);
  }

  public static int IADLXGPUMetrics_GPUVRAM(HandleRef self, HandleRef data) {
    return WriteInt(data, Gpu.VRAM);
  }

  public static IntPtr IADLXGPUMetrics_IID() {
    return Iid("IADLXGPUMetrics");
  }

  public static IntPtr IADLXGPUMetrics_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static IntPtr IADLXGPU_IID() {
    return Iid("IADLXGPU");
  }

  public static int IADLXGPU_Name(HandleRef self, HandleRef name) {
    return WritePtr(name, GpuName);
  }

  public static IntPtr IADLXGPU_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLXGPUsChangedHandling_AddGPUsListEventListener(HandleRef self, HandleRef pListener) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLXGPUsChangedHandling_IID() {
    return Iid("IADLXGPUsChangedHandling");
  }

  public static int IADLXGPUsChangedHandling_RemoveGPUsListEventListener(HandleRef self, HandleRef pListener) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLXGPUsChangedHandling_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static bool IADLXGPUsEventListener_OnGPUListChanged(HandleRef self, HandleRef pNewGPUs) {
    return false;
  }

  public static int IADLXInterface_QueryInterface(HandleRef self, HandleRef interfaceId, HandleRef ppInterface) {
    return QueryInterface(self, interfaceId, ppInterface);
  }

  public static IntPtr IADLXList_IID() {
    return Iid("IADLXList");
  }

  public static IntPtr IADLXList_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLXLog_WriteLog(HandleRef self, HandleRef msg) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_ClearPerformanceMetricsHistory(HandleRef self) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetAllMetricsHistory(HandleRef self, int startMs, int stopMs, HandleRef ppMetricsList) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetCurrentAllMetrics(HandleRef self, HandleRef ppMetrics) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetCurrentFPS(HandleRef self, HandleRef ppMetrics) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetCurrentGPUMetrics(HandleRef self, HandleRef pGPU, HandleRef ppMetrics) {
    return pGPU.Handle == GpuObj ? WritePtr(ppMetrics, GpuMetricsObj) : INVALID_ARGS;
  }

  public static int IADLXPerformanceMonitoringServices_GetCurrentPerformanceMetricsHistorySize(HandleRef self, HandleRef sizeSec) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetCurrentSystemMetrics(HandleRef self, HandleRef ppMetrics) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetFPSHistory(HandleRef self, int startMs, int stopMs, HandleRef ppMetricsList) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetGPUMetricsHistory(HandleRef self, HandleRef pGPU, int startMs, int stopMs, HandleRef ppMetricsList) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetMaxPerformanceMetricsHistorySize(HandleRef self, HandleRef sizeSec) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetMaxPerformanceMetricsHistorySizeRange(HandleRef self, HandleRef range) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetSamplingInterval(HandleRef self, HandleRef intervalMs) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetSamplingIntervalRange(HandleRef self, HandleRef range) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetSupportedGPUMetrics(HandleRef self, HandleRef pGPU, HandleRef ppMetricsSupported) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetSupportedSystemMetrics(HandleRef self, HandleRef ppMetricsSupported) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_GetSystemMetricsHistory(HandleRef self, int startMs, int stopMs, HandleRef ppMetricsList) {
    return NOT_SUPPORTED;
  }

  public static IntPtr IADLXPerformanceMonitoringServices_IID() {
    return Iid("IADLXPerformanceMonitoringServices");
  }

  public static IntPtr IADLXPerformanceMonitoringServices_SWIGUpcast(IntPtr cPtr) {
    return cPtr;
  }

  public static int IADLXPerformanceMonitoringServices_SetMaxPerformanceMetricsHistorySize(HandleRef self, int sizeSec) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_SetSamplingInterval(HandleRef self, int askedIntervalMs) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_StartPerformanceMetricsTracking(HandleRef self) {
    return NOT_SUPPORTED;
  }

  public static int IADLXPerformanceMonitoringServices_StopPerformanceMetricsTracking(HandleRef self) {
    return NOT_SUPPORTED;
  }

  public static int IADLXSystem_Get3DSettingsServices(HandleRef self, HandleRef pp3DSettingsServices) {
    return WritePtr(pp3DSettingsServices, SettingsObj);
  }

  public static int IADLXSystem_GetGPUs(HandleRef self, HandleRef ppGPUs) {
    return WritePtr(ppGPUs, GpuListObj);
  }

  public static int IADLXSystem_GetPerformanceMonitoringServices(HandleRef self, HandleRef ppPerformanceMonitoringServices) {
    return WritePtr(ppPerformanceMonitoringServices, PerformanceObj);
  }

  /// <summary>
  /// The delete_* functions from here on do nothing. The handles are fixed addresses, not allocated
  /// objects, so disposing a wrapper frees nothing and the same address stays valid for the next
  /// wrapper.
  /// </summary>
  public static void delete_ADLXHelper(HandleRef self) {
  }

  public static void delete_IADLX3DAMDFluidMotionFrames(HandleRef self) {
  }

  public static void delete_IADLX3DAnisotropicFiltering(HandleRef self) {
  }

  public static void delete_IADLX3DAntiAliasing(HandleRef self) {
  }

  public static void delete_IADLX3DAntiLag(HandleRef self) {
  }

  public static void delete_IADLX3DBoost(HandleRef self) {
  }

  public static void delete_IADLX3DEnhancedSync(HandleRef self) {
  }

  public static void delete_IADLX3DFrameRateTargetControl(HandleRef self) {
  }

  public static void delete_IADLX3DImageSharpening(HandleRef self) {
  }

  public static void delete_IADLX3DMorphologicalAntiAliasing(HandleRef self) {
  }

  public static void delete_IADLX3DRadeonSuperResolution(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsChangedEvent(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsChangedEvent1(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsChangedHandling(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsChangedListener(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsServices(HandleRef self) {
  }

  public static void delete_IADLX3DSettingsServices1(HandleRef self) {
  }

  public static void delete_IADLX3DTessellation(HandleRef self) {
  }

  public static void delete_IADLX3DWaitForVerticalRefresh(HandleRef self) {
  }

  public static void delete_IADLXAllMetrics(HandleRef self) {
  }

  public static void delete_IADLXAllMetricsList(HandleRef self) {
  }

  public static void delete_IADLXGPU(HandleRef self) {
  }

  public static void delete_IADLXGPUList(HandleRef self) {
  }

  public static void delete_IADLXGPUMetrics(HandleRef self) {
  }

  public static void delete_IADLXGPUsChangedHandling(HandleRef self) {
  }

  public static void delete_IADLXGPUsEventListener(HandleRef self) {
  }

  public static void delete_IADLXInterface(HandleRef self) {
  }

  public static void delete_IADLXList(HandleRef self) {
  }

  public static void delete_IADLXLog(HandleRef self) {
  }

  public static void delete_IADLXPerformanceMonitoringServices(HandleRef self) {
  }

  public static IntPtr new_ADLXHelper() {
    return HelperObj;
  }
}
