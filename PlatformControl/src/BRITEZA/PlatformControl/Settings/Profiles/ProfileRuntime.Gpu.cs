using BRITEZA.PlatformControl.Hardware.GPU;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Performance;

namespace BRITEZA.PlatformControl.Settings.Profiles;

public static partial class ProfileRuntime
{
    private static string _tag = "ProfileRuntime";

    /// <summary>
    /// Switches AFMF and RSR on the current AMD GPU as the game's AutoPilot+ config says it is
    /// ready for them. Other GPUs have no such options, so nothing happens there.
    /// </summary>
    public static void ApplyGPUOptionsByAPPConf(ConfigSteps conf)
    {
        if (GPUManager.GetCurrentGPU() is not AMDGraphics amd)
        {
            PlatformLog.Log($"[{_tag}] - ApplyGPUOptionsByAPPConf - no AMD GPU");
            return;
        }

        bool afmf = conf.afmf_ready > 0;
        bool rsr = conf.rsr_ready > 0;
        PlatformLog.Log($"[{_tag}] - ApplyGPUOptionsByAPPConf - AFMF:{afmf} RSR:{rsr}");

        amd.SetAFMF(afmf);
        amd.SetRSR(rsr);
        PerformanceManager.currentAFMF = amd.GetAFMF();
    }
}
