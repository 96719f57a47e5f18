using System.Runtime.CompilerServices;

namespace SybeTix.Tests;

/// <summary>
/// Points %LOCALAPPDATA% (XDG_DATA_HOME on Linux) at a fresh temporary folder before any test runs, so the
/// stores that keep their files under AppPaths.UserDataRoot write a temporary database, not the user's own.
/// </summary>
internal static class TestDataHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Directory.CreateTempSubdirectory("obdavel-data").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (IOException) { } };
    }
}
