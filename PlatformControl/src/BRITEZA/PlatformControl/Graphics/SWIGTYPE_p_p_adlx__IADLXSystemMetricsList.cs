/*
 * Carries a native address in a HandleRef for passing back to native calls; both static accessors
 * return the stored handle unchanged, or a zero handle when the wrapper is null.
 */
namespace BRITEZA.PlatformControl.Graphics;

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_p_adlx__IADLXSystemMetricsList {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXSystemMetricsList(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXSystemMetricsList() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXSystemMetricsList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// This returns the same handle as getCPtr and does not clear the stored field, so the wrapper
  /// still holds the address after the call.
  /// </summary>
  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXSystemMetricsList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
