/*
 * Holds a native address in a HandleRef that is set once by a constructor and read through static
 * accessors; a null wrapper yields a zero handle instead of an exception.
 */
namespace BRITEZA.PlatformControl.Graphics;

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_p_IADLX3DBoost {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_IADLX3DBoost(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Subclasses built this way start with a zero address and no wrapper object, the same handle the
  /// accessors return for null.
  /// </summary>
  protected SWIGTYPE_p_p_IADLX3DBoost() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_IADLX3DBoost obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_IADLX3DBoost obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
