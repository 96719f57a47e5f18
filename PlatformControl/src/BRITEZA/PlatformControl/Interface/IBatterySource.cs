namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// Battery readings; null when there is no battery or no reading.
    /// </summary>
    public interface IBatterySource
    {
        double? TryGetBatteryCap();
        double? TryGetDischargeRateW();
    }
}
