/*
 * Merges the global app settings with optional per-game overrides into a single EffectiveSettings
 * record, taking each override value when it is non-null and the global value otherwise.
 */
using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings;

public static class SettingsResolver
{
    /// <summary>
    /// Each field is resolved on its own, so a partial override mixes sources. For example, an
    /// override with only TDPVal set yields that TDPVal together with the global TDPMode. A null ov
    /// makes every field come from global.
    /// </summary>
    public static EffectiveSettings Resolve(IAppSettings global, GameOverrides? ov) => new(
        TDPMode: ov?.TDPMode ?? global.TDPMode,
        TDPVal: ov?.TDPVal ?? global.TDPVal,
        SelectedFPSTarget: ov?.SelectedFPSTarget ?? global.SelectedFPSTarget,
        SelectedFPSLimit: ov?.SelectedFPSLimit ?? global.SelectedFPSLimit,
        SelectedRefreshRate: ov?.SelectedRefreshRate ?? global.SelectedRefreshRate,
        SelectedResolution: ov?.SelectedResolution ?? global.SelectedResolution,
        FrameLimitEqRefreshRate: ov?.FrameLimitEqRefreshRate ?? global.FrameLimitEqRefreshRate,
        PerformanceOverlay: ov?.PerformanceOverlay ?? global.PerformanceOverlay,
        EnabledAFMF: ov?.EnabledAFMF ?? global.EnabledAFMF,
        EnabledRSR: ov?.EnabledRSR ?? global.EnabledRSR,
        EnabledImageSharpening: ov?.EnabledImageSharpening ?? global.EnabledImageSharpening,
        EnabledAntiLag: ov?.EnabledAntiLag ?? global.EnabledAntiLag,
        EnabledBoost: ov?.EnabledBoost ?? global.EnabledBoost,
        EnabledLossless: ov?.EnabledLossless ?? global.EnabledLossless,
        LosslessScaling: ov?.LosslessScaling ?? global.LosslessScaling
    );
}
