namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// An ADLX feature that can be probed, read and switched on or off (the AMDFeatures adapters).
    /// </summary>
    public interface IADLXSwitchableFeature
    {
        bool IsSupported();
        bool IsEnabled();
        bool SetEnabled(bool enabled);
    }

    /// <summary>
    /// Like IADLXSwitchableFeature, but the probe retries and tells why a feature is not available.
    /// </summary>
    public interface IADLXSwitchableFeature2
    {
        FeatureProbeState IsSupported(int retries = 2);
        bool IsEnabled();
        bool SetEnabled(bool enabled);
    }

    /// <summary>
    /// Result of probing a feature: not there at all, usable now, there but blocked by the current
    /// state (e.g. another feature on), or the driver kept failing.
    /// </summary>
    public enum FeatureProbeState
    {
        NotAvailable,
        AvailableNow,
        BlockedByState,
        Error
    }
}
