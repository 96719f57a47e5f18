using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings.Profiles;

/// <summary>
/// The profile in force: the global settings, the running game's override on top of them, and
/// the effective values resolved from both.
/// </summary>
public static partial class ProfileRuntime
{
    /// <summary>
    /// The global settings object the app registered with ZDAppSettings.
    /// </summary>
    public static IAppSettings Global => ZDAppSettings.Settings;

    /// <summary>
    /// The running game's override; null leaves every value to the global settings.
    /// </summary>
    public static GameOverrides? CurrentOverride { get; set; }

    /// <summary>
    /// Resolved on every read, so a change to Global or CurrentOverride shows at once.
    /// </summary>
    public static EffectiveSettings Effective => SettingsResolver.Resolve(Global, Layered);
}
