using System.Reflection;
using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings.Profiles;

/// <summary>
/// The app's side of the profile in force. Above the global settings sit, weakest first, the
/// running game's override, the applied smart profile (ProfileLayer) and the user's own changes
/// on top of that profile (UserDeviationLayer); a layer's non-null value wins over every layer
/// below it.
/// </summary>
public static partial class ProfileRuntime
{
    private static readonly object _mutateGate = new();
    private static readonly PropertyInfo[] _overrideProps = typeof(GameOverrides).GetProperties()
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();

    /// <summary>The running game's id; null while no game runs.</summary>
    public static string? ActiveGameId { get; set; }

    /// <summary>The smart profile applied to the running game; null when none is.</summary>
    public static GameOverrides? ProfileLayer { get; set; }

    /// <summary>What the user changed over the applied profile; null when nothing.</summary>
    public static GameOverrides? UserDeviationLayer { get; set; }

    /// <summary>
    /// Changes a setting: the global action runs on the global settings, and the per-game action
    /// on the running game's override when there is one; then the settings are saved.
    /// </summary>
    public static void Mutate(Action<IAppSettings> global, Action<GameOverrides> perGame)
    {
        lock (_mutateGate)
        {
            global(Global);
            if (CurrentOverride is { } ov) perGame(ov);
        }
        ZDAppSettings.Save();
    }

    /// <summary>
    /// Changes the runtime layer the widget reads (config wizard step, game data, Lossless view);
    /// save: true also writes the settings out.
    /// </summary>
    public static void MutateRuntime(Action<IAppSettings> mutate, bool? save = null)
    {
        lock (_mutateGate) mutate(Global);
        if (save == true) ZDAppSettings.Save();
    }

    /// <summary>The layers above the global settings folded into one override; null when none is set.</summary>
    internal static GameOverrides? Layered
    {
        get
        {
            GameOverrides?[] strongestFirst = { UserDeviationLayer, ProfileLayer, CurrentOverride };
            if (strongestFirst.All(l => l is null)) return null;
            var folded = new GameOverrides();
            foreach (var prop in _overrideProps)
                prop.SetValue(folded, strongestFirst.Select(l => l is null ? null : prop.GetValue(l)).FirstOrDefault(v => v != null));
            return folded;
        }
    }
}
