namespace BRITEZA.PlatformControl.Models;

public enum LosslessScalingTypeValue { Off, LS1, FSR, NIS, SGSR, Integer, NearestNeighbor }

public enum LosslessFrameGeneration { Off, LSFG1, LSFG2, LSFG3 }

public enum LosslessLSFG2Mode { X2, X3, X4 }

public enum LosslessLSFG3Mode { Fixed, Adaptive }

/// <summary>
/// A profile's Lossless Scaling block: the upscaler and the frame generation it asks for. The
/// defaults ask for nothing.
/// </summary>
public class LosslessScalingSettings
{
    public LosslessScalingTypeValue ScalingType { get; set; } = LosslessScalingTypeValue.Off;
    public LosslessFrameGeneration FrameGeneration { get; set; } = LosslessFrameGeneration.Off;
    public LosslessLSFG2Mode LSFG2Mode { get; set; } = LosslessLSFG2Mode.X2;
    public LosslessLSFG3Mode LSFG3Mode { get; set; } = LosslessLSFG3Mode.Fixed;
    /// <summary>Fixed mode: generated frames per real frame, 2..20.</summary>
    public int LSFG3Multiplier { get; set; } = 2;
    /// <summary>Adaptive mode: output frame rate; 0 follows the display's refresh rate.</summary>
    public int LSFG3TargetFPS { get; set; }
    /// <summary>Capture and present in HDR (only offered on an HDR panel).</summary>
    public bool HdrSupport { get; set; }
}
