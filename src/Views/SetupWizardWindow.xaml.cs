/*
 * Runs a four-step settings wizard over a private JSON copy of the caller's configuration. The
 * constructor fills every control from that copy, and each step change calls UpdateStepView to
 * show one panel and restyle the badges. The SSH probe replaces the container list and the mount
 * options. Nothing is written back until FinishBtn_Click copies the controls into the copy,
 * normalizes it and saves it. When a capture path is given, the window instead renders itself to a
 * PNG once it has loaded and closes with a false result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GeminiServerWidget.Helpers;
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;

namespace GeminiServerWidget.Views;

/// <summary>
/// Modernes, gethemtes 4-schrittiges Onboarding-Setup-Assistent-Fenster (Tokyo Night Style).
/// Führt den Benutzer Schritt für Schritt von der Modulauswahl bis zum SSH-Test & Abschluss.
/// </summary>
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Deep copy of the caller's config made in the constructor, so that cancelling leaves the
    /// caller's object unchanged. It is also what ResultConfig exposes.
    /// </summary>
    private readonly WidgetConfig _workingConfig;
    private readonly VpsMonitorService _vpsService;
    /// <summary>
    /// Observable, so the bound quick-link list redraws on every Add and Remove without reassigning
    /// ItemsSource.
    /// </summary>
    private readonly ObservableCollection<QuickLinkItem> _quickLinks = new();
    /// <summary>
    /// A plain list that is replaced wholesale, either by saved names or by probe results.
    /// ItemsSource is therefore reassigned every time this field changes.
    /// </summary>
    private List<DiscoveredContainerChoice> _discoveredContainers = new();
    /// <summary>
    /// Always kept between 1 and 4: it is clamped here and in the constructor, and guarded in the
    /// Back and Next handlers.
    /// </summary>
    private int _currentStep = 1;

    public WidgetConfig ResultConfig => _workingConfig;

    private readonly string? _capturePath;

    public SetupWizardWindow(WidgetConfig existingConfig, VpsMonitorService vpsService, string? capturePath = null, int initialStep = 1)
    {
        InitializeComponent();
        _vpsService = vpsService;
        _capturePath = capturePath;
        // Out-of-range start steps are pinned to the nearest valid one, e.g. 0 becomes 1 and 7
        // becomes 4.
        _currentStep = Math.Clamp(initialStep, 1, 4);

        // Kopie arbeiten
        var json = JsonSerializer.Serialize(existingConfig);
        // The serialize/deserialize round trip gives an independent copy. A null result falls back
        // to a fresh default config.
        _workingConfig = JsonSerializer.Deserialize<WidgetConfig>(json) ?? new WidgetConfig();
        _workingConfig.Normalize();

        // Controls are filled before UpdateStepView, because that method reads the module
        // checkboxes to decide which sections to show.
        PopulateInitialControls();
        UpdateStepView();

        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_capturePath))
            {
                // ContextIdle priority runs the capture only after layout and rendering work has
                // been processed, so the bitmap shows the finished window.
                await this.Dispatcher.InvokeAsync(() => SaveVisualCapture(_capturePath), DispatcherPriority.ContextIdle);
                // Capture mode never counts as a completed setup, so the dialog always reports
                // false here.
                DialogResult = false;
                Close();
            }
        };
    }

    private void PopulateInitialControls()
    {
        DashboardTitleBox.Text = _workingConfig.DashboardTitle;
        EnableGeminiCheck.IsChecked = _workingConfig.EnableGeminiModule;
        EnablePcVitalsCheck.IsChecked = _workingConfig.EnablePcVitalsModule;
        EnableAudioMediaCheck.IsChecked = _workingConfig.EnableAudioMediaModule;
        EnableDevPortsCheck.IsChecked = _workingConfig.EnableDevPortsModule;
        EnableVpsCheck.IsChecked = _workingConfig.EnableVpsModule;
        EnablePaperlessCheck.IsChecked = _workingConfig.EnablePaperlessAiModule;

        GeminiRootBox.Text = _workingConfig.CustomGeminiRootPath;
        // Called explicitly because GeminiRootBox_TextChanged ignores the text change above while
        // the window is not yet loaded.
        UpdateGeminiDetectionBanner();

        var drives = WindowsSystemService.GetAvailableLocalDrives();
        PcDriveCombo.Items.Clear();
        // The empty Tag marks automatic drive selection, and it is what an empty PcDiskDrive
        // matches in SelectComboByTag.
        PcDriveCombo.Items.Add(new ComboBoxItem { Content = "Automatisch (Windows-Systemlaufwerk)", Tag = "" });
        foreach (var d in drives)
        {
            PcDriveCombo.Items.Add(new ComboBoxItem { Content = d, Tag = d });
        }
        SelectComboByTag(PcDriveCombo, _workingConfig.PcDiskDrive);
        SelectComboByTag(DockModeCombo, _workingConfig.DockMode);
        SelectComboByTag(RefreshIntervalCombo, _workingConfig.RefreshIntervalSeconds.ToString());
        if (RefreshIntervalCombo.SelectedIndex < 0) RefreshIntervalCombo.SelectedIndex = 1;

        WizardAutoStartCheck.IsChecked = DesktopWidgetInterop.IsAutoStartEnabled();
        WizardNotificationsCheck.IsChecked = _workingConfig.EnableNotifications;

        // SSH-Config Discovery
        var aliases = SshConfigDiscoveryService.DiscoverSshConfigHosts(null);
        if (aliases.Count > 0)
        {
            SshAliasesPanel.Visibility = Visibility.Visible;
            SshAliasButtonsControl.ItemsSource = aliases;
        }

        // SSH Felder
        SshHostBox.Text = _workingConfig.SshHost;
        SshUserBox.Text = _workingConfig.SshUser;
        // A port of 0 or less is shown as an empty box, the same meaning ReadProfileFromInputs
        // gives to an empty or unparsable box.
        SshPortBox.Text = _workingConfig.SshPort > 0 ? _workingConfig.SshPort.ToString() : "";
        SshKeyBox.Text = _workingConfig.SshIdentityFile;

        VpsDisplayNameBox.Text = _workingConfig.VpsDisplayName;
        PublicUrlBox.Text = _workingConfig.PublicBaseUrl;

        VpsMountCombo.Items.Clear();
        VpsMountCombo.Items.Add("/");
        // "/" is always offered. A saved mount path is added as a second choice only when it
        // differs from "/".
        if (!string.IsNullOrWhiteSpace(_workingConfig.VpsDiskMountPath) && _workingConfig.VpsDiskMountPath != "/")
            VpsMountCombo.Items.Add(_workingConfig.VpsDiskMountPath);
        VpsMountCombo.Text = string.IsNullOrWhiteSpace(_workingConfig.VpsDiskMountPath) ? "/" : _workingConfig.VpsDiskMountPath;

        PaperlessContainerBox.Text = _workingConfig.PaperlessAiContainerName;

        if (_workingConfig.PrimaryContainers.Count > 0)
        {
            // Saved primary names are shown as preselected choices marked "gespeichert" until a
            // probe replaces them with live containers.
            _discoveredContainers = _workingConfig.PrimaryContainers.Select(c => new DiscoveredContainerChoice { Name = c, State = "gespeichert", IsPrimarySelected = true }).ToList();
            DiscoveredContainersControl.ItemsSource = _discoveredContainers;
        }

        _quickLinks.Clear();
        foreach (var q in _workingConfig.QuickLinks)
        {
            // Fresh objects are created so that edits in the wizard do not change the
            // QuickLinkItem instances held by the original config.
            _quickLinks.Add(new QuickLinkItem { Label = q.Label, Url = q.Url });
        }
        WizardQuickLinksControl.ItemsSource = _quickLinks;
        UpdateQuickLinksEmptyHint();
    }

    private static void SelectComboByTag(ComboBox combo, string tagValue)
    {
        // Matching is case-insensitive, and a null Tag or null value counts as an empty string.
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Tag?.ToString() ?? "", tagValue ?? "", StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        // When no tag matches, the first item is chosen, e.g. an unknown drive letter falls back
        // to the automatic entry.
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    private void UpdateGeminiDetectionBanner()
    {
        // The detection result drives only the banner colour and text. Nothing is stored in the
        // config here.
        var (success, hasSettings, count, path) = LocalGeminiService.DetectEnvironment(GeminiRootBox.Text, null);
        if (success)
        {
            GeminiDetectBanner.BorderBrush = (Brush)FindResource("TnGreenBrush");
            var settingsStatus = hasSettings ? "CLI-Settings gefunden" : "keine CLI-Settings";
            GeminiDetectStatusText.Text = $"✓ Gefunden: {path} ({count} Chat-Protokolle · {settingsStatus})";
            GeminiDetectStatusText.Foreground = (Brush)FindResource("TnGreenBrush");
        }
        else
        {
            GeminiDetectBanner.BorderBrush = (Brush)FindResource("TnAmberBrush");
            GeminiDetectStatusText.Text = "ℹ Ordner nicht gefunden (" + path + "). Falls du kein Gemini/Antigravity nutzt, kannst du das Modul in Schritt 1 deaktivieren.";
            GeminiDetectStatusText.Foreground = (Brush)FindResource("TnAmberBrush");
        }
    }

    private void UpdateStepView()
    {
        Step1Panel.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4Panel.Visibility = _currentStep == 4 ? Visibility.Visible : Visibility.Collapsed;

        // Steuerung Modul-abhängige Sektionen
        bool vpsEnabled = EnableVpsCheck.IsChecked == true;
        VpsDisabledNotice.Visibility = vpsEnabled ? Visibility.Collapsed : Visibility.Visible;
        VpsConfigFieldsPanel.Visibility = vpsEnabled ? Visibility.Visible : Visibility.Collapsed;
        PaperlessNameRow.Visibility = EnablePaperlessCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // Badges updaten
        UpdateBadge(StepBadge1, StepBadgeText1, 1);
        UpdateBadge(StepBadge2, StepBadgeText2, 2);
        UpdateBadge(StepBadge3, StepBadgeText3, 3);
        UpdateBadge(StepBadge4, StepBadgeText4, 4);

        BackBtn.IsEnabled = _currentStep > 1;
        NextBtn.Visibility = _currentStep < 4 ? Visibility.Visible : Visibility.Collapsed;
        FinishBtn.Visibility = _currentStep == 4 ? Visibility.Visible : Visibility.Collapsed;

        WizardFooterHint.Text = $"Schritt {_currentStep} von 4";

        // Step 4 is the summary step, so the default link and the summary text are refreshed on
        // every arrival there.
        if (_currentStep == 4)
        {
            // Standard-Quick-Links ergänzen falls leer
            var url = PublicUrlBox.Text.Trim();
            // A default link is added only when the list is empty and the public URL parses as an
            // absolute URI.
            if (_quickLinks.Count == 0 && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // Only http and https are accepted here, so other schemes never become a quick
                // link automatically.
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    // The label falls back to "Server" when no display name is entered.
                    _quickLinks.Add(new QuickLinkItem { Label = string.IsNullOrWhiteSpace(VpsDisplayNameBox.Text) ? "Server" : VpsDisplayNameBox.Text.Trim(), Url = url });
                    UpdateQuickLinksEmptyHint();
                }
            }
            BuildSummaryText();
        }
    }

    /// <summary>
    /// Three styles are used: the current step is cyan, earlier steps are green as done, and later
    /// steps are muted.
    /// </summary>
    private void UpdateBadge(Border border, TextBlock text, int stepNum)
    {
        if (stepNum == _currentStep)
        {
            border.Background = (Brush)FindResource("TnCardAltBrush");
            border.BorderBrush = (Brush)FindResource("TnCyanBrush");
            text.Foreground = (Brush)FindResource("TnCyanBrush");
        }
        else if (stepNum < _currentStep)
        {
            border.Background = (Brush)FindResource("TnCardAltBrush");
            border.BorderBrush = (Brush)FindResource("TnGreenBrush");
            text.Foreground = (Brush)FindResource("TnGreenBrush");
        }
        else
        {
            border.Background = (Brush)FindResource("TnCardBrush");
            border.BorderBrush = (Brush)FindResource("TnBorderBrush");
            text.Foreground = (Brush)FindResource("TnTextMutedBrush");
        }
    }

    /// <summary>
    /// Built from the live controls rather than _workingConfig, because the config is only updated
    /// on finish.
    /// </summary>
    private void BuildSummaryText()
    {
        var active = new List<string>();
        if (EnableGeminiCheck.IsChecked == true) active.Add("Gemini Usage");
        if (EnablePcVitalsCheck.IsChecked == true) active.Add("PC Vitals");
        if (EnableAudioMediaCheck.IsChecked == true) active.Add("Audio & Media");
        if (EnableDevPortsCheck.IsChecked == true) active.Add("Dev-Ports");
        if (EnableVpsCheck.IsChecked == true) active.Add("VPS & Docker");
        if (EnablePaperlessCheck.IsChecked == true) active.Add("Paperless-AI");

        var vpsDesc = EnableVpsCheck.IsChecked != true ? "Deaktiviert" : (!string.IsNullOrWhiteSpace(SshHostBox.Text) ? $"{VpsDisplayNameBox.Text.Trim()} via SSH '{SshHostBox.Text.Trim()}' (Disk: {VpsMountCombo.Text.Trim()})" : "Aktiv (noch kein SSH-Host eingetragen)");
        // Counts only the choices still ticked. Zero means the dashboard's automatic filtering is
        // described instead.
        var containerCount = _discoveredContainers.Count(c => c.IsPrimarySelected);
        var containerText = containerCount > 0 ? $"{containerCount} Haupt-Container ausgewählt" : "Automatische App/Infra-Erkennung";

        SummaryText.Text = $"• Titel: {(string.IsNullOrWhiteSpace(DashboardTitleBox.Text) ? "DASHBOARD" : DashboardTitleBox.Text.Trim())}\n" +
                           $"• Aktive Module: {(active.Count > 0 ? string.Join(", ", active) : "Keine")}\n" +
                           $"• Lokaler PC-Speicher: {GetSelectedTag(PcDriveCombo, "Automatisch")}\n" +
                           $"• VPS-Verbindung: {vpsDesc}\n" +
                           $"• Docker-Filter: {containerText}\n" +
                           $"• Quick-Links: {_quickLinks.Count} konfiguriert";
    }

    /// <summary>
    /// An item whose Tag is empty or whitespace yields the fallback, e.g. the automatic drive entry
    /// becomes "Automatisch".
    /// </summary>
    private static string GetSelectedTag(ComboBox combo, string fallback)
    {
        if (combo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag?.ToString() ?? "";
            return !string.IsNullOrWhiteSpace(tag) ? tag : fallback;
        }
        return fallback;
    }

    private SshConnectionProfile ReadProfileFromInputs()
    {
        // A failed parse leaves port at 0, and the clamp maps out-of-range input into 0..65535,
        // e.g. 70000 becomes 65535 and -5 becomes 0.
        int.TryParse(SshPortBox.Text.Trim(), out var port);
        return new SshConnectionProfile
        {
            Host = SshHostBox.Text.Trim(),
            User = SshUserBox.Text.Trim(),
            Port = Math.Clamp(port, 0, 65535),
            IdentityFile = SshKeyBox.Text.Trim()
        };
    }

    private void ApplyInputsToConfig()
    {
        // Marks setup as done. FinishBtn_Click calls this right before saving.
        _workingConfig.SetupCompleted = true;
        _workingConfig.DashboardTitle = string.IsNullOrWhiteSpace(DashboardTitleBox.Text) ? "DASHBOARD" : DashboardTitleBox.Text.Trim();

        _workingConfig.EnableGeminiModule = EnableGeminiCheck.IsChecked == true;
        _workingConfig.EnablePcVitalsModule = EnablePcVitalsCheck.IsChecked == true;
        _workingConfig.EnableAudioMediaModule = EnableAudioMediaCheck.IsChecked == true;
        _workingConfig.EnableDevPortsModule = EnableDevPortsCheck.IsChecked == true;
        _workingConfig.EnableVpsModule = EnableVpsCheck.IsChecked == true;
        // Paperless stays off unless the VPS module is on too, whatever its own checkbox shows.
        _workingConfig.EnablePaperlessAiModule = EnableVpsCheck.IsChecked == true && EnablePaperlessCheck.IsChecked == true;

        _workingConfig.CustomGeminiRootPath = GeminiRootBox.Text.Trim();
        // The automatic entry's empty Tag is stored as an empty drive string.
        _workingConfig.PcDiskDrive = (PcDriveCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        _workingConfig.DockMode = GetSelectedTag(DockModeCombo, "Floating");
        // If the selected tag is not numeric, the previous interval is kept unchanged.
        if (int.TryParse(GetSelectedTag(RefreshIntervalCombo, "20"), out var intSec)) _workingConfig.RefreshIntervalSeconds = intSec;
        _workingConfig.EnableNotifications = WizardNotificationsCheck.IsChecked == true;

        var profile = ReadProfileFromInputs();
        _workingConfig.SshHost = profile.Host;
        _workingConfig.SshUser = profile.User;
        _workingConfig.SshPort = profile.Port;
        _workingConfig.SshIdentityFile = profile.IdentityFile;

        // Fallback chain for the name: the entered display name, then the SSH host, then "MEIN
        // VPS".
        _workingConfig.VpsDisplayName = !string.IsNullOrWhiteSpace(VpsDisplayNameBox.Text) ? VpsDisplayNameBox.Text.Trim() : (!string.IsNullOrWhiteSpace(profile.Host) ? profile.Host : "MEIN VPS");
        _workingConfig.PublicBaseUrl = PublicUrlBox.Text.Trim();

        var mount = VpsMountCombo.Text.Trim();
        // A mount path rejected by IsSafeDiskMountPath is replaced by "/".
        _workingConfig.VpsDiskMountPath = SshConfigDiscoveryService.IsSafeDiskMountPath(mount) ? mount : "/";
        _workingConfig.PaperlessAiContainerName = !string.IsNullOrWhiteSpace(PaperlessContainerBox.Text) ? PaperlessContainerBox.Text.Trim() : "paperless-ai";

        // With no choices in the list, the previously saved PrimaryContainers are kept as they
        // are.
        if (_discoveredContainers.Count > 0)
        {
            _workingConfig.PrimaryContainers = _discoveredContainers.Where(c => c.IsPrimarySelected).Select(c => c.Name).ToList();
        }

        // Links with a blank label or URL are dropped, and the rest are trimmed into new objects.
        _workingConfig.QuickLinks = _quickLinks
            .Where(q => !string.IsNullOrWhiteSpace(q.Label) && !string.IsNullOrWhiteSpace(q.Url))
            .Select(q => new QuickLinkItem { Label = q.Label.Trim(), Url = q.Url.Trim() }).ToList();

        _workingConfig.Normalize();
    }

    // Event-Handler

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Starts a window drag from the header only while the left button is still held.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { }
        }
    }

    private void GeminiRootBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped during construction, when setting the text from the config also raises this
        // event.
        if (IsLoaded) UpdateGeminiDetectionBanner();
    }

    private void BrowseGeminiRootBtn_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Wähle deinen .gemini Ordner (oder leer lassen für Standard ~/.gemini)",
            UseDescriptionForTitle = true
        };
        // The dialog opens at the current folder only if that folder exists.
        if (Directory.Exists(GeminiRootBox.Text)) dlg.SelectedPath = GeminiRootBox.Text;
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            GeminiRootBox.Text = dlg.SelectedPath;
            UpdateGeminiDetectionBanner();
        }
    }

    /// <summary>
    /// The alias button's Tag carries the host alias discovered from the SSH config.
    /// </summary>
    private void SshAliasPickBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string alias)
        {
            SshHostBox.Text = alias;
            // User and port are cleared so the profile carries only the alias as host.
            SshUserBox.Text = ""; SshPortBox.Text = "";
            // An existing custom display name is kept. Only a blank name or the "MEIN VPS" default
            // is replaced by the upper-cased alias.
            if (string.IsNullOrWhiteSpace(VpsDisplayNameBox.Text) || VpsDisplayNameBox.Text == "MEIN VPS")
                VpsDisplayNameBox.Text = alias.ToUpperInvariant();
        }
    }

    private void BrowseSshKeyBtn_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Title = "SSH Private-Key-Datei auswählen",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
            Filter = "Alle Dateien (*.*)|*.*"
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SshKeyBox.Text = dlg.FileName;
        }
    }

    /// <summary>
    /// async void because it is an event handler, so all failures must be caught inside it and
    /// shown in the status text.
    /// </summary>
    private async void TestVpsBtn_Click(object sender, RoutedEventArgs e)
    {
        var profile = ReadProfileFromInputs();
        if (!profile.IsConfigured)
        {
            VpsTestStatusText.Text = "⚠ Bitte zuerst einen SSH-Host oder Alias eingeben.";
            VpsTestStatusText.Foreground = (Brush)FindResource("TnAmberBrush");
            return;
        }

        // Disabled for the duration of the probe so a second click cannot start an overlapping
        // probe. The finally block always re-enables it.
        TestVpsBtn.IsEnabled = false;
        VpsTestStatusText.Text = "Verbinde via SSH & scanne Docker-Container...";
        VpsTestStatusText.Foreground = (Brush)FindResource("TnCyanBrush");

        try
        {
            // The saved PrimaryContainers are passed, not the wizard's current choices.
            var result = await SshConfigDiscoveryService.ProbeVpsAsync(_vpsService, profile, _workingConfig.PrimaryContainers);
            if (!result.Success)
            {
                VpsTestStatusText.Text = "✕ " + result.Message;
                VpsTestStatusText.Foreground = (Brush)FindResource("TnRedBrush");
                return;
            }

            VpsTestStatusText.Text = "✓ " + result.Message;
            VpsTestStatusText.Foreground = (Brush)FindResource("TnGreenBrush");

            // Defaults setzen falls leer
            if (string.IsNullOrWhiteSpace(VpsDisplayNameBox.Text) || VpsDisplayNameBox.Text == "MEIN VPS")
                VpsDisplayNameBox.Text = result.RemoteHostname.ToUpperInvariant();

            // Disk-Mounts befüllen
            var current = VpsMountCombo.Text;
            VpsMountCombo.Items.Clear();
            foreach (var m in result.DiskMountPoints) VpsMountCombo.Items.Add(m);
            // The user's current mount is kept if the server reports it. Otherwise the field falls
            // back to "/".
            VpsMountCombo.Text = result.DiskMountPoints.Contains(current) ? current : "/";

            // Container befüllen
            _discoveredContainers = result.Containers;
            DiscoveredContainersControl.ItemsSource = _discoveredContainers;
            ContainerPickerHint.Text = _discoveredContainers.Count > 0
                ? $"{_discoveredContainers.Count} Container erkannt. Wähle deine wichtigsten Apps aus (Datenbanken & Proxys sind automatisch vorgefiltert):"
                : "Keine Docker-Container auf diesem Server gefunden (VPS CPU/RAM/Disk funktioniert trotzdem!).";

            // Detection only switches Paperless on and fills the name. A negative result never
            // switches it off.
            if (result.PaperlessAiDetected)
            {
                EnablePaperlessCheck.IsChecked = true;
                PaperlessContainerBox.Text = result.DetectedPaperlessContainer;
                PaperlessNameRow.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            VpsTestStatusText.Text = "✕ Fehler: " + ex.Message;
            VpsTestStatusText.Foreground = (Brush)FindResource("TnRedBrush");
        }
        finally
        {
            TestVpsBtn.IsEnabled = true;
        }
    }

    private void AddQuickLinkBtn_Click(object sender, RoutedEventArgs e)
    {
        var label = NewLinkLabelBox.Text.Trim();
        var url = NewLinkUrlBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("Bitte sowohl einen Namen als auch eine URL eingeben.", "Quick-Link", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        _quickLinks.Add(new QuickLinkItem { Label = label, Url = url });
        NewLinkLabelBox.Text = "";
        NewLinkUrlBox.Text = "";
        UpdateQuickLinksEmptyHint();
        // Safe to call on any step, since it only rewrites the summary text.
        BuildSummaryText(); // Update live wenn man auf 4 ist
    }

    private void RemoveQuickLinkBtn_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button's Tag holds the QuickLinkItem it belongs to.
        if (sender is Button btn && btn.Tag is QuickLinkItem item)
        {
            _quickLinks.Remove(item);
            UpdateQuickLinksEmptyHint();
            BuildSummaryText();
        }
    }

    private void UpdateQuickLinksEmptyHint()
    {
        QuickLinksEmptyHint.Visibility = _quickLinks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep > 1)
        {
            _currentStep--;
            UpdateStepView();
        }
    }

    private void NextBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep < 4)
        {
            _currentStep++;
            UpdateStepView();
        }
    }

    /// <summary>
    /// Order matters: the controls are copied and normalized before saving, so the file and
    /// ResultConfig hold the same values.
    /// </summary>
    private void FinishBtn_Click(object sender, RoutedEventArgs e)
    {
        ApplyInputsToConfig();
        _workingConfig.Save();
        
        // Auto-Start setzen falls ausgewählt
        DesktopWidgetInterop.SetAutoStart(WizardAutoStartCheck.IsChecked == true);

        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only the working copy holds the wizard's changes, so closing here leaves the caller's
        // config as it was.
        DialogResult = false;
        Close();
    }

    private void SaveVisualCapture(string outputPath)
    {
        try
        {
            UpdateLayout();
            // Renders at 1.5 times the layout size, e.g. a 640×480 window becomes a 960×720
            // bitmap. Math.Max keeps each side at least 1 pixel.
            int width = Math.Max(1, (int)Math.Ceiling(ActualWidth * 1.5));
            int height = Math.Max(1, (int)Math.Ceiling(ActualHeight * 1.5));

            // The DPI of 96×1.5=144 matches the enlarged pixel size, so the content fills the
            // bitmap at the same layout scale.
            var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96 * 1.5, 96 * 1.5, System.Windows.Media.PixelFormats.Pbgra32);
            renderBitmap.Render(WizardRootBorder);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));

            var directory = Path.GetDirectoryName(outputPath);
            // Missing parent folders are created. A bare file name has no directory part and is
            // written to the working directory.
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            // FileMode.Create overwrites any existing file at the path.
            using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
        }
        catch { }
    }
}
