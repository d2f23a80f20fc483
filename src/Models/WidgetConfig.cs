/*
 * Holds the dashboard's user settings as a plain object that System.Text.Json reads from and
 * writes to a single JSON file. Load and Save both run Normalize, so blank or out-of-range values
 * are repaired whether they came from disk or from the UI. Both methods also swallow every
 * failure. The static path helpers decide where the file lives: when ConfigPathOverride is set it
 * names the file itself, otherwise config.json sits in a per-user local application data folder
 * that is created on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GeminiServerWidget.Models;

/// <summary>
/// Property initializers act as defaults. The deserializer builds the object through the
/// parameterless constructor, so any property missing from the JSON keeps its initializer value.
/// </summary>
public class WidgetConfig
{
    public string DashboardTitle { get; set; } = "DASH";

    /// <summary>Null means no saved position; any number, negative ones included, is kept.</summary>
    public double? WindowLeft { get; set; }
    public double WindowTop { get; set; } = 40;
    public double WindowWidth { get; set; } = 400;
    public double WindowHeight { get; set; } = 820;
    public double Opacity { get; set; } = 0.94;
    public bool AlwaysOnTop { get; set; } = true;
    public bool EnableNotifications { get; set; } = true;
    public int QuotaAlertThresholdPercent { get; set; } = 20;
    public int DiskAlertThresholdPercent { get; set; } = 85;
    public int RefreshIntervalSeconds { get; set; } = 20;
    public bool SetupCompleted { get; set; }

    public bool EnableGeminiModule { get; set; } = true;
    public bool EnablePcVitalsModule { get; set; } = true;
    public bool EnableAudioMediaModule { get; set; } = true;
    public bool EnableDevPortsModule { get; set; } = true;
    public bool EnableVpsModule { get; set; } = true;
    public bool LockPosition { get; set; }

    public string CustomGeminiRootPath { get; set; } = "";
    public string CustomCliSettingsPath { get; set; } = "";
    public string PcDiskDrive { get; set; } = "";

    public string VpsDisplayName { get; set; } = "MEIN VPS";
    public string SshHost { get; set; } = "";
    public string SshUser { get; set; } = "";
    public string SshIdentityFile { get; set; } = "";
    public string PublicBaseUrl { get; set; } = "";
    public string VpsDiskMountPath { get; set; } = "/";
    public string PaperlessAiContainerName { get; set; } = "paperless-ai";
    public List<string> PrimaryContainers { get; set; } = new();
    public bool PinToDesktopBottom { get; set; }
    public bool ShowInfraContainers { get; set; }
    public bool EnablePaperlessAiModule { get; set; }
    public int SshPort { get; set; } = 22;
    /// <summary>
    /// AppBarDockManager.ParseDockMode reads this value and docks only for Left or Right in any
    /// case; every other text, including this default, means floating.
    /// </summary>
    public string DockMode { get; set; } = "Floating";
    public bool UseAppBarReservation { get; set; } = true;
    public double DockWidth { get; set; } = 410;
    public string DockMonitorDevice { get; set; } = "";

    public string ActiveSectionFilter { get; set; } = "All";

    // Pomodoro-Konfiguration
    public int PomodoroFocusMinutes { get; set; } = 25;
    public int PomodoroBreakMinutes { get; set; } = 5;

    public List<QuickLinkItem> QuickLinks { get; set; } = new();

    public bool CollapseGeminiCard { get; set; }
    public bool CollapsePaperlessCard { get; set; }
    public bool CollapsePcVitalsCard { get; set; }
    public bool CollapseAudioMediaCard { get; set; }
    public bool CollapseDevPortsCard { get; set; }
    public bool CollapseVpsCard { get; set; }

    /// <summary>
    /// Builds a new profile on each call and turns null strings coming from JSON into empty ones;
    /// the port is passed through without any check.
    /// </summary>
    public SshConnectionProfile GetSshProfile()
    {
        return new SshConnectionProfile
        {
            Host = SshHost ?? "",
            User = SshUser ?? "",
            Port = SshPort,
            IdentityFile = SshIdentityFile ?? ""
        };
    }

    /// <summary>
    /// Chooses the header text by priority: the display name first, then the host of an absolute
    /// public URL, then the SSH host, each trimmed and upper-cased. For example, VpsDisplayName "
    /// box " gives "VPS · BOX". Because VpsDisplayName has a non-blank default, the later branches
    /// are reached only after it has been cleared.
    /// </summary>
    public string GetEffectiveVpsHeaderTitle()
    {
        if (!string.IsNullOrWhiteSpace(VpsDisplayName))
        {
            return "VPS · " + VpsDisplayName.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(PublicBaseUrl)
            && Uri.TryCreate(PublicBaseUrl.Trim(), UriKind.Absolute, out var publicUri)
            && !string.IsNullOrWhiteSpace(publicUri.Host))
        {
            return "VPS · " + publicUri.Host.ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(SshHost))
        {
            return "VPS · " + SshHost.Trim().ToUpperInvariant();
        }

        return "VPS · NICHT KONFIGURIERT";
    }

    /// <summary>
    /// When set, this is the full path of the config file itself; a relative path resolves against
    /// the current directory through Path.GetFullPath.
    /// </summary>
    public static string? ConfigPathOverride { get; set; }

    /// <summary>
    /// Returns the folder that holds the config file and creates it if needed. With an override,
    /// this is the override's parent folder; when that parent comes back empty, as for a root path,
    /// the default folder is used instead.
    /// </summary>
    public static string GetAppDataDirectory()
    {
        if (!string.IsNullOrWhiteSpace(ConfigPathOverride))
        {
            var overrideDir = Path.GetDirectoryName(Path.GetFullPath(ConfigPathOverride));
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                Directory.CreateDirectory(overrideDir);
                return overrideDir;
            }
        }

        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string path = Path.Combine(root, "VpsPcMediaGeminiDashboard");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetConfigPath()
    {
        if (!string.IsNullOrWhiteSpace(ConfigPathOverride))
        {
            string overridePath = Path.GetFullPath(ConfigPathOverride);
            string? overrideDir = Path.GetDirectoryName(overridePath);
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                Directory.CreateDirectory(overrideDir);
            }
            return overridePath;
        }

        return Path.Combine(GetAppDataDirectory(), "config.json");
    }

    /// <summary>
    /// Deserializes with default options, so property names must match in case. A missing file, a
    /// file holding the JSON literal null, or any read or parse exception all end in a normalized
    /// default instance.
    /// </summary>
    public static WidgetConfig Load()
    {
        try
        {
            string path = GetConfigPath();
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                WidgetConfig? loaded = JsonSerializer.Deserialize<WidgetConfig>(json);
                if (loaded is not null)
                    {
                        loaded.Normalize();
                        return loaded;
                    }
            }
        }
        catch
        {
            // Fall back to safe defaults. A broken config must never prevent startup.
        }

        var config = new WidgetConfig();
        config.Normalize();
        return config;
    }


    /// <summary>
    /// Repairs values in place, and running it twice changes nothing more. For example, Opacity 1.3
    /// becomes 1.0, RefreshIntervalSeconds 2 becomes 5 and DockWidth 800 becomes 600. Pomodoro
    /// minutes below 1 are reset to their defaults rather than raised to 1.
    /// </summary>
    public void Normalize()
    {
        if (RefreshIntervalSeconds < 5) RefreshIntervalSeconds = 5;
        if (Opacity < 0.45) Opacity = 0.45;
        if (Opacity > 1.0) Opacity = 1.0;
        DockWidth = Math.Clamp(DockWidth, 360, 600);
        if (string.IsNullOrWhiteSpace(DockMode)) DockMode = "Floating";
        if (string.IsNullOrWhiteSpace(ActiveSectionFilter)) ActiveSectionFilter = "All";
        if (PomodoroFocusMinutes < 1) PomodoroFocusMinutes = 25;
        if (PomodoroBreakMinutes < 1) PomodoroBreakMinutes = 5;
        if (string.IsNullOrWhiteSpace(DashboardTitle)) DashboardTitle = "DASH";
        if (string.IsNullOrWhiteSpace(VpsDiskMountPath)) VpsDiskMountPath = "/";
        if (string.IsNullOrWhiteSpace(PaperlessAiContainerName)) PaperlessAiContainerName = "paperless-ai";
        PrimaryContainers ??= new();
        QuickLinks ??= new();
        // Replaces the list with a new one that keeps only links with a non-blank label and URL.
        // This runs after the null check, so Where never receives a null list.
        QuickLinks = QuickLinks.Where(q => q is not null && !string.IsNullOrWhiteSpace(q.Label) && !string.IsNullOrWhiteSpace(q.Url)).ToList();
    }

    /// <summary>
    /// Normalizes the live object before writing, so the caller's in-memory values change as well;
    /// the whole file is then rewritten as indented JSON.
    /// </summary>
    public void Save()
    {
        try
        {
            Normalize();
            string path = GetConfigPath();
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch
        {
            // Ignore best effort persistence errors.
        }
    }
}

/// <summary>
/// One dashboard link; Normalize drops any entry whose Label or Url is blank.
/// </summary>
public class QuickLinkItem
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}
