using System.Reflection;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class SettingsResolverTests
{
    /// <summary>An IAppSettings whose properties live in a dictionary.</summary>
    public class SettingsProxy : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new();

        protected override object Invoke(MethodInfo m, object[] args)
        {
            string name = m.Name.Substring(4);
            if (m.Name.StartsWith("set_")) { _values[name] = args[0]; return null; }
            return _values.TryGetValue(name, out var v) ? v
                : m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    [Fact]
    public void NoOverrideGivesTheGlobalValues()
    {
        IAppSettings g = DispatchProxy.Create<IAppSettings, SettingsProxy>();
        g.TDPMode = "balanced"; g.TDPVal = 15; g.SelectedFPSTarget = 60; g.SelectedResolution = "1920x1080";
        Assert.Equal(SettingsResolver.Resolve(g, new GameOverrides()), SettingsResolver.Resolve(g, null));
    }
}
