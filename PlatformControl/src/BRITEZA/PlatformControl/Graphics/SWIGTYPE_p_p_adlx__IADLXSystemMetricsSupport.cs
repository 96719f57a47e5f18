/*
 * Stores a native address in a HandleRef and offers two static accessors that return it unchanged,
 * giving a zero handle for a null wrapper, so callers can pass the result straight on.
 */
namespace BRITEZA.PlatformControl.Graphics;

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_p_adlx__IADLXSystemMetricsSupport {
  /// <summary>
  /// This is written only by the constructors and only read afterwards; its wrapper is this object,
  /// or null when the protected constructor is used.
  /// </summary>
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXSystemMetricsSupport(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXSystemMetricsSupport() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXSystemMetricsSupport obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXSystemMetricsSupport obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
