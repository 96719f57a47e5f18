/*
 * Wraps the native object through which 3D settings change listeners are registered and
 * unregistered. Both calls pass this wrapper's own handle together with the listener's native
 * handle, taken through IADLX3DSettingsChangedListener.getCPtr, and return an ADLX_RESULT status.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DSettingsChangedHandling : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DSettingsChangedHandling(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DSettingsChangedHandling_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DSettingsChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DSettingsChangedHandling obj) {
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
  /// Zeroing swigCPtr even when not owned means later calls on this wrapper send a zero handle to
  /// the native side.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsChangedHandling(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DSettingsChangedHandling_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  /// <summary>
  /// A null listener is sent as a zero handle, since getCPtr maps null that way. Only the handle
  /// crosses over, and the managed listener object is not stored here.
  /// </summary>
  public virtual ADLX_RESULT Add3DSettingsEventListener(IADLX3DSettingsChangedListener p3DSettingsChangedListener) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsChangedHandling_Add3DSettingsEventListener(swigCPtr, IADLX3DSettingsChangedListener.getCPtr(p3DSettingsChangedListener));
  }

  public virtual ADLX_RESULT Remove3DSettingsEventListener(IADLX3DSettingsChangedListener p3DSettingsChangedListener) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsChangedHandling_Remove3DSettingsEventListener(swigCPtr, IADLX3DSettingsChangedListener.getCPtr(p3DSettingsChangedListener));
  }
}
