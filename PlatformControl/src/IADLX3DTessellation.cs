/*
 * Wraps a native tessellation-settings object. Queries write into pointer wrappers the caller
 * supplies, and setters pass enum values cast to int; every call returns an ADLX_RESULT status.
 * Lifetime follows the same ownership flag, lock and zeroed handle as the other wrappers, so
 * Dispose can run twice without deleting twice.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DTessellation : IADLXInterface {
  private new HandleRef swigCPtr;

  internal IADLX3DTessellation(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DTessellation_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DTessellation obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DTessellation obj) {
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
          ADLXPINVOKE.delete_IADLX3DTessellation(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DTessellation_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  /// <summary>
  /// The native call writes the bool, and nothing is read back here, so the caller inspects the
  /// pointed-to value after checking the status.
  /// </summary>
  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DTessellation_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
    return ret;
  }

  /// <summary>
  /// Mode and level come from separate native calls, so reading both means two calls and two
  /// statuses to check.
  /// </summary>
  public virtual ADLX_RESULT GetMode(SWIGTYPE_p_ADLX_TESSELLATION_MODE currentMode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DTessellation_GetMode(swigCPtr, SWIGTYPE_p_ADLX_TESSELLATION_MODE.getCPtr(currentMode));
    return ret;
  }

  public virtual ADLX_RESULT GetLevel(SWIGTYPE_p_ADLX_TESSELLATION_LEVEL currentLevel) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DTessellation_GetLevel(swigCPtr, SWIGTYPE_p_ADLX_TESSELLATION_LEVEL.getCPtr(currentLevel));
    return ret;
  }

  /// <summary>
  /// The enum is passed as its underlying int with no range check here. An undefined value cast to
  /// ADLX_TESSELLATION_MODE reaches native code unchanged, and the same holds for SetLevel.
  /// </summary>
  public virtual ADLX_RESULT SetMode(ADLX_TESSELLATION_MODE mode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DTessellation_SetMode(swigCPtr, (int)mode);
    return ret;
  }

  public virtual ADLX_RESULT SetLevel(ADLX_TESSELLATION_LEVEL level) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DTessellation_SetLevel(swigCPtr, (int)level);
    return ret;
  }
}
