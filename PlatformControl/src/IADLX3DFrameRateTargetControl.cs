/*
 * Wraps a native frame rate target control so managed code can check support, read the allowed FPS
 * range and the current FPS, enable the control, and set a new FPS value. Each query fills a
 * caller-supplied pointer wrapper and returns an ADLX_RESULT status. The wrapper frees the native
 * object on Dispose only while it owns it.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DFrameRateTargetControl : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DFrameRateTargetControl(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DFrameRateTargetControl_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DFrameRateTargetControl obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DFrameRateTargetControl obj) {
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

  /// <summary>
  /// Clearing the flag before the native delete and zeroing the handle afterwards makes a second
  /// Dispose call do nothing at this level. The lock keeps two threads from deleting the same
  /// pointer.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DFrameRateTargetControl(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Returns null when the native call yields a zero pointer. The string wrapper is created without
  /// ownership, so disposing it leaves the native identifier alone.
  /// </summary>
  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DFrameRateTargetControl_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  public virtual ADLX_RESULT GetFPSRange(SWIGTYPE_p_ADLX_IntRange range) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_GetFPSRange(swigCPtr, SWIGTYPE_p_ADLX_IntRange.getCPtr(range));
  }

  public virtual ADLX_RESULT GetFPS(SWIGTYPE_p_int currentFPS) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_GetFPS(swigCPtr, SWIGTYPE_p_int.getCPtr(currentFPS));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_SetEnabled(swigCPtr, enable);
  }

  public virtual ADLX_RESULT SetFPS(int maxFPS) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DFrameRateTargetControl_SetFPS(swigCPtr, maxFPS);
  }
}
