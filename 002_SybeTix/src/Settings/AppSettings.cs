namespace SybeTix.Settings;

/// <summary>
/// The user's settings as stored in settings.json. A key missing from the file keeps the default
/// given here. SettingRowCtrl finds properties by name (case-sensitive), so names are the keys.
/// </summary>
public class AppSettings
{
    /// <summary>Play the boot video at startup; set by the onboarding toggle.</summary>
    public bool PlayIntroVideo { get; set; } = true;

    /// <summary>Language code for LocalizationManager.SetCulture; "windows" follows the OS.</summary>
    public string Language { get; set; } = "windows";

    // Accent: dynamic last-game color, then CustomAccentHex, then the theme palette.
    public bool DynamicAccentEnabled { get; set; }
    public string DynamicAccentHex { get; set; } = "";
    public string CustomAccentHex { get; set; } = "";
    public bool EnableAccentGlow { get; set; } = true;

    /// <summary>The OEM Game Bar widget stands in for Pulse; cleared by --restore-oem-widget.</summary>
    public bool PulseIsOemGameBarWidget { get; set; }

    /// <summary>Last explicit choices in the install target pickers; only hints.</summary>
    public string LastSteamInstallLibrary { get; set; }
    public string LastXboxInstallVolume { get; set; }
}
