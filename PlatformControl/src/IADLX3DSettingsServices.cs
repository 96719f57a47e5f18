/*
 * Wraps a native 3D-settings services object so managed code can reach per-GPU 3D feature
 * interfaces. Each instance method forwards the stored pointer and unwrapped arguments through
 * ADLXPINVOKE, then casts the returned integer to ADLX_RESULT. Getters return no wrapper. They
 * write the interface through a pointer-to-pointer slot the caller supplies, so the status must be
 * checked before the slot is read. Dispose and swigRelease share an ownership flag that decides
 * whether the native object is deleted.
 */
using System;
using System.Runtime.InteropServices;

public class IADLX3DSettingsServices : IADLXInterface {
  /// <summary>
  /// Hides the base field. This level keeps the pointer exactly as given, while the base receives
  /// the upcast pointer from the constructor.
  /// </summary>
  private new HandleRef swigCPtr;

  /// <summary>
  /// The HandleRef names this wrapper, so it cannot be collected while a native call using the
  /// pointer is running.
  /// </summary>
  internal IADLX3DSettingsServices(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DSettingsServices_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle. An optional argument such as pGPU therefore reaches
  /// native code as a null pointer instead of throwing.
  /// </summary>
  internal static HandleRef getCPtr(IADLX3DSettingsServices obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands native ownership to the caller. The flag is cleared before Dispose, so Dispose zeroes
  /// the handle without deleting, and the copy taken first is returned. A wrapper that does not own
  /// its memory throws, and null yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(IADLX3DSettingsServices obj) {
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

  /// <summary>
  /// The lock stops two concurrent disposals from both deleting. Ownership is cleared before the
  /// delete and the handle is zeroed after it, so a second call finds a zero handle and goes
  /// straight to the base.
  /// </summary>
  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DSettingsServices(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Returns null when the native side gives a zero pointer. The wrapper is built with ownership
  /// false, so disposing it never frees the native string.
  /// </summary>
  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DSettingsServices_IID();
    SWIGTYPE_p_wchar_t ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
    return ret;
  }

  /// <summary>
  /// Same shape as every getter below: a null pGPU or slot is passed on as a zero pointer, and the
  /// slot holds a usable interface only if the returned status reports success.
  /// </summary>
  public virtual ADLX_RESULT GetAntiLag(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DAntiLag pp3DAntiLag) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetAntiLag(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DAntiLag.getCPtr(pp3DAntiLag));
    return ret;
  }

  public virtual ADLX_RESULT GetChill(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DChill pp3DChill) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetChill(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DChill.getCPtr(pp3DChill));
    return ret;
  }

  public virtual ADLX_RESULT GetBoost(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DBoost pp3DBoost) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetBoost(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DBoost.getCPtr(pp3DBoost));
    return ret;
  }

  public virtual ADLX_RESULT GetImageSharpening(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DImageSharpening pp3DImageSharpening) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetImageSharpening(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DImageSharpening.getCPtr(pp3DImageSharpening));
    return ret;
  }

  public virtual ADLX_RESULT GetEnhancedSync(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync pp3DEnhancedSync) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetEnhancedSync(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync.getCPtr(pp3DEnhancedSync));
    return ret;
  }

  public virtual ADLX_RESULT GetWaitForVerticalRefresh(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh pp3DWaitForVerticalRefresh) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetWaitForVerticalRefresh(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh.getCPtr(pp3DWaitForVerticalRefresh));
    return ret;
  }

  public virtual ADLX_RESULT GetFrameRateTargetControl(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl pp3DFrameRateTargetControl) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetFrameRateTargetControl(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl.getCPtr(pp3DFrameRateTargetControl));
    return ret;
  }

  public virtual ADLX_RESULT GetAntiAliasing(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DAntiAliasing pp3DAntiAliasing) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetAntiAliasing(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DAntiAliasing.getCPtr(pp3DAntiAliasing));
    return ret;
  }

  public virtual ADLX_RESULT GetMorphologicalAntiAliasing(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing pp3DMorphologicalAntiAliasing) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetMorphologicalAntiAliasing(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing.getCPtr(pp3DMorphologicalAntiAliasing));
    return ret;
  }

  public virtual ADLX_RESULT GetAnisotropicFiltering(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DAnisotropicFiltering pp3DAnisotropicFiltering) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetAnisotropicFiltering(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DAnisotropicFiltering.getCPtr(pp3DAnisotropicFiltering));
    return ret;
  }

  public virtual ADLX_RESULT GetTessellation(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DTessellation pp3DTessellation) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetTessellation(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DTessellation.getCPtr(pp3DTessellation));
    return ret;
  }

  /// <summary>
  /// Unlike the per-GPU getters, this one and Get3DSettingsChangedHandling take no GPU argument, so
  /// nothing here ties the result to a GPU.
  /// </summary>
  public virtual ADLX_RESULT GetRadeonSuperResolution(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution pp3DRadeonSuperResolution) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetRadeonSuperResolution(swigCPtr, SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution.getCPtr(pp3DRadeonSuperResolution));
    return ret;
  }

  public virtual ADLX_RESULT GetResetShaderCache(IADLXGPU pGPU, SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache pp3DResetShaderCache) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_GetResetShaderCache(swigCPtr, IADLXGPU.getCPtr(pGPU), SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache.getCPtr(pp3DResetShaderCache));
    return ret;
  }

  public virtual ADLX_RESULT Get3DSettingsChangedHandling(SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling pp3DSettingsChangedHandling) {
    ADLX_RESULT ret = (ADLX_RESULT)ADLXPINVOKE.IADLX3DSettingsServices_Get3DSettingsChangedHandling(swigCPtr, SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling.getCPtr(pp3DSettingsChangedHandling));
    return ret;
  }
}
