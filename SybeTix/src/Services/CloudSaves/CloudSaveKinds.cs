namespace SybeTix.Services.CloudSaves;

/// <summary>Where a launch is in its Xbox cloud-save sync, as the Gaming Services trace shows it.</summary>
public enum XboxLaunchSyncPhase { NotSeen, Syncing, Skipped, Done }

/// <summary>The toast the exit flow presents for a game's cloud saves.</summary>
public enum CloudSaveToast { None, Syncing, Pending, Synced, Conflict }
