/*
 * Wraps a native enhanced-sync interface pointer so managed code can query whether the feature is
 * supported and enabled, and switch it on or off through ADLXPINVOKE calls. The class keeps its
 * own handle, and the base class receives an upcast one. Dispose frees the native object only
 * while the ownership flag is set.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DEnhancedSync : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DEnhancedSync(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DEnhancedSync_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DEnhancedSync obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands native ownership to the caller. It throws if this wrapper does not own the object,
  /// clears the flag so Dispose skips the native delete, then returns the saved handle; null yields
  /// a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(IADLX3DEnhancedSync obj) {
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

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DEnhancedSync(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DEnhancedSync_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DEnhancedSync_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DEnhancedSync_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DEnhancedSync_SetEnabled(swigCPtr, enable);
  }
}
