/*
 * Wraps a native morphological anti-aliasing interface with three operations: check support, read
 * whether it is enabled, and turn it on or off. Reads write into a caller-supplied bool wrapper
 * and return an ADLX_RESULT status rather than the value itself.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DMorphologicalAntiAliasing : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DMorphologicalAntiAliasing(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DMorphologicalAntiAliasing_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DMorphologicalAntiAliasing obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DMorphologicalAntiAliasing obj) {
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
  /// The ownership flag is cleared before base.Dispose runs, so the base class sees the object as
  /// no longer owned. The handle is zeroed whether or not this wrapper owned the native object.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DMorphologicalAntiAliasing(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DMorphologicalAntiAliasing_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DMorphologicalAntiAliasing_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DMorphologicalAntiAliasing_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  /// <summary>
  /// Forwards the flag by value; the outcome is reported only through the returned status.
  /// </summary>
  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DMorphologicalAntiAliasing_SetEnabled(swigCPtr, enable);
  }
}
