namespace SybeTix.Services.Downloads.Epic;

public static class LaunchProfileRule
{
    /// <summary>
    /// Only a ObdaVel copy with no positive whId skips the profile.
    /// </summary>
    public static bool SkipsProfile(string librarySource, string? installedBy, int whId) =>
        whId <= 0 && EpicLaunchRule.IsObdaVelCopy(librarySource, installedBy);
}
