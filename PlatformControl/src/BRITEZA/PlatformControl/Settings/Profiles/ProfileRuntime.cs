using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings.Profiles;

/// <summary>
/// The profile in force: the global settings, the running game's override on top of them, and
/// the effective values resolved from both.
/// </summary>
public static partial class ProfileRuntime
{
    /// <summary>
    /// The global settings object the app registered with ZDAppSettings; null while none is
    /// registered (the app's callers read it with ?.).
    /// </summary>
    public static IAppSettings Global
    {
        get
        {
            try { return ZDAppSettings.Settings; }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// The running game's override; null leaves every value to the global settings.
    /// </summary>
    public static GameOverrides? CurrentOverride { get; set; }

    /// <summary>
    /// Resolved on every read, so a change to Global or CurrentOverride shows at once; null while
    /// no global settings are registered.
    /// </summary>
    public static EffectiveSettings Effective => Global is { } g ? SettingsResolver.Resolve(g, Layered) : null;
}
