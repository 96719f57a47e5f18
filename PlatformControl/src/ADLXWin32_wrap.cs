// ADLXWin32_wrap.cs is automatically generated - do not alter.

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Wraps one raw native address as an opaque handle with no public members; the address goes in
/// through the internal constructor and comes back out only through the internal static helpers
/// getCPtr and swigRelease.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DBoost {
  /// <summary>
  /// Pairs the native address with this wrapper object. While a HandleRef is being passed to a
  /// P/Invoke call, the marshaler keeps the wrapper reachable, so the garbage collector cannot
  /// collect it mid-call. No finalizer or Dispose is defined, so dropping the wrapper never frees
  /// the address.
  /// </summary>
  private HandleRef swigCPtr;

  /// <summary>
  /// Stores cPtr as given, including IntPtr.Zero, with no validation. Because this constructor is
  /// internal, only code in this assembly can create an instance from an address.
  /// </summary>
  internal SWIGTYPE_p_p_adlx__IADLX3DBoost(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Leaves the handle at IntPtr.Zero with a null wrapper. Because swigCPtr is private, a subclass
  /// built this way cannot later set it, so getCPtr always reads it back as a null native pointer.
  /// </summary>
  protected SWIGTYPE_p_p_adlx__IADLX3DBoost() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// Maps a null reference to a zero HandleRef instead of throwing, so null from C# reaches native
  /// code as a null pointer. Otherwise it returns the stored handle: an instance built from address
  /// 0x1000 yields HandleRef(instance, 0x1000).
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DBoost obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Returns exactly what getCPtr would and leaves swigCPtr untouched, so the instance still holds
  /// the same address afterwards and a later getCPtr returns it again.
  /// </summary>
  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DBoost obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Has the same opaque-handle shape as the type above: the address lives only in the private
/// HandleRef and is reachable only through the internal static helpers.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DChill {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DChill(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DChill() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// A null argument yields IntPtr.Zero with no wrapper attached, so the marshaler has no object to
  /// keep alive for that call.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DChill obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DChill obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Holds one native address and no other state. Two instances built from the same IntPtr are still
/// distinct objects, because no equality override is defined.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync {
  private HandleRef swigCPtr;

  /// <summary>
  /// The HandleRef stores this instance as its wrapper, which ties how long the address is kept
  /// alive during marshaling to this C# object rather than to a copy of the IntPtr.
  /// </summary>
  internal SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DEnhancedSync obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Has no public constructor that takes an address, so code outside this assembly can get a
/// non-zero instance only from code inside it.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Reads the field without clearing it, so two calls on the same instance return the same handle.
  /// </summary>
  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DFrameRateTargetControl obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Another single-field handle type. Nothing here dereferences the address, so its meaning depends
/// entirely on the native functions it is passed to.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DImageSharpening {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DImageSharpening(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DImageSharpening() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DImageSharpening obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Carries a native address without reading or checking it. Through getCPtr, a zero address and a
/// null reference both reach native code as IntPtr.Zero.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DMorphologicalAntiAliasing obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Because swigCPtr is private and assigned only in the constructors, the address an instance holds
/// is fixed for its whole life.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// This is a static method rather than an instance method, so a null reference is handled without
  /// a NullReferenceException.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DRadeonSuperResolution obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Follows the same pattern: the constructor records the address, getCPtr and swigRelease read it
/// back, and no member changes it afterwards.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// For a null obj this returns HandleRef(null, IntPtr.Zero). For an instance built from
  /// IntPtr.Zero it returns HandleRef(obj, IntPtr.Zero), which marshals to the same null pointer
  /// but still keeps obj reachable during the call.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DResetShaderCache obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Wraps a single address with no finalizer, so when the garbage collector reclaims an instance
/// nothing happens on the native side.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DSettingsChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Its only state is the HandleRef, and it adds no methods beyond the shared constructors and
/// accessor pair.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DSettingsServices {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DSettingsServices(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DSettingsServices() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Is a separate C# type from the one above even though its layout is identical, so the compiler
/// rejects passing one where the other is expected.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DSettingsServices1 {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DSettingsServices1(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DSettingsServices1() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// Returns the HandleRef struct by value, so changing the returned copy has no effect on the
  /// field stored in the instance.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices1 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DSettingsServices1 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The internal constructor accepts any IntPtr, so callers must supply an address that is valid for
/// the native functions that will receive it.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DTessellation {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DTessellation(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DTessellation() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DTessellation obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DTessellation obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The field is written only during construction and only read afterwards, so no member here
/// changes state after an instance is created.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Returns the stored handle unchanged, and for a null argument returns a zero handle, the same
  /// result getCPtr gives.
  /// </summary>
  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLX3DWaitForVerticalRefresh obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Gives no public way to read the raw IntPtr; internal callers receive only HandleRef values.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXAllMetrics {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXAllMetrics(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXAllMetrics() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXAllMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXAllMetrics obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Has the same structure but is kept as its own type, so a signature that takes it cannot be given
/// a handle of a different wrapper type.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXAllMetricsList {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXAllMetricsList(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXAllMetricsList() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// The ternary returns the zero handle before any member of obj is touched, which is what makes
  /// this accessor accept null.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXAllMetricsList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXAllMetricsList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

public class SWIGTYPE_p_p_adlx__IADLXDesktop {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDesktop(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDesktop() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDesktop obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDesktop obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The class is not sealed and has a protected constructor, so code in other assemblies can derive
/// from it, but those subclasses always carry a zero address.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDesktopServices {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDesktopServices(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDesktopServices() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDesktopServices obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDesktopServices obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The HandleRef's wrapper is this object, so the object stays reachable for as long as a native
/// call that received its handle is running.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplay {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplay(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplay() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplay obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplay obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Constructing an instance makes no native call and allocates only the managed object.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplay3DLUT {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplay3DLUT(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplay3DLUT() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplay3DLUT obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplay3DLUT obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The address passes through unchanged, with no offset, alignment or size check applied.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayChangedHandling {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayChangedHandling(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayChangedHandling() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Reads the handle but never resets it, so the instance can still be used with getCPtr after
  /// this returns.
  /// </summary>
  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayChangedHandling obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Overrides neither Equals nor GetHashCode, so both use the reference identity inherited from
/// object.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayColorDepth {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayColorDepth(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayColorDepth() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayColorDepth obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayColorDepth obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The address may be IntPtr.Zero, and nothing outside this assembly can test for that, because no
/// public member exposes the raw value.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayCustomColor {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayCustomColor(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayCustomColor() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayCustomColor obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayCustomColor obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Any number of instances may wrap the same address, since the constructor neither tracks nor
/// deduplicates addresses.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayCustomResolution {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayCustomResolution(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayCustomResolution() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayCustomResolution obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayCustomResolution obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// The constructor places cPtr straight into a new HandleRef, with no intermediate state.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayFreeSync {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayFreeSync(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayFreeSync() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayFreeSync obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayFreeSync obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Defines no comparison of its own, so checking whether two instances hold the same address means
/// comparing their getCPtr(...).Handle values.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayGamma {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayGamma(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayGamma() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayGamma obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayGamma obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

/// <summary>
/// Has the same shape as every type above: the constructor stores the address, getCPtr and
/// swigRelease read it, and a null reference maps to IntPtr.Zero.
/// </summary>
public class SWIGTYPE_p_p_adlx__IADLXDisplayGamut {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_p_adlx__IADLXDisplayGamut(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_p_adlx__IADLXDisplayGamut() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// An instance made from address 0x2000 yields a HandleRef whose Handle is 0x2000 and whose
  /// Wrapper is that instance.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_p_adlx__IADLXDisplayGamut obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(SWIGTYPE_p_p_adlx__IADLXDisplayGamut obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
