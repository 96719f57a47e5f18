namespace BRITEZA.PlatformControl.Models;

/// <summary>The running game's live state in the runtime layer, as the widget reads it.</summary>
public class RuntimeGameData
{
    /// <summary>The game's smart-profile config file is known and ready to apply.</summary>
    public bool SmartProfilesReady { get; set; }
    /// <summary>The config file's expanded path ("" when none).</summary>
    public string SmartProfilesPath { get; set; } = "";
}
