/*
 * Wraps an opaque native address in a HandleRef, and its static accessors hand that handle to
 * native calls, returning a zero handle when they are given a null wrapper.
 */
namespace BRITEZA.PlatformControl.Graphics;

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_p_IADLX3DAntiLag {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_IADLX3DAntiLag(IntPtr cPtr, bool futureUse) {
    // Naming this object as the wrapper keeps it reachable while a native call uses the handle.
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_IADLX3DAntiLag() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_IADLX3DAntiLag obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_IADLX3DAntiLag obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
