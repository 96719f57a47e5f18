/*
 * Extends the settings-changed event wrapper with one more change query while inheriting all the
 * others. It keeps its own unconverted handle for that query and passes the upcast one to the
 * base.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DSettingsChangedEvent1 : IADLX3DSettingsChangedEvent {
  private HandleRef swigCPtr;

  internal IADLX3DSettingsChangedEvent1(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DSettingsChangedEvent1_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DSettingsChangedEvent1 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DSettingsChangedEvent1 obj) {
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
  /// Because the shared protected flag is cleared before base.Dispose runs, the base class skips
  /// its own native delete and only zeroes its handle, so the native object is deleted once.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsChangedEvent1(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Hides the base IID with new, so which identifier is returned depends on the static type named
  /// in the call.
  /// </summary>
  public static new SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DSettingsChangedEvent1_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual bool IsAMDFluidMotionFramesChanged() {
    return ADLXPINVOKE.IADLX3DSettingsChangedEvent1_IsAMDFluidMotionFramesChanged(swigCPtr);
  }
}
