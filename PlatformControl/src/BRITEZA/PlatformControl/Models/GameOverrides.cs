/*
 * Holds an optional set of settings: a power mode and value, frame-rate targets and limits,
 * refresh rate, resolution, overlay choice, feature toggles and a nested LosslessScalingSettings.
 */
namespace BRITEZA.PlatformControl.Models;

/// <summary>
/// Every property is nullable, so any subset can be filled. As a record, it compares equal to
/// another instance when all property values are equal.
/// </summary>
public record GameOverrides
{
    public string? TDPMode { get; set; }
    public int? TDPVal { get; set; }
    public int? SelectedFPSTarget { get; set; }
    public int? SelectedFPSLimit { get; set; }
    public int? SelectedRefreshRate { get; set; }
    public string? SelectedResolution { get; set; }
    public bool? FrameLimitEqRefreshRate { get; set; }
    public string? PerformanceOverlay { get; set; }
    public bool? EnabledAFMF { get; set; }
    public bool? EnabledRSR { get; set; }
    public bool? EnabledImageSharpening { get; set; }
    public bool? EnabledAntiLag { get; set; }
    public bool? EnabledBoost { get; set; }
    public bool? EnabledLossless { get; set; }
    public LosslessScalingSettings? LosslessScaling { get; set; }
}
