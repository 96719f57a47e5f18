/*
 * Adapts an ADLX image-sharpening interface to IADLXSwitchableFeature and adds reading and writing
 * a sharpness value. Each call maps its ADLX_RESULT to a bool, or to -1 when a sharpness read
 * fails.
 */
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Hardware.GPU.AMDFeatures
{
    public class ImageSharpeningFeature : IADLXSwitchableFeature
    {
        private readonly IADLX3DImageSharpening _feature;

        public ImageSharpeningFeature(IADLX3DImageSharpening feature)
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
            PlatformLog.Log($"[ImageSharpeningFeature] - SetEnabled - enabled:{enabled} {result} IsEnabled:{IsEnabled()}");
            return result == ADLX_RESULT.ADLX_OK;
        }

        public int GetSharpness()
        {
             var sharpnessPtr = ADLX.new_intP();
             ADLX_RESULT result = _feature.GetSharpness(sharpnessPtr);
             // On a failed read the method returns -1, so callers must tell that value apart from
             // a real sharpness.
             if (result == ADLX_RESULT.ADLX_OK)
             {
                 return ADLX.intP_value(sharpnessPtr);
             }
             return -1;
        }

        public bool SetSharpness(int sharpness)
        {
            // The value goes straight to ADLX with no range check here. The result is true only on
            // ADLX_OK.
            return _feature.SetSharpness(sharpness) == ADLX_RESULT.ADLX_OK;
        }
    }
}
