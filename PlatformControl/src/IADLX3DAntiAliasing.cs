/// <summary>
/// Wraps a native interface pointer for a smoothing setting described by three separate values:
/// mode, level and method. Each value has its own getter and setter, and each one makes a single
/// ADLXPINVOKE call and returns that call's ADLX_RESULT. Getters fill caller-supplied pointer
/// wrappers, and setters send their enum as an int. The pointer is held in a HandleRef, and the
/// native object is deleted on Dispose only while this wrapper owns it. swigRelease transfers that
/// ownership to the caller instead.
/// </summary>
public class IADLX3DAntiAliasing : IADLXInterface {
  private System.Runtime.InteropServices.HandleRef swigCPtr;

  /// <summary>
  /// The upcast pointer goes to IADLXInterface, and the original pointer stays here for the calls
  /// specific to this interface.
  /// </summary>
  internal IADLX3DAntiAliasing(System.IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DAntiAliasing_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new System.Runtime.InteropServices.HandleRef(this, cPtr);
  }

  internal static System.Runtime.InteropServices.HandleRef getCPtr(IADLX3DAntiAliasing obj) {
    return (obj == null) ? new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero) : obj.swigCPtr;
  }

  internal static System.Runtime.InteropServices.HandleRef swigRelease(IADLX3DAntiAliasing obj) {
    if (obj != null) {
      // If the wrapper does not own its native object, this throws before anything changes, so the
      // wrapper stays usable.
      if (!obj.swigCMemOwn)
        throw new System.ApplicationException("Cannot release ownership as memory is not owned");
      System.Runtime.InteropServices.HandleRef ptr = obj.swigCPtr;
      // Clearing ownership before Dispose keeps the native object alive while the wrapper itself
      // is emptied.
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
        // Borrowed pointers are never deleted here. The handle is still zeroed below, so later
        // calls pass a null pointer.
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DAntiAliasing(swigCPtr);
        }
        swigCPtr = new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    System.IntPtr cPtr = ADLXPINVOKE.IADLX3DAntiAliasing_IID();
    // A zero result yields null rather than a wrapper around address zero.
    return (cPtr == System.IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
    return ret;
  }

  /// <summary>
  /// The mode, level and method are read by three separate native calls. Each has its own status,
  /// so a caller needing all three must check every ADLX_RESULT.
  /// </summary>
  public virtual ADLX_RESULT GetMode(SWIGTYPE_p_ADLX_ANTI_ALIASING_MODE currentMode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_GetMode(swigCPtr, SWIGTYPE_p_ADLX_ANTI_ALIASING_MODE.getCPtr(currentMode));
    return ret;
  }

  public virtual ADLX_RESULT GetLevel(SWIGTYPE_p_ADLX_ANTI_ALIASING_LEVEL currentLevel) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_GetLevel(swigCPtr, SWIGTYPE_p_ADLX_ANTI_ALIASING_LEVEL.getCPtr(currentLevel));
    return ret;
  }

  public virtual ADLX_RESULT GetMethod(SWIGTYPE_p_ADLX_ANTI_ALIASING_METHOD currentMethod) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_GetMethod(swigCPtr, SWIGTYPE_p_ADLX_ANTI_ALIASING_METHOD.getCPtr(currentMethod));
    return ret;
  }

  /// <summary>
  /// Each setter changes only its own value, so updating mode, level and method together takes
  /// three calls, each of which can fail on its own.
  /// </summary>
  public virtual ADLX_RESULT SetMode(ADLX_ANTI_ALIASING_MODE mode) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_SetMode(swigCPtr, (int)mode);
    return ret;
  }

  public virtual ADLX_RESULT SetLevel(ADLX_ANTI_ALIASING_LEVEL level) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_SetLevel(swigCPtr, (int)level);
    return ret;
  }

  /// <summary>
  /// The method enum is sent as its int value, so it must stay numerically in step with the native
  /// definition.
  /// </summary>
  public virtual ADLX_RESULT SetMethod(ADLX_ANTI_ALIASING_METHOD method) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiAliasing_SetMethod(swigCPtr, (int)method);
    return ret;
  }
}
