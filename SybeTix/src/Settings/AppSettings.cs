using System.Text.Json.Serialization;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Lossless;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings;

namespace SybeTix.Settings;

/// <summary>
/// The user's settings as stored in settings.json. A key missing from the file keeps the default
/// given here. SettingRowCtrl finds properties by name (case-sensitive), so names are the keys.
/// </summary>
public class AppSettings : IAppSettings
{
    // ---- IAppSettings: the global profile PlatformControl reads (ProfileRuntime.Global) ----
    public bool ControlTDP { get; set; }
    /// <summary>"silent", "balanced", "performance", "autopilot" or "custom" (PerformanceManager).</summary>
    public string TDPMode { get; set; } = "balanced";
    /// <summary>Watts, used by the "custom" mode.</summary>
    public int TDPVal { get; set; } = 15;
    public int SelectedFPSTarget { get; set; } = 60;
    public int SelectedFPSLimit { get; set; }
    public int SelectedRefreshRate { get; set; }
    public string SelectedResolution { get; set; } = "";
    public bool FrameLimitEqRefreshRate { get; set; }
    public string PerformanceOverlay { get; set; } = "off";
    public bool EnabledAFMF { get; set; }
    public bool EnabledRSR { get; set; }
    public bool EnabledImageSharpening { get; set; }
    public bool EnabledAntiLag { get; set; }
    public bool EnabledBoost { get; set; }

    // What is in force right now; runtime state, not saved.
    [JsonIgnore] public int CurrentFPSTarget { get; set; }
    [JsonIgnore] public int CurrentRefreshRate { get; set; }

    public bool PerGameEnabled { get; set; }
    public bool RemapGuideButton { get; set; }
    public bool TileAButtonLaunchesGame { get; set; }
    public bool EnabledLossless { get; set; }
    public LosslessScalingSettings LosslessScaling { get; set; }

    // Runtime layer published for the widget (ProfileRuntime.MutateRuntime); not saved.
    [JsonIgnore] public IConfigWizardWidget configWizard { get; set; }
    [JsonIgnore] public RuntimeGameData gameData { get; set; }
    [JsonIgnore] public LosslessView LosslessView { get; set; }

    // ---- App settings ----

    /// <summary>Play the boot video at startup; set by the onboarding toggle.</summary>
    public bool PlayIntroVideo { get; set; } = true;

    /// <summary>Language code for LocalizationManager.SetCulture; "windows" follows the OS.</summary>
    public string Language { get; set; } = "windows";

    // Accent: dynamic last-game color, then CustomAccentHex, then the theme palette.
    public bool DynamicAccentEnabled { get; set; }
    public string DynamicAccentHex { get; set; } = "";
    public string CustomAccentHex { get; set; } = "";
    public bool EnableAccentGlow { get; set; } = true;

    /// <summary>Id of the theme in ThemeManager.Themes ("dark" or "light").</summary>
    public string Theme { get; set; } = "dark";
    /// <summary>BackgroundLibrary selection: "dynamic" (the game's art), a managed file name or a path.</summary>
    public string Background { get; set; } = "dynamic";
    /// <summary>BootVideoLibrary selection: empty (the built-in video), a managed file name, "random" or a folder.</summary>
    public string BootVideo { get; set; } = "";

    /// <summary>The OEM Game Bar widget stands in for Pulse; cleared by --restore-oem-widget.</summary>
    public bool PulseIsOemGameBarWidget { get; set; }

    /// <summary>Last explicit choices in the install target pickers; only hints.</summary>
    public string LastSteamInstallLibrary { get; set; }
    public string LastXboxInstallVolume { get; set; }
}
