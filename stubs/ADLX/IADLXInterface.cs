// Stand-in for the ADLX binding's root classes that are not in the tree (IADLXInterface, the base
// of the interface wrappers; IADLXSystem; ADLXHelper), in the SWIG style of the wrapper files.
// Compiled into PlatformControl. The calls go to ADLXPINVOKE, which holds the simulated GPU.

using System;
using System.Runtime.InteropServices;

public class IADLXInterface : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IADLXInterface(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXInterface obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~IADLXInterface() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_IADLXInterface(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Writes the interface named by interfaceId (an IID() string) into ppInterface.
  /// </summary>
  public virtual ADLX_RESULT QueryInterface(SWIGTYPE_p_wchar_t interfaceId, SWIGTYPE_p_p_void ppInterface) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXInterface_QueryInterface(swigCPtr, SWIGTYPE_p_wchar_t.getCPtr(interfaceId), SWIGTYPE_p_p_void.getCPtr(ppInterface));
  }
}

public class IADLXSystem : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IADLXSystem(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IADLXSystem obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Only clears the handle. Unlike the other wrappers here, and unlike the usual SWIG-generated
  /// class, this stub has no finalizer and no Dispose(bool), and it never calls a native delete.
  /// Disposing therefore releases nothing in ADLXPINVOKE, whatever swigCMemOwn holds.
  /// </summary>
  public void Dispose() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
    GC.SuppressFinalize(this);
  }

  public virtual ADLX_RESULT GetGPUs(SWIGTYPE_p_p_adlx__IADLXGPUList ppGPUs) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXSystem_GetGPUs(swigCPtr, SWIGTYPE_p_p_adlx__IADLXGPUList.getCPtr(ppGPUs));
  }

  public virtual ADLX_RESULT Get3DSettingsServices(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices pp3DSettingsServices) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXSystem_Get3DSettingsServices(swigCPtr, SWIGTYPE_p_p_adlx__IADLX3DSettingsServices.getCPtr(pp3DSettingsServices));
  }

  public virtual ADLX_RESULT GetPerformanceMonitoringServices(SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices ppPerformanceMonitoringServices) {
    return (ADLX_RESULT)ADLXPINVOKE.IADLXSystem_GetPerformanceMonitoringServices(swigCPtr, SWIGTYPE_p_p_adlx__IADLXPerformanceMonitoringServices.getCPtr(ppPerformanceMonitoringServices));
  }
}

public class ADLXHelper : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ADLXHelper(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  public ADLXHelper() : this(ADLXPINVOKE.new_ADLXHelper(), true) {
  }

  ~ADLXHelper() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ADLXPINVOKE.delete_ADLXHelper(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public virtual ADLX_RESULT Initialize() {
    return (ADLX_RESULT)ADLXPINVOKE.ADLXHelper_Initialize(swigCPtr);
  }

  public virtual ADLX_RESULT Terminate() {
    return (ADLX_RESULT)ADLXPINVOKE.ADLXHelper_Terminate(swigCPtr);
  }

  public virtual IADLXSystem GetSystemServices() {
    IntPtr cPtr = ADLXPINVOKE.ADLXHelper_GetSystemServices(swigCPtr);
    return (cPtr == IntPtr.Zero) ? null : new IADLXSystem(cPtr, false);
  }
}
