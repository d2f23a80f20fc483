/*
 * Checks WidgetConfig's file handling through ConfigPathOverride, the way App.xaml.cs sets it for
 * --config: a save and load round trip, the repairs Normalize makes on load, the fallback to
 * defaults for a broken file, and the order in which the VPS header title is chosen.
 */
using GeminiServerWidget.Models;
using Xunit;

namespace GeminiServerWidget.Tests;

/// <summary>
/// ConfigPathOverride is static, so every test class that sets it runs in this one collection.
/// </summary>
[CollectionDefinition("Config", DisableParallelization = true)]
public class ConfigCollection
{
}

[Collection("Config")]
public class WidgetConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gsw-config-").FullName;
    private readonly string _path;

    public WidgetConfigTests()
    {
        // A folder that does not exist yet: the path helpers create it.
        _path = Path.Combine(_dir, "nested", "config.json");
        // Set per test instance, so each test reads and writes only its own temporary file.
        WidgetConfig.ConfigPathOverride = _path;
    }

    public void Dispose()
    {
        // Cleared so that code outside this collection uses the normal config path again.
        WidgetConfig.ConfigPathOverride = null;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SaveThenLoad_RoundTripsThroughTheOverridePath()
    {
        var config = new WidgetConfig
        {
            DashboardTitle = "Büro",
            SetupCompleted = true,
            SshHost = "vps.example",
            SshPort = 2222,
            PrimaryContainers = new() { "web", "api" },
            QuickLinks = new() { new QuickLinkItem { Label = "Web", Url = "https://vps.example" } }
        };
        // Save writes to the override path and creates the nested folder that does not exist yet.
        config.Save();

        Assert.Equal(_path, WidgetConfig.GetConfigPath());
        Assert.True(File.Exists(_path));
        // The app data folder follows the override and is the config file's parent folder.
        Assert.Equal(Path.GetDirectoryName(_path), WidgetConfig.GetAppDataDirectory());

        var loaded = WidgetConfig.Load();
        Assert.Equal("Büro", loaded.DashboardTitle);
        Assert.True(loaded.SetupCompleted);
        // The saved SshPort reaches the ssh profile built from the loaded config.
        Assert.Equal(2222, loaded.GetSshProfile().Port);
        Assert.Equal(new[] { "web", "api" }, loaded.PrimaryContainers);
        Assert.Equal("https://vps.example", Assert.Single(loaded.QuickLinks).Url);
    }

    [Fact]
    public void Load_RepairsOutOfRangeAndMissingValues()
    {
        // The file is written by hand into the folder Save would use, to check the repairs Load
        // makes.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, """
            {
              "Opacity": 1.3,
              "RefreshIntervalSeconds": 2,
              "DockWidth": 800,
              "DockMode": " ",
              "PomodoroFocusMinutes": 0,
              "DashboardTitle": "",
              "VpsDiskMountPath": "",
              "PrimaryContainers": null,
              "QuickLinks": [ { "Label": "ok", "Url": "https://a" }, { "Label": " ", "Url": "https://b" }, null ]
            }
            """);

        var loaded = WidgetConfig.Load();

        // Each value is repaired: opacity 1.3 becomes 1.0, a 2-second refresh 5, width 800 becomes
        // 600, a blank dock mode 'Floating', 0 focus minutes 25, an empty title 'DASH' and an
        // empty mount '/'.
        Assert.Equal(1.0, loaded.Opacity);
        Assert.Equal(5, loaded.RefreshIntervalSeconds);
        Assert.Equal(600, loaded.DockWidth);
        Assert.Equal("Floating", loaded.DockMode);
        Assert.Equal(25, loaded.PomodoroFocusMinutes);
        Assert.Equal("DASH", loaded.DashboardTitle);
        Assert.Equal("/", loaded.VpsDiskMountPath);
        // A null list becomes empty, and quick links with a blank label or a null entry are
        // dropped, leaving only 'ok'.
        Assert.Empty(loaded.PrimaryContainers);
        Assert.Equal("ok", Assert.Single(loaded.QuickLinks).Label);
    }

    [Fact]
    public void Load_BrokenFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Truncated JSON makes Load fall back to a default config instead of throwing.
        File.WriteAllText(_path, "{ \"DashboardTitle\": ");

        var loaded = WidgetConfig.Load();

        Assert.False(loaded.SetupCompleted);
        Assert.Equal("DASH", loaded.DashboardTitle);
        // 20 seconds is the default refresh interval, unlike the 5 that a too-small value is
        // raised to.
        Assert.Equal(20, loaded.RefreshIntervalSeconds);
    }

    [Fact]
    public void VpsHeaderTitle_PrefersDisplayNameThenUrlHostThenSshHost()
    {
        var config = new WidgetConfig { VpsDisplayName = " box ", PublicBaseUrl = "https://web.example/app", SshHost = "alias" };
        // The display name is trimmed and upper-cased after 'VPS · '.
        Assert.Equal("VPS · BOX", config.GetEffectiveVpsHeaderTitle());

        config.VpsDisplayName = "";
        // Without a name, the host of PublicBaseUrl is used, without its path.
        Assert.Equal("VPS · WEB.EXAMPLE", config.GetEffectiveVpsHeaderTitle());

        config.PublicBaseUrl = "not a url";
        // A string that does not parse as a URL is passed over for the SSH host.
        Assert.Equal("VPS · ALIAS", config.GetEffectiveVpsHeaderTitle());

        config.SshHost = "";
        // With no name, URL or host, the title says not configured.
        Assert.Equal("VPS · NICHT KONFIGURIERT", config.GetEffectiveVpsHeaderTitle());
    }
}
