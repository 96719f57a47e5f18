// Stand-in for the ADLX binding's wrapper classes that are not in the tree, in the SWIG style of
// the wrapper files beside them. Compiled into PlatformControl. Only the methods the tree calls;
// the calls go to ADLXPINVOKE, which holds the simulated GPU.

using System;
using System.Runtime.InteropServices;

public class IADLXList : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLXList(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXList_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXList(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXList_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }
}

public class IADLXGPU : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLXGPU(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXGPU_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXGPU obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXGPU(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXGPU_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT Name(SWIGTYPE_p_p_char name) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPU_Name(swigCPtr, SWIGTYPE_p_p_char.getCPtr(name));
  }
}

public class IADLXGPUList : IADLXList {
  private HandleRef swigCPtr;

  internal IADLXGPUList(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXGPUList_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXGPUList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXGPUList(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXGPUList_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT At(uint location, SWIGTYPE_p_p_adlx__IADLXGPU ppItem) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUList_At(swigCPtr, location, SWIGTYPE_p_p_adlx__IADLXGPU.getCPtr(ppItem));
  }
}

public class IADLXGPUMetrics : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLXGPUMetrics(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXGPUMetrics_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXGPUMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXGPUMetrics(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXGPUMetrics_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT GPUUsage(SWIGTYPE_p_double data) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUMetrics_GPUUsage(swigCPtr, SWIGTYPE_p_double.getCPtr(data));
  }

  public virtual ADLX_RESULT GPUClockSpeed(SWIGTYPE_p_int data) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUMetrics_GPUClockSpeed(swigCPtr, SWIGTYPE_p_int.getCPtr(data));
  }

  public virtual ADLX_RESULT GPUTemperature(SWIGTYPE_p_double data) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUMetrics_GPUTemperature(swigCPtr, SWIGTYPE_p_double.getCPtr(data));
  }

  public virtual ADLX_RESULT GPUPower(SWIGTYPE_p_double data) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUMetrics_GPUPower(swigCPtr, SWIGTYPE_p_double.getCPtr(data));
  }

  public virtual ADLX_RESULT GPUVRAM(SWIGTYPE_p_int data) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXGPUMetrics_GPUVRAM(swigCPtr, SWIGTYPE_p_int.getCPtr(data));
  }
}

public class IADLXAllMetrics : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLXAllMetrics(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLXAllMetrics_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXAllMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXAllMetrics(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLXAllMetrics_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }
}

public class IADLX3DAntiLag : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DAntiLag(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DAntiLag_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DAntiLag obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DAntiLag(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DAntiLag_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiLag_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiLag_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DAntiLag_SetEnabled(swigCPtr, enable);
  }
}

public class IADLX3DBoost : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DBoost(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DBoost_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DBoost obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DBoost(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DBoost_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DBoost_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DBoost_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DBoost_SetEnabled(swigCPtr, enable);
  }
}

public class IADLX3DRadeonSuperResolution : IADLXInterface {
  private HandleRef swigCPtr;

  internal IADLX3DRadeonSuperResolution(IntPtr cPtr, bool cMemoryOwn) : base(ADLXPINVOKE.IADLX3DRadeonSuperResolution_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLX3DRadeonSuperResolution obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  protected override void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLX3DRadeonSuperResolution(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      base.Dispose(disposing);
    }
  }

  public static SWIGTYPE_p_wchar_t IID() {
    IntPtr cPtr = ADLXPINVOKE.IADLX3DRadeonSuperResolution_IID();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_wchar_t(cPtr, false);
  }

  public virtual ADLX_RESULT IsSupported(SWIGTYPE_p_bool supported) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DRadeonSuperResolution_IsSupported(swigCPtr, SWIGTYPE_p_bool.getCPtr(supported));
  }

  public virtual ADLX_RESULT IsEnabled(SWIGTYPE_p_bool isEnabled) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DRadeonSuperResolution_IsEnabled(swigCPtr, SWIGTYPE_p_bool.getCPtr(isEnabled));
  }

  public virtual ADLX_RESULT SetEnabled(bool enable) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DRadeonSuperResolution_SetEnabled(swigCPtr, enable);
  }

  public virtual ADLX_RESULT GetSharpness(SWIGTYPE_p_int currentSharpness) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DRadeonSuperResolution_GetSharpness(swigCPtr, SWIGTYPE_p_int.getCPtr(currentSharpness));
  }

  public virtual ADLX_RESULT SetSharpness(int sharpness) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLX3DRadeonSuperResolution_SetSharpness(swigCPtr, sharpness);
  }
}
