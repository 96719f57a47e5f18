/*
 * Checks that the effective settings stack a user deviation over a profile, the profile over a
 * per-game override, and the override over the global settings. It also checks that a mutation
 * writes to the right layers and saves once.
 */
using System.Reflection;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

/// <summary>
/// Tests that set the static settings provider share this collection, which xUnit runs one test at
/// a time.
/// </summary>
[Collection("ZDAppSettings")]
public class ProfileRuntimeTests
{
    /// <summary>An IAppSettings that keeps every property in a dictionary.</summary>
    public class SettingsBag : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new();
        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Cutting four characters strips the get_ or set_ prefix, leaving the property name as
            // the key.
            string name = method.Name.Substring(4);
            if (method.Name.StartsWith("set_")) { _values[name] = args[0]; return null; }
            // An unset value-type property reads as its default, such as 0 or false.
            return _values.TryGetValue(name, out var v) ? v : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    [Fact]
    public void LayersResolveDeviationOverProfileOverOverrideOverGlobal()
    {
        var global = DispatchProxy.Create<IAppSettings, SettingsBag>();
        global.TDPMode = "balanced";
        global.TDPVal = 15;
        global.EnabledLossless = false;
        int saves = 0;
        ZDAppSettings.SetProvider(() => global);
        ZDAppSettings.SetActions(() => { }, _ => { }, () => saves++);
        ProfileRuntime.CurrentOverride = new GameOverrides { TDPVal = 12, EnabledBoost = true };
        ProfileRuntime.ProfileLayer = new GameOverrides { TDPVal = 18, EnabledLossless = true };
        ProfileRuntime.UserDeviationLayer = new GameOverrides { TDPVal = 20 };
        try
        {
            var e = ProfileRuntime.Effective;
            // No layer sets TDPMode, so it falls through to global; TDPVal comes from the
            // deviation, boost from the override and Lossless from the profile.
            Assert.Equal(("balanced", 20, true, true), (e.TDPMode, e.TDPVal, e.EnabledBoost, e.EnabledLossless));

            ProfileRuntime.UserDeviationLayer = null;
            Assert.Equal(18, ProfileRuntime.Effective.TDPVal);

            // The first delegate edits the global settings and the second edits the override; the
            // counter shows a single save.
            ProfileRuntime.Mutate(g => g.TDPMode = "silent", ov => ov.TDPVal = 10);
            Assert.Equal(("silent", 10, 1), (global.TDPMode, ProfileRuntime.CurrentOverride.TDPVal, saves));
        }
        finally
        {
            // The layers are static, so they are cleared even when an assertion fails, to keep
            // them out of other tests.
            ProfileRuntime.CurrentOverride = ProfileRuntime.ProfileLayer = ProfileRuntime.UserDeviationLayer = null;
        }
    }
}
