namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>Where an Xbox install stands, as the Store's queue or a checkpoint reports it.</summary>
public enum XboxInstallState { Queued, Downloading, Paused, Completed, Failed }

/// <summary>How an install that left the queue ended (see XboxInstallLifecycle.Decide).</summary>
public enum XboxInstallEnding { Pending, Completed, Cancelled }

/// <summary>The kind of package operation the package manager reports.</summary>
public enum XboxPackageOp { Installing, Uninstalling, Failed }

/// <summary>What the Store's entitlement check said before an install; an unanswered check (Unavailable) is an unknown one.</summary>
public enum PreflightResult { Unknown, Unavailable = Unknown, Entitled, NotEntitled, NoProductId, Failed }

/// <summary>How an install goes: started here headless, handed to the Store, offered with an explanation, or cancelled.</summary>
public enum InstallRoute { Headless, Handoff, Offered, Cancelled }

/// <summary>Which source a progress reading came from.</summary>
public enum ProgressSource { Queue, Checkpoint }

/// <summary>One step of the recent-installs plan.</summary>
public enum RecentStep { Skip, Add, Replace, Remove }
