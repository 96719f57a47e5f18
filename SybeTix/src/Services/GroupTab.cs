namespace SybeTix.Services;

/// <summary>The default library tab a group rule claims (GroupTabRule.Of); None for every other group.</summary>
public enum GroupTab
{
    None,
    GamePass,
    Apps
}
