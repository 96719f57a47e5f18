/// <summary>
/// Wraps a native interface pointer that reports whether a feature is supported and enabled, and
/// can switch it on or off. Each call goes straight to an ADLXPINVOKE entry point, and the native
/// status comes back as ADLX_RESULT. The constructor gives the upcast pointer to IADLXInterface and
/// also keeps its own handle. getCPtr and swigRelease pass that handle to other code, and
/// swigRelease also gives up ownership. Dispose deletes the native object only while this wrapper
/// owns it.
/// </summary>
public class IADLX3DAMDFluidMotionFrames : IADLXInterface {
  private System.Runtime.InteropServices.HandleRef swigCPtr;

  internal IADLX3DAMDFluidMotionFrames(System.IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DAMDFluidMotionFrames_SWIGUpcast(cPtr), cMemoryOwn) {
    // Wrapping the pointer in a HandleRef keeps this wrapper from being collected while a native
    // call that uses swigCPtr is still running.
    swigCPtr = new System.Runtime.InteropServices.HandleRef(this, cPtr);
  }

  internal static System.Runtime.InteropServices.HandleRef getCPtr(IADLX3DAMDFluidMotionFrames obj) {
    // A null wrapper becomes a zero handle instead of throwing.
    return (obj == null) ? new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero) : obj.swigCPtr;
  }

  internal static System.Runtime.InteropServices.HandleRef swigRelease(IADLX3DAMDFluidMotionFrames obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new System.ApplicationException("Cannot release ownership as memory is not owned");
      // The handle is taken before Dispose zeroes swigCPtr. The ownership flag is cleared first,
      // so Dispose skips the native delete and the returned pointer stays live for its new owner.
      System.Runtime.InteropServices.HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero);
    }
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != System.IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          // The flag is cleared before the delete and the handle is zeroed afterwards, so a second
          // Dispose cannot delete the native object again.
          ADLXPINVOKE.delete_IADLX3DAMDFluidMotionFrames(swigCPtr);
        }
        swigCPtr = new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    System.IntPtr cPtr = ADLXPINVOKE.IADLX3DAMDFluidMotionFrames_IID();
    // Passing false marks the identifier string as not owned, so the returned wrapper never frees
    // it. A zero pointer becomes null.
    return (cPtr == System.IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAMDFluidMotionFrames_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
    return ret;
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool enabled) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAMDFluidMotionFrames_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(enabled));
    return ret;
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAMDFluidMotionFrames_SetEnabled(swigCPtr, enable);
    return ret;
  }
}
