/*
 * Immutable record grouping TDP mode and value, frame targets, display choices and feature
 * toggles. The two Lossless Scaling members are optional and default to off and null.
 */
namespace BRITEZA.PlatformControl.Models;

public record EffectiveSettings(
    // TDP
    string TDPMode,
    int TDPVal,

    // Frames
    int SelectedFPSTarget,
    int SelectedFPSLimit,

    // Display
    int SelectedRefreshRate,
    string SelectedResolution,

    bool FrameLimitEqRefreshRate,
    string PerformanceOverlay,

    // Upscale / Features
    bool EnabledAFMF,
    bool EnabledRSR,
    bool EnabledImageSharpening,
    bool EnabledAntiLag,
    bool EnabledBoost,

    // Lossless Scaling
    bool EnabledLossless = false,
    LosslessScalingSettings? LosslessScaling = null
);
