namespace BRITEZA.PlatformControl.Settings;

/// <summary>
/// The app's global settings as the library reads and writes them (ZDAppSettings.Settings,
/// ProfileRuntime.Global). The profile values carry the names of GameOverrides, which layers over
/// them; the Current* values are what is in force right now.
/// </summary>
public partial interface IAppSettings
{
    // TDP
    bool ControlTDP { get; set; }
    string TDPMode { get; set; }
    int TDPVal { get; set; }

    // Frames
    int SelectedFPSTarget { get; set; }
    int SelectedFPSLimit { get; set; }

    // Display
    int SelectedRefreshRate { get; set; }
    string SelectedResolution { get; set; }

    bool FrameLimitEqRefreshRate { get; set; }
    string PerformanceOverlay { get; set; }

    // Upscale / Features
    bool EnabledAFMF { get; set; }
    bool EnabledRSR { get; set; }
    bool EnabledImageSharpening { get; set; }
    bool EnabledAntiLag { get; set; }
    bool EnabledBoost { get; set; }

    // Runtime
    int CurrentFPSTarget { get; set; }
    int CurrentRefreshRate { get; set; }
}
