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
    public void OverrideWinsOnlyWhereSet()
    {
        IAppSettings g = DispatchProxy.Create<IAppSettings, SettingsProxy>();
        g.TDPMode = "balanced"; g.TDPVal = 15; g.SelectedFPSTarget = 60; g.SelectedResolution = "1920x1080";
        g.PerformanceOverlay = "off"; g.EnabledRSR = true; g.EnabledAFMF = true;

        var eff = SettingsResolver.Resolve(g, new GameOverrides { TDPMode = "custom", TDPVal = 9, EnabledRSR = false, SelectedRefreshRate = 90 });

        Assert.Equal("custom", eff.TDPMode);
        Assert.Equal(9, eff.TDPVal);
        Assert.False(eff.EnabledRSR);              // a false override beats a true global
        Assert.Equal(90, eff.SelectedRefreshRate);
        Assert.Equal(60, eff.SelectedFPSTarget);   // unset fields fall back to the global value
        Assert.Equal("1920x1080", eff.SelectedResolution);
        Assert.Equal("off", eff.PerformanceOverlay);
        Assert.True(eff.EnabledAFMF);
        Assert.Equal(SettingsResolver.Resolve(g, new GameOverrides()), SettingsResolver.Resolve(g, null));
    }
}
