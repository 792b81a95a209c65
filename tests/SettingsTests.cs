/*
 * Exercises the settings helpers that keep values in a local-settings container named after the
 * app version and seeded from App.config. The constructor deletes that container and the two older
 * version containers, so every test starts as a first run. Further tests cover the typed readers,
 * version-string and byte-size formatting, file hashing, the union of display work areas and the
 * creation of a documents folder.
 */
using System.Configuration;
using System.Globalization;
using cti_win.Sources.Utils;
using Windows.Storage;

namespace cti_win.Tests;

public class SettingsTests
{
    private static ApplicationDataContainer Settings => ApplicationData.Current.LocalSettings;

    public SettingsTests()
    {
        // Older versions are cleared too, so a container left by a migration test cannot leak into
        // the next test.
        foreach (var version in new[] { "1.2.1", "1.2.2", TestSettings.Version })
        {
            Settings.DeleteContainer(version);
        }
    }

    [Fact]
    public void InitLocalSettings_FillsTheVersionsContainerFromAppConfigOnce()
    {
        // Every App.config key must be copied into the version container as a string.
        MyUtils.InitLocalSettings();
        foreach (string key in ConfigurationManager.AppSettings.AllKeys)
        {
            Assert.Equal(ConfigurationManager.AppSettings[key], MyUtils.ReadSettingAsString(key!));
        }
        Assert.Equal("http://localhost:8080/cti/", MyUtils.ReadSettingAsString("DefaultCtiUrl"));

        // A second initialization must not overwrite a value already stored, so the changed
        // ClientOrigin survives it.
        MyUtils.AddUpdateAppSettings("ClientOrigin", "dev");
        MyUtils.InitLocalSettings();

        Assert.Equal("dev", MyUtils.ReadSettingAsString("ClientOrigin"));
    }

    [Theory]
    [InlineData("1.2.1")]
    [InlineData("1.2.2")]
    public void InitLocalSettings_MigratesAnOlderVersionsValues(string oldVersion)
    {
        // Simulates settings left by a previous version: one string and one double.
        var old = Settings.CreateContainer(oldVersion, ApplicationDataCreateDisposition.Always);
        old.Values["ClientOrigin"] = "dev";
        old.Values["w_left"] = 42.0;

        MyUtils.InitLocalSettings();

        Assert.Equal("dev", MyUtils.ReadSettingAsString("ClientOrigin"));
        Assert.Equal(42.0, MyUtils.ReadSettingAsDouble("w_left"));
        // After migration GetUrlEntryPoint reads as null and the old container is gone.
        Assert.Null(MyUtils.ReadSettingAsString("GetUrlEntryPoint"));
        Assert.False(Settings.Containers.ContainsKey(oldVersion));
    }

