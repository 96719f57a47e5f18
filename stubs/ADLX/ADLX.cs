// Stand-in for ADLX, the binding's module class (not in the tree): its pointer functions, which
// make the out-cells the wrappers write into and read values back from them. Compiled into
// PlatformControl; the cells are made and freed by ADLXPINVOKE. Only the functions the tree calls.

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Each new_* function wraps a fresh zeroed cell from ADLXPINVOKE.new_cell in a pointer wrapper
/// whose ownership flag is false, so the wrapper never frees the cell; only the matching delete_*
/// releases it. The *_value functions read the cell back: the typed ones give null for a zero
/// pointer and otherwise a wrapper, again not owning, around the address ADLXPINVOKE wrote there.
/// Those addresses are the simulated GPU's fixed interface addresses, and charP_Ptr_value reads its
/// fixed name, where the real binding would hold objects and strings returned by the AMD driver.
/// </summary>
public class ADLX {
  public static SWIGTYPE_p_bool new_boolP() {
    return new SWIGTYPE_p_bool(ADLXPINVOKE.new_cell(), false);
  }

  public static void delete_boolP(SWIGTYPE_p_bool obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_bool.getCPtr(obj));
  }

  public static bool boolP_value(SWIGTYPE_p_bool obj) {
    return ADLXPINVOKE.cell_bool(SWIGTYPE_p_bool.getCPtr(obj));
  }

  public static SWIGTYPE_p_int new_intP() {
    return new SWIGTYPE_p_int(ADLXPINVOKE.new_cell(), false);
  }

  public static void delete_intP(SWIGTYPE_p_int obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_int.getCPtr(obj));
  }

  public static int intP_value(SWIGTYPE_p_int obj) {
    return ADLXPINVOKE.cell_int(SWIGTYPE_p_int.getCPtr(obj));
  }

  public static SWIGTYPE_p_double new_doubleP() {
    return new SWIGTYPE_p_double(ADLXPINVOKE.new_cell(), false);
  }

  public static void delete_doubleP(SWIGTYPE_p_double obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_double.getCPtr(obj));
  }

  public static double doubleP_value(SWIGTYPE_p_double obj) {
    return ADLXPINVOKE.cell_double(SWIGTYPE_p_double.getCPtr(obj));
  }

  public static SWIGTYPE_p_p_char new_charP_Ptr() {
    return new SWIGTYPE_p_p_char(ADLXPINVOKE.new_cell(), false);
  }

  public static string charP_Ptr_value(SWIGTYPE_p_p_char obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_char.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : Marshal.PtrToStringAnsi(cPtr);
  }

  public static SWIGTYPE_p_p_void new_voidP_Ptr() {
    return new SWIGTYPE_p_p_void(ADLXPINVOKE.new_cell(), false);
  }

  public static SWIGTYPE_p_void voidP_Ptr_value(SWIGTYPE_p_p_void obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_void.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_void(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DSettingsServices new_settingsP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DSettingsServices(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DSettingsServices settingsP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DSettingsServices(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLXGPUList new_gpuListP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLXGPUList(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLXGPUList gpuListP_Ptr_value(SWIGTYPE_p_p_adlx__IADLXGPUList obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLXGPUList.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLXGPUList(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLXGPU new_gpuP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLXGPU(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLXGPU gpuP_Ptr_value(SWIGTYPE_p_p_adlx__IADLXGPU obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLXGPU.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLXGPU(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices new_performanceP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLXPerformanceMonitoringServices performanceP_Ptr_value(SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLXPerformanceMonitoringServices(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLXGPUMetrics new_metricsP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLXGPUMetrics(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLXGPUMetrics metricsP_Ptr_value(SWIGTYPE_p_p_adlx__IADLXGPUMetrics obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLXGPUMetrics.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLXGPUMetrics(cPtr, false);
  }

  public static void delete_metricsP_Ptr(SWIGTYPE_p_p_adlx__IADLXGPUMetrics obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_p_adlx__IADLXGPUMetrics.getCPtr(obj));
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution new_RSRP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DRadeonSuperResolution RSRP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DRadeonSuperResolution(cPtr, false);
  }

  public static void delete_RSRP_Ptr(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution.getCPtr(obj));
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames new_AFMFP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DAMDFluidMotionFrames AFMFP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DAMDFluidMotionFrames(cPtr, false);
  }

  public static void delete_AFMFP_Ptr(SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames.getCPtr(obj));
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DAntiLag new_AntiLagP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DAntiLag(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DAntiLag AntiLagP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DAntiLag obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DAntiLag.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DAntiLag(cPtr, false);
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DBoost new_BoostP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DBoost(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DBoost BoostP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DBoost obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DBoost.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DBoost(cPtr, false);
  }

  public static void delete_BoostP_Ptr(SWIGTYPE_p_p_adlx__IADLX3DBoost obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_p_adlx__IADLX3DBoost.getCPtr(obj));
  }

  public static SWIGTYPE_p_p_adlx__IADLX3DImageSharpening new_SharpeningP_Ptr() {
    return new SWIGTYPE_p_p_adlx__IADLX3DImageSharpening(ADLXPINVOKE.new_cell(), false);
  }

  public static IADLX3DImageSharpening SharpeningP_Ptr_value(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening obj) {
    IntPtr cPtr = ADLXPINVOKE.cell_ptr(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening.getCPtr(obj));
    return (cPtr == IntPtr.Zero) ? null : new IADLX3DImageSharpening(cPtr, false);
  }

  public static void delete_SharpeningP_Ptr(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening obj) {
    ADLXPINVOKE.delete_cell(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening.getCPtr(obj));
  }
}
