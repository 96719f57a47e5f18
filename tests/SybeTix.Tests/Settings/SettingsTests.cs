/*
 * Checks that settings are saved and loaded, that strings are looked up, and that cultures are
 * chosen, all through static managers. SettingsManagerTests points SettingsManager.FilePath at a
 * new temp directory for each test and deletes that directory in Dispose, so every test starts
 * with no settings file. The ZDAppSettings collection keeps these tests from running in parallel
 * with other tests in that collection. The second test connects ZDAppSettings to SettingsManager's
 * load, replace and save actions, so ProfileRuntime.Mutate writes to disk before the file is read
 * again.
 */
using System.Globalization;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Localization;
using SybeTix.Settings;
using SybeTix.Theming;
using Xunit;

namespace SybeTix.Tests.Settings;

[Collection("ZDAppSettings")]
public class SettingsManagerTests : IDisposable
{
    /// <summary>
    /// The Guid in N format makes the folder name unique, so test instances never share a settings
    /// directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obdavel-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own path, and at first
    /// none of the folders on that path exist.
    /// </summary>
    public SettingsManagerTests() => SettingsManager.FilePath = Path.Combine(_dir, "ObdaVel", "settings.json");

    /// <summary>
    /// The check is needed because a test that only loads never creates the directory. The
    /// recursive delete also removes the nested folder and the file.
    /// </summary>
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void LoadNeverCreatesTheFile_AndRuntimeValuesAreNotSaved()
    {
        SettingsManager.Load();
        Assert.False(File.Exists(SettingsManager.FilePath));
        // 120 is set, saved and then read back below. The reload proves what Save left out.
        SettingsManager.Settings.CurrentRefreshRate = 120;
        SettingsManager.Save();

        SettingsManager.Load();
        Assert.Equal(0, SettingsManager.Settings.CurrentRefreshRate); // runtime value, not saved
    }

    [Fact]
    public void RowChangesSaveThroughMutate_AndTheLightThemeComesBackWithItsIcons()
    {
        // As App.ConfigureSettingsJson joins them.
        ZDAppSettings.SetProvider(() => SettingsManager.Settings);
        // The replace action casts its argument to AppSettings, so whatever ZDAppSettings passes
        // to it must be that type.
        ZDAppSettings.SetActions(SettingsManager.Load, s => SettingsManager.Settings = (AppSettings)s, SettingsManager.Save);
        SettingsManager.Load();

        // As SettingRowCtrl saves a toggle and a combo pick (the theme row).
        foreach (var (key, value) in new (string, object)[] { ("RemapGuideButton", true), ("Theme", "light") })
        {
            var prop = typeof(AppSettings).GetProperty(key);
            // Convert.ChangeType turns each boxed value into the property's declared type before
            // SetValue. The second lambda passed to Mutate does nothing.
            ProfileRuntime.Mutate(g => prop.SetValue(g, Convert.ChangeType(value, prop.PropertyType)), _ => { });
        }

        // Reading from disk again proves both changes were saved, not just set in memory.
        SettingsManager.Load();
        Assert.True(SettingsManager.Settings.RemapGuideButton);
        ThemeManager.Select(SettingsManager.Settings.Theme);
        Assert.Equal("BlackText", ThemeManager.CurrentIconVariant);
        // An unknown theme name falls back to the WhiteText icon variant.
        ThemeManager.Select("no-such-theme");
        Assert.Equal("WhiteText", ThemeManager.CurrentIconVariant);
    }

    [Fact]
    public void AnUnreadableFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsManager.FilePath));
        // The file holds malformed JSON. Load must still produce a non-null settings object with
        // DynamicAccentEnabled false.
        File.WriteAllText(SettingsManager.FilePath, "{ not json");
        SettingsManager.Load();
        Assert.NotNull(SettingsManager.Settings);
        Assert.False(SettingsManager.Settings.DynamicAccentEnabled);
    }
}

public class LocalizationManagerTests
{
    [Fact]
    public void KeyGivesItsEmbeddedText_UnknownKeyGivesNull()
    {
        Assert.Equal("Add an app", LocalizationManager.GetString("addapp_title"));
        Assert.Equal("Unlink {0}?", LocalizationManager.GetString("store_account_unlink_confirm_title"));
        // A missing key returns null, not the key itself. The {0} placeholder above is returned
        // unformatted.
        Assert.Null(LocalizationManager.GetString("no_such_key"));
    }

    [Fact]
    public void ChosenLanguageFormatsAsItsSpecificCulture_WindowsFollowsTheOs()
    {
        try
        {
            LocalizationManager.SetCulture("es");
            Assert.Equal("es", LocalizationManager.CurrentCulture.Name);
            // The neutral "es" stays the name of CurrentCulture, while FormatCulture becomes the
            // specific es-ES culture.
            Assert.Equal("es-ES", LocalizationManager.FormatCulture.Name);
        }
        finally { LocalizationManager.SetCulture("windows"); }
        // After "windows" is chosen, both cultures follow the process's own UI and formatting
        // cultures.
        Assert.Equal(CultureInfo.CurrentUICulture, LocalizationManager.CurrentCulture);
        Assert.Equal(CultureInfo.CurrentCulture, LocalizationManager.FormatCulture);
    }
}
