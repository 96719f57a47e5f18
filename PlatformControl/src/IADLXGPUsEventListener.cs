/*
 * Holds a native listener pointer and forwards OnGPUListChanged to it, returning the native bool.
 * The native object is deleted only when the wrapper owns the pointer, on Dispose or finalization.
 * A lock and a zeroed handle keep that delete to at most once.
 */
using System;
using System.Runtime.InteropServices;

public class IADLXGPUsEventListener : global::System.IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IADLXGPUsEventListener(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXGPUsEventListener obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands the raw pointer to a caller taking ownership. Throws when the wrapper doesn't own it; a
  /// null argument returns a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(IADLXGPUsEventListener obj) {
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

  ~IADLXGPUsEventListener() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXGPUsEventListener(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public virtual bool OnGPUListChanged(IADLXGPUList pNewGPUs) {
    return ADLXPINVOKE.IADLXGPUsEventListener_OnGPUListChanged(swigCPtr, IADLXGPUList.getCPtr(pNewGPUs));
  }
}
