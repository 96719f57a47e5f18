/*
 * Wraps a native handling object and forwards listener registration and removal to ADLXPINVOKE
 * entry points, casting each native status to ADLX_RESULT. The base class is given the upcast
 * pointer, while this class keeps the derived pointer for its own calls. Dispose clears this
 * level's pointer before handing off to the base.
 */
using System;
using System.Runtime.InteropServices;

public class IADLXGPUsChangedHandling : IADLXInterface {
  private HandleRef swigCPtr;

  /// <summary>
  /// The base is built from the upcast pointer, so it and swigCPtr may hold different addresses for
  /// the same native object.
  /// </summary>
  internal IADLXGPUsChangedHandling(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXGPUsChangedHandling_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXGPUsChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Ownership moves to the caller: the owned flag is cleared first, so the Dispose that follows
  /// only zeroes the handle and does not delete the native object. Throws if ownership was never
  /// held.
  /// </summary>
  internal static HandleRef swigRelease(IADLXGPUsChangedHandling obj) {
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
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXGPUsChangedHandling(swigCPtr);
        }
        // Zeroing the handle makes any later Dispose skip the native delete at this level.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXGPUsChangedHandling_IID();
    // The wrapper is created non-owning, so disposing it never frees the string; a zero pointer
    // yields null.
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT AddGPUsListEventListener(IADLXGPUsEventListener pListener) {
    // A null listener is passed as a zero pointer.
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUsChangedHandling_AddGPUsListEventListener(swigCPtr, IADLXGPUsEventListener.getCPtr(pListener));
  }

  public virtual ADLX_RESULT RemoveGPUsListEventListener(IADLXGPUsEventListener pListener) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUsChangedHandling_RemoveGPUsListEventListener(swigCPtr, IADLXGPUsEventListener.getCPtr(pListener));
  }
}
