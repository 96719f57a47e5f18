namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>Inputs for choosing an install target: the offered targets, the remembered and default
/// mounts, and the title's size when known.</summary>
public sealed record InstallTargetChoice(IReadOnlyList<InstallTargetReader.Target> Targets,
    string? LastMount, string? DefaultMount, long? SizeBytes);
