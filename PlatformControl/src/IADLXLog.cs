/*
 * Wraps a native log sink and passes each WriteLog message pointer straight to it, returning the
 * native status as ADLX_RESULT.
 */
using System;
using System.Runtime.InteropServices;

public class IADLXLog : global::System.IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IADLXLog(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXLog obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLXLog obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new global::System.ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~IADLXLog() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock, the cleared owned flag and the zeroed handle mean repeated or concurrent Dispose
  /// calls, including the finalizer's, delete the native object at most once.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXLog(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public virtual ADLX_RESULT WriteLog(SWIGTYPE_p_wchar_t msg) {
    // The message wrapper's own pointer is passed as is, and a null msg becomes a zero pointer.
    return (ADLX_RESULT)ADLXPINVOKE.IADLXLog_WriteLog(swigCPtr, SWIGTYPE_p_wchar_t.getCPtr(msg));
  }
}