    [Fact]
    public void ReadSetting_AcceptsTheStoredTypesOfEachKind()
    {
        MyUtils.InitLocalSettings();
        // One value per stored type, each written through AddUpdateAppSettings.
        var values = new Dictionary<string, object>
        {
            ["double"] = 1.5, ["int"] = 2, ["single"] = 2.5f, ["long"] = 3L, ["text"] = "4.5",
            ["bool"] = true, ["boolText"] = "false", ["other"] = "maybe",
        };
        foreach (var (key, value) in values)
        {
            MyUtils.AddUpdateAppSettings(key, value);
        }

        // Doubles are read from double, int, float, long and numeric-string values, while a bool
        // or a missing key gives null; booleans come from a bool or a "true"/"false" string, and
        // any other string, an int or a missing key gives null.
        Assert.Equal(new double?[] { 1.5, 2, 2.5, 3, 4.5, null, null },
            new[] { "double", "int", "single", "long", "text", "bool", "missing" }.Select(MyUtils.ReadSettingAsDouble));
        Assert.Equal(new bool?[] { true, false, null, null, null },
            new[] { "bool", "boolText", "other", "int", "missing" }.Select(MyUtils.ReadSettingAsBool));
        Assert.Equal("maybe", MyUtils.ReadSettingAsString("other"));
        var culture = CultureInfo.CurrentCulture;
        // Under fr-FR the decimal separator is a comma, yet "4.5" must still read as 4.5, so
        // string parsing does not follow the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            Assert.Equal(4.5, MyUtils.ReadSettingAsDouble("text"));
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leave the culture changed for later
            // tests.
            CultureInfo.CurrentCulture = culture;
        }
        // The string reader returns null for non-string values instead of converting them.
        Assert.Null(MyUtils.ReadSettingAsString("int"));
        Assert.Null(MyUtils.ReadSettingAsString("missing"));
    }

    [Fact]
    public void ConvertToIntAndBytesToString_FormatVersionsAndSizes()
    {
        // Surrounding spaces are ignored and 1.2.3 reads as 123; 1.10.0 must rank above it, a
        // blank string gives 0 and a two-part version throws.
        Assert.Equal(123, MyUtils.ConvertToInt(" 1.2.3 "));
        Assert.True(MyUtils.ConvertToInt("1.10.0") > MyUtils.ConvertToInt("1.2.3"));
        Assert.Equal(0, MyUtils.ConvertToInt(" "));
        Assert.ThrowsAny<Exception>(() => MyUtils.ConvertToInt("1.2"));

        // Sizes are scaled by 1024, with at most one decimal and no space before the unit: 1536
        // gives 1.5KB, and the sign is kept for negative sizes.
        Assert.Equal("0B", MyUtils.BytesToString(0));
        Assert.Equal("1.5KB", MyUtils.BytesToString(1536));
        Assert.Equal("-2KB", MyUtils.BytesToString(-2048));
        Assert.Equal("2MB", MyUtils.BytesToString(2 * 1024 * 1024));
    }

    [Fact]
    public void CalculateMD5_HashesAFileAndGivesEmptyForAMissingOne()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "hello");

        // The digest is lowercase hex without separators, and a missing file gives an empty string
        // instead of an exception.
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", MyUtils.CalculateMD5(file));
        Assert.Equal("", MyUtils.CalculateMD5(file + ".missing"));
    }

    [Fact]
    public void GetWorkingArea_JoinsTheDisplaysAndGrowsTowardTheTopLeftWhenNotReal()
    {
        // Two displays given as x,y,width,height: a 1920x1080 one at the origin and a 1280x1024
        // one to its right whose top is 200 above the first.
        Environment.SetEnvironmentVariable("WINDOWSDISPLAYAPI_DISPLAYS", "0,0,1920,1080;1920,-200,1280,1024");

        // The real area is the bounding box, with x from 0 to 1920 + 1280 = 3200 and y from -200
        // to 1080, so height 1280; the other moves the top-left corner out by 10 and grows width
        // and height by 10, leaving the right and bottom edges where they were.
        var real = MyUtils.GetWorkingArea(true);
        var grown = MyUtils.GetWorkingArea(false);

        Assert.Equal((0.0, -200.0, 3200.0, 1280.0), (real.X, real.Y, real.Width, real.Height));
        Assert.Equal((-10.0, -210.0, 3210.0, 1290.0), (grown.X, grown.Y, grown.Width, grown.Height));
    }

    [Fact]
    public void CheckAndCreateShortcutForLink_CreatesTheDocumentsCtiFolder()
    {
        // HOME points at a temporary folder with a Documents subfolder, where the CTI folder is
        // expected to appear.
        string home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        string? previous = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            MyUtils.CheckAndCreateShortcutForLink("/opt/cti_link.exe", true);

            Assert.True(Directory.Exists(Path.Combine(home, "Documents", "CTI")));
        }
        finally
        {
            // Restored in finally so later tests see the original HOME.
            Environment.SetEnvironmentVariable("HOME", previous);
        }
    }
}
