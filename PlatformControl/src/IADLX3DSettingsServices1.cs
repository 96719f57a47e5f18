/*
 * Extends the 3D-settings services wrapper with one extra getter and inherits all the earlier
 * ones. It keeps the same pointer, ownership and disposal handling as its base.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The upcast pointer goes to the base, so inherited getters act on the same native object through
/// the base's view of it.
/// </summary>
public class IADLX3DSettingsServices1 : IADLX3DSettingsServices {
  private new HandleRef swigCPtr;

  internal IADLX3DSettingsServices1(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DSettingsServices1_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DSettingsServices1 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DSettingsServices1 obj) {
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
  /// This level's delete call is used when owned. The flag is cleared before base.Dispose runs, so
  /// the base sees ownership already given up.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsServices1(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DSettingsServices1_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  /// <summary>
  /// Takes no GPU argument. It writes the interface into the caller's slot, and the returned status
  /// must be checked before that slot is used.
  /// </summary>
  public virtual ADLX_RESULT GetAMDFluidMotionFrames(SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames pp3DAMDFluidMotionFrames) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices1_GetAMDFluidMotionFrames(swigCPtr, SWIGTYPE_p_p_adlx__IADLX3DAMDFluidMotionFrames.getCPtr(pp3DAMDFluidMotionFrames));
    return ret;
  }
}
