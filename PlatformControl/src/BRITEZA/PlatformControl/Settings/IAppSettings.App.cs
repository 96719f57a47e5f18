using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Lossless;
using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Settings;

/// <summary>The settings the app adds to the library's own, and the runtime layer it publishes for the widget.</summary>
public partial interface IAppSettings
{
    /// <summary>Per-game overrides are in force (otherwise every game runs the global values).</summary>
    bool PerGameEnabled { get; set; }
    /// <summary>The pad's Guide button opens ObdaVel instead of the Xbox overlay.</summary>
    bool RemapGuideButton { get; set; }
    /// <summary>On a library tile, A launches the game (otherwise A opens its page).</summary>
    bool TileAButtonLaunchesGame { get; set; }

    bool EnabledLossless { get; set; }
    LosslessScalingSettings LosslessScaling { get; set; }

    // Runtime layer: written through ProfileRuntime.MutateRuntime, read by the widget.
    IConfigWizardWidget configWizard { get; set; }
    RuntimeGameData gameData { get; set; }
    LosslessView LosslessView { get; set; }
}
