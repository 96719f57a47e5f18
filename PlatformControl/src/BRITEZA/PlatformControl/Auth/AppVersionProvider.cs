using System.Reflection;

namespace BRITEZA.PlatformControl.Auth;

/// <summary>The running app's version, as sent to the API (User-Agent, sign-in).</summary>
public static class AppVersionProvider
{
    /// <summary>The entry assembly's informational version (build metadata dropped), else its assembly version.</summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AppVersionProvider).Assembly;
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info)) return info.Split('+')[0];
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}
