/*
 * Wraps a native wait-for-vertical-refresh setting. It offers support, enabled and mode queries
 * plus a mode setter, each forwarding the stored pointer and returning the native status as
 * ADLX_RESULT. Queries write through pointer wrappers the caller owns, and ownership, locking and
 * disposal match the other wrappers.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DWaitForVerticalRefresh : IADLXInterface {
  private new HandleRef swigCPtr;

  internal IADLX3DWaitForVerticalRefresh(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DWaitForVerticalRefresh obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DWaitForVerticalRefresh obj) {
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
  /// Zeroing the handle after the optional delete makes repeated calls harmless. Clearing ownership
  /// first lets swigRelease route through here without freeing the object it is handing over.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DWaitForVerticalRefresh(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
    return ret;
  }

  /// <summary>
  /// Support and enabled state arrive in two separate bools, each through its own native call and
  /// its own status.
  /// </summary>
  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
    return ret;
  }

  public virtual ADLX_RESULT GetMode(SWIGTYPE_p_ADLX_WAIT_FOR_VERTICAL_REFRESH_MODE currentMode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_GetMode(swigCPtr, SWIGTYPE_p_ADLX_WAIT_FOR_VERTICAL_REFRESH_MODE.getCPtr(currentMode));
    return ret;
  }

  /// <summary>
  /// The mode is passed as an int without checking, so an undefined enum value is forwarded as is.
  /// </summary>
  public virtual ADLX_RESULT SetMode(ADLX_WAIT_FOR_VERTICAL_REFRESH_MODE mode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DWaitForVerticalRefresh_SetMode(swigCPtr, (int)mode);
    return ret;
  }
}
