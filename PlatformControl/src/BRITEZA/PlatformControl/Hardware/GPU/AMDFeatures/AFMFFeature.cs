/*
 * Adapts an ADLX AFMF interface to IADLXSwitchableFeature. Each method makes one call on the
 * wrapped interface and turns its ADLX_RESULT, plus any out value, into a bool.
 */
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Hardware.GPU.AMDFeatures
{
    public class AFMFFeature : IADLXSwitchableFeature
    {
        private readonly IADLX3DAMDFluidMotionFrames _feature;

        public AFMFFeature(IADLX3DAMDFluidMotionFrames feature)
        {
            _feature = feature;
        }

        public bool IsSupported()
        {
            var isSupportedPtr = ADLX.new_boolP();
            ADLX_RESULT result = _feature.IsSupported(isSupportedPtr);
            // The out value is read before the result is checked, and both are logged. A failed
            // call still returns false because of the result test below.
            bool supported = ADLX.boolP_value(isSupportedPtr);
            PlatformLog.Log($"[AFMFFeature] - AFMF Supported: {supported} result:{result}");
            return result == ADLX_RESULT.ADLX_OK && supported;
        }

        public bool IsEnabled()
        {
            var isEnabledPtr = ADLX.new_boolP();
            ADLX_RESULT result = _feature.IsEnabled(isEnabledPtr);
            // Short-circuit && reads the native bool only after ADLX_OK, so a failed call counts
            // as disabled. The pointer is freed before returning.
            bool isEnabled = result == ADLX_RESULT.ADLX_OK && ADLX.boolP_value(isEnabledPtr);
            ADLX.delete_boolP(isEnabledPtr);
            return isEnabled;
        }

        public bool SetEnabled(bool enabled)
        {
            // True only when ADLX reports ADLX_OK; the new state is not read back here.
            ADLX_RESULT result = _feature.SetEnabled(enabled);
            return result == ADLX_RESULT.ADLX_OK;
        }
    }
}
