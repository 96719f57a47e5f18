/*
 * Adapts an ADLX RSR interface to IADLXSwitchableFeature2, whose support probe returns a
 * FeatureProbeState instead of a bool. IsSupported retries a failing call under a lock. The other
 * methods each make one ADLX call and free any native pointer in a finally block.
 */
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Hardware.GPU.AMDFeatures
{
    public class RSRFeature : IADLXSwitchableFeature2
    {
        private readonly IADLX3DRadeonSuperResolution _feature;
        /// <summary>
        /// Serialises IsSupported probes so two threads never run the retry loop at once. The other
        /// methods do not take this lock.
        /// </summary>
        private readonly object _lock = new object();

        public RSRFeature(IADLX3DRadeonSuperResolution feature)
        {
            _feature = feature;
        }

        /// <summary>
        /// With the default of 2, the call is tried at most three times (attempts 0, 1 and 2). It
        /// sleeps 180 ms after each of the first two failures, so a full failure waits about 360 ms
        /// before returning Error.
        /// </summary>
        public FeatureProbeState IsSupported(int _retries = 2)
        {
            lock (_lock)
            {
                // A null interface returns NotAvailable at once, with no ADLX call.
                if (_feature == null) return FeatureProbeState.NotAvailable;

                for (int attempt = 0; attempt <= _retries; attempt++)
                {
                    var isSupportedPtr = ADLX.new_boolP();
                    try
                    {
                        ADLX_RESULT result = _feature.IsSupported(isSupportedPtr);
                        PlatformLog.Log($"[RSRFeature] - RSR Supported: try:{attempt} result:{result}");
                        // Only a non-OK result leads to a retry. Once ADLX answers OK, the outcome
                        // is final: AvailableNow when supported and BlockedByState when not.
                        if (result == ADLX_RESULT.ADLX_OK)
                        {
                            bool supported = ADLX.boolP_value(isSupportedPtr);
                            PlatformLog.Log($"[RSRFeature] - RSR Supported: try:{attempt} result:{result} supported:{supported}");
                            if (supported)
                                return FeatureProbeState.AvailableNow;
                            return FeatureProbeState.BlockedByState;
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the early returns above, so each attempt
                        // frees its own pointer.
                        ADLX.delete_boolP(isSupportedPtr);
                    }

                    // No sleep follows the last attempt.
                    if (attempt < _retries)
                        System.Threading.Thread.Sleep(180);
                }

                // Reached only when every attempt returned a non-OK result.
                return FeatureProbeState.Error;
            }
        }

        public bool IsEnabled()
        {
            var isEnabledPtr = ADLX.new_boolP();
            try
            {
                ADLX_RESULT result = _feature.IsEnabled(isEnabledPtr);
                return result == ADLX_RESULT.ADLX_OK && ADLX.boolP_value(isEnabledPtr);
            }
            finally { ADLX.delete_boolP(isEnabledPtr); }
        }

        public int GetSharpness()
        {
            var intPtr = ADLX.new_intP();
            try
            {
                ADLX_RESULT result = _feature.GetSharpness(intPtr);
                // A failed read returns -1, the same convention as
                // ImageSharpeningFeature.GetSharpness.
                return result == ADLX_RESULT.ADLX_OK ? ADLX.intP_value(intPtr) : -1;
            }
            finally { ADLX.delete_intP(intPtr); }
        }

        /// <summary>
        /// Neither setter takes _lock or reads the state back; each returns true only on ADLX_OK.
        /// </summary>
        public bool SetEnabled(bool enabled) => _feature.SetEnabled(enabled) == ADLX_RESULT.ADLX_OK;
        public bool SetSharpness(int sharpness) => _feature.SetSharpness(sharpness) == ADLX_RESULT.ADLX_OK;
    }
}
