using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings;

public static class SettingsResolver
{
    /// <summary>
    /// Each field takes the override only when it is non-null, so a null override field, or a null
    /// ov, falls back to the global value. An override can never force a value to null.
    /// </summary>
    public static EffectiveSettings Resolve(IAppSettings global, GameOverrides? ov) => new(
        TDPMode: ov?.TDPMode ?? global.TDPMode,
        TDPVal: ov?.TDPVal ?? global.TDPVal,
        FPSTarget: ov?.SelectedFPSTarget ?? global.SelectedFPSTarget,
        FPSLimit: ov?.SelectedFPSLimit ?? global.SelectedFPSLimit,
        RefreshRate: ov?.SelectedRefreshRate ?? global.SelectedRefreshRate,
        Resolution: ov?.SelectedResolution ?? global.SelectedResolution,
        FrameLimitEqRefreshRate: ov?.FrameLimitEqRefreshRate ?? global.FrameLimitEqRefreshRate,
        PerformanceOverlay: ov?.PerformanceOverlay ?? global.PerformanceOverlay,
        AFMF: ov?.EnabledAFMF ?? global.EnabledAFMF,
        RSR: ov?.EnabledRSR ?? global.EnabledRSR,
        ImageSharpening: ov?.EnabledImageSharpening ?? global.EnabledImageSharpening,
        AntiLag: ov?.EnabledAntiLag ?? global.EnabledAntiLag,
        Boost: ov?.EnabledBoost ?? global.EnabledBoost
    );
}
