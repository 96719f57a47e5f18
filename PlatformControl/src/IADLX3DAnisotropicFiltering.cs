/// <summary>
/// Wraps a native interface pointer for a filtering setting with an on/off switch and a level. Each
/// method forwards to ADLXPINVOKE and returns the native status as ADLX_RESULT. Getters write into
/// caller-supplied pointer wrappers. Setters pass plain values, with the level enum sent as an int.
/// Ownership follows the same rule throughout: the wrapper deletes the native object on Dispose
/// only while it owns it, and swigRelease hands that ownership to the caller.
/// </summary>
public class IADLX3DAnisotropicFiltering : IADLXInterface {
  private System.Runtime.InteropServices.HandleRef swigCPtr;

  /// <summary>
  /// The base class receives the pointer converted to its own interface type. This class keeps the
  /// pointer exactly as given, for its own native calls.
  /// </summary>
  internal IADLX3DAnisotropicFiltering(System.IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DAnisotropicFiltering_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new System.Runtime.InteropServices.HandleRef(this, cPtr);
  }

  internal static System.Runtime.InteropServices.HandleRef getCPtr(IADLX3DAnisotropicFiltering obj) {
    return (obj == null) ? new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero) : obj.swigCPtr;
  }

  internal static System.Runtime.InteropServices.HandleRef swigRelease(IADLX3DAnisotropicFiltering obj) {
    if (obj != null) {
      // Only an owning wrapper can pass ownership on. A borrowing wrapper throws
      // ApplicationException and is left undisposed.
      if (!obj.swigCMemOwn)
        throw new System.ApplicationException("Cannot release ownership as memory is not owned");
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
      // A zero handle means the wrapper was already disposed or released, so only the base cleanup
      // runs.
      if (swigCPtr.Handle != System.IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DAnisotropicFiltering(swigCPtr);
        }
        swigCPtr = new System.Runtime.InteropServices.HandleRef(null, System.IntPtr.Zero);
      }
      // Base disposal runs on every call, inside the same lock, after this level has dropped its
      // handle.
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    System.IntPtr cPtr = ADLXPINVOKE.IADLX3DAnisotropicFiltering_IID();
    return (cPtr == System.IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAnisotropicFiltering_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
    return ret;
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAnisotropicFiltering_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
    return ret;
  }

  /// <summary>
  /// The level comes back through the caller's pointer wrapper. Check the returned ADLX_RESULT
  /// before reading that value.
  /// </summary>
  public virtual ADLX_RESULT GetLevel(SWIGTYPE_p_ADLX_ANISOTROPIC_FILTERING_LEVEL currentLevel) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAnisotropicFiltering_GetLevel(swigCPtr, SWIGTYPE_p_ADLX_ANISOTROPIC_FILTERING_LEVEL.getCPtr(currentLevel));
    return ret;
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAnisotropicFiltering_SetEnabled(swigCPtr, enable);
    return ret;
  }

  public virtual ADLX_RESULT SetLevel(ADLX_ANISOTROPIC_FILTERING_LEVEL level) {
    // The enum crosses into native code as its underlying int, so its numeric values must match
    // the native enumeration.
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DAnisotropicFiltering_SetLevel(swigCPtr, (int)level);
    return ret;
  }
}
