/*
 * Wraps a native list of metric sets and adds typed access on top of the generic list wrapper it
 * extends. At writes one element into a pointer-to-pointer slot by index. Add_Back appends a
 * wrapped item by passing its raw pointer, and both return the native status.
 */
using System;
using System.Runtime.InteropServices;

public class IADLXAllMetricsList : IADLXList {
  private new HandleRef swigCPtr;

  internal IADLXAllMetricsList(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXAllMetricsList_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXAllMetricsList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(IADLXAllMetricsList obj) {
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
          ADLXPINVOKE.delete_IADLXAllMetricsList(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXAllMetricsList_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  /// <summary>
  /// Identifies the element interface the list holds, separately from the list's own IID. Like IID,
  /// it returns null for a zero pointer and never owns the string.
  /// </summary>
  public static SWIGTYPE_p_wchar_t ITEM_IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXAllMetricsList_ITEM_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  /// <summary>
  /// Because location is unsigned, a negative index cannot be expressed. Bounds are not checked
  /// here, and any index is passed straight to the native call.
  /// </summary>
  public virtual ADLX_RESULT At(uint location, SWIGTYPE_p_p_adlx__IADLXAllMetrics ppItem) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLXAllMetricsList_At(swigCPtr, location, SWIGTYPE_p_p_adlx__IADLXAllMetrics.getCPtr(ppItem));
    return ret;
  }

  /// <summary>
  /// A null item becomes a zero pointer. The item's ownership flag is left untouched, so its
  /// wrapper still controls its own lifetime after the add.
  /// </summary>
  public virtual ADLX_RESULT Add_Back(IADLXAllMetrics pItem) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLXAllMetricsList_Add_Back(swigCPtr, IADLXAllMetrics.getCPtr(pItem));
    return ret;
  }
}
