/*
 * Wraps a native image sharpening interface. Callers check support and enabled state, read the
 * sharpness range and current value into pointer wrappers, and write the enable state or a
 * sharpness integer. Every call forwards this object's own handle plus the argument to an
 * ADLXPINVOKE function and casts the returned code to ADLX_RESULT.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DImageSharpening : IADLXInterface {
  private HandleRef swigCPtr;

  /// <summary>
  /// The base class is given the pointer converted by the upcast call, while this class keeps the
  /// unconverted one for its own native calls, so the two handles may differ.
  /// </summary>
  internal IADLX3DImageSharpening(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DImageSharpening_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Returning a zero handle for null lets callers pass a missing wrapper as a native null pointer.
  /// </summary>
  internal static HandleRef getCPtr(IADLX3DImageSharpening obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLX3DImageSharpening obj) {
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
          ADLXPINVOKE.delete_IADLX3DImageSharpening(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DImageSharpening_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  /// <summary>
  /// The range is written into the wrapper the caller passed in; the return value carries only the
  /// status.
  /// </summary>
  public virtual ADLX_RESULT GetSharpnessRange(SWIGTYPE_p_ADLX_IntRange range) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_GetSharpnessRange(swigCPtr, SWIGTYPE_p_ADLX_IntRange.getCPtr(range));
  }

  public virtual ADLX_RESULT GetSharpness(SWIGTYPE_p_int currentSharpness) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_GetSharpness(swigCPtr, SWIGTYPE_p_int.getCPtr(currentSharpness));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_SetEnabled(swigCPtr, enable);
  }

  public virtual ADLX_RESULT SetSharpness(int sharpness) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DImageSharpening_SetSharpness(swigCPtr, sharpness);
  }
}
