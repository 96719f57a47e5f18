/*
 * Keeps one native address inside a HandleRef and lets other code fetch it through two static
 * accessors with identical behaviour, both mapping a null wrapper to a zero handle rather than
 * dereferencing it.
 */
namespace BRITEZA.PlatformControl.Graphics;

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_p_adlx__IADLXSystemMetrics {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXSystemMetrics(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXSystemMetrics() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// A null argument gives a handle with no wrapper and a zero address, so callers may pass a
  /// missing object without checking it first.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXSystemMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXSystemMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
