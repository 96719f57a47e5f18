/*
 * Wraps a native 3D settings change listener whose On3DSettingsChanged call forwards an event
 * handle and returns the native bool. Like the event wrapper, it is a standalone IDisposable with
 * its own ownership flag and finalizer.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DSettingsChangedListener : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IADLX3DSettingsChangedListener(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DSettingsChangedListener obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Fails with ApplicationException when ownership was never held. Otherwise it clears the flag so
  /// the following Dispose zeroes the handle without deleting, and returns the saved handle.
  /// </summary>
  internal static HandleRef swigRelease(IADLX3DSettingsChangedListener obj) {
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

  ~IADLX3DSettingsChangedListener() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsChangedListener(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// A null event is passed as a zero handle through IADLX3DSettingsChangedEvent.getCPtr.
  /// </summary>
  public virtual bool On3DSettingsChanged(IADLX3DSettingsChangedEvent p3DSettingsChangedEvent) {
    return ADLXPINVOKE.IADLX3DSettingsChangedListener_On3DSettingsChanged(swigCPtr, IADLX3DSettingsChangedEvent.getCPtr(p3DSettingsChangedEvent));
  }
}
