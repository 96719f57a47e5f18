/*
 * Wraps a native 3D-settings change event that reports, through a set of boolean queries, which
 * kinds of setting changed, and lets the caller fetch the related GPU. Unlike the IADLXInterface
 * wrappers, it derives directly from IDisposable, holds its own ownership flag, and has a
 * finalizer. Cleanup therefore runs through Dispose(true) from user code or Dispose(false) from
 * the garbage collector. Subclasses reach the same flag because it is protected.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DSettingsChangedEvent : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object. It is set from the constructor argument
  /// and cleared once by Dispose or swigRelease.
  /// </summary>
  protected bool swigCMemOwn;

  internal IADLX3DSettingsChangedEvent(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DSettingsChangedEvent obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DSettingsChangedEvent obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~IADLX3DSettingsChangedEvent() {
    Dispose(false);
  }

  /// <summary>
  /// Suppressing finalization after explicit disposal keeps the finalizer from running Dispose a
  /// second time.
  /// </summary>
  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Runs the same steps on both paths; the disposing flag is not consulted here, and no managed
  /// objects are touched.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsChangedEvent(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DSettingsChangedEvent_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  /// <summary>
  /// Takes a pointer-to-pointer wrapper so the native side can write a GPU interface pointer into
  /// it; the status comes back as ADLX_RESULT.
  /// </summary>
  public virtual ADLX_RESULT GetGPU(SWIGTYPE_p_p_adlx__IADLXGPU ppGPU) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsChangedEvent_GetGPU(swigCPtr, SWIGTYPE_p_p_adlx__IADLXGPU.getCPtr(ppGPU));
  }

  /// <summary>
  /// This query and the ones after it each return the native bool directly, with no status code,
  /// for one category of setting.
  /// </summary>
  public virtual bool IsAntiLagChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsAntiLagChanged(swigCPtr);
  }

  public virtual bool IsChillChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsChillChanged(swigCPtr);
  }

  public virtual bool IsBoostChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsBoostChanged(swigCPtr);
  }

  public virtual bool IsImageSharpeningChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsImageSharpeningChanged(swigCPtr);
  }

  public virtual bool IsEnhancedSyncChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsEnhancedSyncChanged(swigCPtr);
  }

  public virtual bool IsWaitForVerticalRefreshChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsWaitForVerticalRefreshChanged(swigCPtr);
  }

  public virtual bool IsFrameRateTargetControlChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsFrameRateTargetControlChanged(swigCPtr);
  }

  public virtual bool IsAntiAliasingChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsAntiAliasingChanged(swigCPtr);
  }

  public virtual bool IsMorphologicalAntiAliasingChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsMorphologicalAntiAliasingChanged(swigCPtr);
  }

  public virtual bool IsAnisotropicFilteringChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsAnisotropicFilteringChanged(swigCPtr);
  }

  public virtual bool IsTessellationModeChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsTessellationModeChanged(swigCPtr);
  }

  public virtual bool IsRadeonSuperResolutionChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsRadeonSuperResolutionChanged(swigCPtr);
  }

  public virtual bool IsResetShaderCache() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent_IsResetShaderCache(swigCPtr);
  }
}
