/*
 * Adapts an ADLX anti-lag interface to IADLXSwitchableFeature. Each call's ADLX_RESULT and out
 * value are mapped to a bool, and every SetEnabled is logged.
 */
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Hardware.GPU.AMDFeatures
{
    public class AntiLagFeature : IADLXSwitchableFeature
    {
        private readonly IADLX3DAntiLag _feature;

        public AntiLagFeature(IADLX3DAntiLag feature)
        {
            _feature = feature;
        }

        public bool IsSupported()
        {
            var isSupportedPtr = ADLX.new_boolP();
            ADLX_RESULT result = _feature.IsSupported(isSupportedPtr);
            // False when the call fails or reports no support. The out value is read only after
            // ADLX_OK.
            return result == ADLX_RESULT.ADLX_OK && ADLX.boolP_value(isSupportedPtr);
        }

        public bool IsEnabled()
        {
            var isEnabledPtr = ADLX.new_boolP();
            ADLX_RESULT result = _feature.IsEnabled(isEnabledPtr);
            // Reads the native bool only on ADLX_OK and frees it before returning, so a failed
            // call counts as disabled.
            bool isEnabled = result == ADLX_RESULT.ADLX_OK && ADLX.boolP_value(isEnabledPtr);
            ADLX.delete_boolP(isEnabledPtr);
            return isEnabled;
        }

        public bool SetEnabled(bool enabled)
        {
            ADLX_RESULT result = _feature.SetEnabled(enabled);
            // The log line calls IsEnabled, so each SetEnabled makes a second ADLX query to record
            // the state after the change.
            PlatformLog.Log($"[AntiLagFeature] - SetEnabled - enabled:{enabled} {result} IsEnabled:{IsEnabled()}");
            return result == ADLX_RESULT.ADLX_OK;
        }
    }
}
