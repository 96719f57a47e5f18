using System;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>Installed runtime version.</summary>
public readonly record struct VcRuntimeVersion(bool Installed, int Major, int Minor, int Bld, int Rbld)
{
    /// <summary><c>new Version(Major,Minor,Bld,Rbld)</c>.</summary>
    public Version Version => new(Major, Minor, Bld, Rbld);
}

/// <summary>
/// Result of a prerequisite installer start: exit code and start error, either of which may be absent.
/// </summary>
public readonly record struct EpicPrerequisiteStart(int? ExitCode, int? StartError);
