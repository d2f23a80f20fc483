/*
 * The window drives the whole dashboard from the WidgetConfig it is given. It builds the services
 * from that config, then three DispatcherTimers do the recurring work. The poll timer, with a
 * configurable interval, calls RefreshAllAsync for the local Gemini scan and the SSH poll of the
 * server. A fixed 2-second timer gathers PC vitals, audio state and dev ports on a worker thread,
 * and a 1-second timer counts down the focus timer. Each snapshot goes to a Render method that
 * writes named XAML elements directly, then to an Evaluate method that compares it with stored
 * baseline state to decide on tray notifications and toasts. Nearly every setting change is
 * written to _config and saved at once, and tray events are marshalled with Dispatcher.Invoke
 * because all of this must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GeminiServerWidget.Helpers;
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;
using GeminiServerWidget.Views;

namespace GeminiServerWidget
{
    /// <summary>
    /// Gemini Server Monitor — Modernes AppBar-Dashboard mit Modul-Filtern, Top-Processes,
    /// kompaktem Layout und Docker-Container-Aktionen.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Not readonly because a confirmed setup wizard replaces the whole config object; every
        /// handler reads settings through this field, so they pick up the replacement
        /// automatically.
        /// </summary>
        private WidgetConfig _config;
        private readonly LocalGeminiService _localGeminiService;
        private readonly VpsMonitorService _vpsService;
        private readonly WindowsSystemService _pcService;
        private readonly WindowsAudioMediaService _audioService;
        private readonly AppBarDockManager _dockManager;
        private readonly TrayIconManager _trayManager;
        
        /// <summary>
        /// Ticks of all four DispatcherTimers run on the UI thread, so their handlers may touch
        /// controls directly.
        /// </summary>
        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _localPcTimer;
        private readonly DispatcherTimer _pomodoroTimer;
        private readonly DispatcherTimer _toastTimer;
        
        /// <summary>
        /// Reentrancy guard for RefreshAllAsync: a timer tick, button click or tray request that
        /// arrives while a refresh is still awaiting is dropped instead of starting a second,
        /// overlapping poll.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Set while RenderAudioMedia writes the slider from a snapshot, so
        /// MasterVolumeSlider_ValueChanged can tell a programmatic update from a user drag and does
        /// not send the value back to the audio service.
        /// </summary>
        private bool _isUpdatingVolumeSlider;
        /// <summary>
        /// False until OnWindowLoaded. Slider ValueChanged handlers and SaveGeometryDebounced check
        /// it, so values set during construction and initial layout are not saved back into the
        /// config.
        /// </summary>
        private bool _uiInitialized;
        /// <summary>
        /// Read once in OnWindowLoaded and then set to null, so the PNG capture is written only
        /// once per window instance.
        /// </summary>
        private string? _initialCapturePath;
        /// <summary>
        /// Toggled by the stats button; while true, each VPS poll also fetches per-container CPU
        /// and memory figures.
        /// </summary>
        private bool _showContainerStats;
        private bool _showTopProcesses;

        private LocalGeminiSnapshot? _lastLocalSnapshot;
        private VpsSnapshot? _lastVpsSnapshot;
        private List<DockerContainerItem> _allContainers = new();
        /// <summary>
        /// Container name to CPU and memory text, compared case-insensitively so the keys match
        /// container names whatever their casing; it is replaced wholesale, never merged.
        /// </summary>
        private Dictionary<string, (string CpuPercent, string MemUsage)> _containerStats = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each sparkline keeps the 20 newest samples. At the fixed 2-second PC timer that is about
        /// 40 seconds of history; the VPS lines cover 20 poll intervals, so at 30 s that is 10
        /// minutes.
        /// </summary>
        private const int SparklineMaxPoints = 20;
        private readonly Queue<double> _cpuHistory = new();
        private readonly Queue<double> _ramHistory = new();
        private readonly Queue<double> _pcCpuHistory = new();
        private readonly Queue<double> _pcRamHistory = new();
        private bool _isRefreshingLocalPc;

        private bool _pomodoroRunning;
        private bool _pomodoroIsBreak;
        private int _pomodoroDurationMinutes = 25;
        private TimeSpan _pomodoroRemaining = TimeSpan.FromMinutes(25);

        /// <summary>
        /// Holds the online state of the previous VPS poll so EvaluateVpsAlerts notifies only on a
        /// transition; the first evaluation overwrites it as the baseline, so the initial value is
        /// never compared.
        /// </summary>
        private bool _lastVpsOnlineState = true;
        private bool _hasBaselineVpsState;
        private bool _diskAlertActive;
        /// <summary>
        /// Names of containers already reported as stopped or unhealthy; one notification per
        /// problem until the container recovers and leaves the set.
        /// </summary>
        private readonly HashSet<string> _alertedContainerIssues = new(StringComparer.OrdinalIgnoreCase);
        
        // Track previous quotas to decide when to dispatch threshold alert
        private readonly Dictionary<string, double> _lastQuotaPercentByLabel = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Quota labels that already got a low-quota alert; the bucket must recover above the
        /// threshold plus 5 points before it can alert again.
        /// </summary>
        private readonly HashSet<string> _alertedLowQuotaBuckets = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// False until the first quota evaluation with live data; that first pass only records
        /// state, so buckets that are already low at startup do not raise alerts.
        /// </summary>
        private bool _hasBaselineQuotaState;

        /// <summary>
        /// Any dock mode other than Floating counts as docked; dragging, resizing, geometry saving
        /// and the desktop pin layer all check this.
        /// </summary>
        private bool IsDocked => AppBarDockManager.ParseDockMode(_config.DockMode) != DockEdge.Floating;

        /// <summary>
        /// InitializeComponent must run first because ApplyInitialWindowGeometry writes named XAML
        /// elements; the timers are created only afterwards, which is why
        /// ApplyConfiguredPresentation null-checks _pollTimer.
        /// </summary>
        public MainWindow(WidgetConfig config, string? initialCapturePath = null)
        {
            _initialCapturePath = initialCapturePath;
            InitializeComponent();

            _config = config;
            _localGeminiService = new LocalGeminiService
            {
                CustomGeminiRootPath = _config.CustomGeminiRootPath,
                CustomCliSettingsPath = _config.CustomCliSettingsPath
            };
            _vpsService = new VpsMonitorService();
            _pcService = new WindowsSystemService();
            _audioService = new WindowsAudioMediaService();
            _dockManager = new AppBarDockManager(this);
            _trayManager = new TrayIconManager();

            // The timer starts in focus mode with the configured focus length, e.g. 25 minutes
            // gives a display of 25:00.
            _pomodoroDurationMinutes = _config.PomodoroFocusMinutes;
            _pomodoroRemaining = TimeSpan.FromMinutes(_pomodoroDurationMinutes);

            // Runs before _pollTimer exists, so the interval assignment inside
            // ApplyConfiguredPresentation is skipped here and set by the timer initializer below
            // instead.
            ApplyInitialWindowGeometry();

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_config.RefreshIntervalSeconds) };
            // Overlapping ticks are harmless: RefreshAllAsync returns at once while a previous
            // refresh still runs.
            _pollTimer.Tick += async (_, __) => await RefreshAllAsync();

            // Fixed 2-second period regardless of the configured refresh interval;
            // RefreshLocalPcAndAudioAsync has its own reentrancy guard.
            _localPcTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _localPcTimer.Tick += async (_, __) => await RefreshLocalPcAndAudioAsync();

            _pomodoroTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pomodoroTimer.Tick += PomodoroTimer_Tick;

            // One-shot timer: the tick stops itself and hides the banner, and ShowToast restarts
            // it for every new message.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
            _toastTimer.Tick += (_, __) =>
            {
                _toastTimer.Stop();
                ToastBanner.Visibility = Visibility.Collapsed;
            };

            WireTrayEvents();

            // SourceInitialized fires before Loaded and is the first point where the window handle
            // exists, which the dock manager and desktop-layer calls need.
            SourceInitialized += OnWindowSourceInitialized;
            Loaded += OnWindowLoaded;
            // Closing stops the timers and disposes the dock manager; the same steps are repeated
            // in the tray exit handler, which additionally saves the config and disposes the tray
            // icon.
            Closing += (_, __) =>
            {
                _pollTimer.Stop();
                _localPcTimer.Stop();
                _pomodoroTimer.Stop();
                _dockManager.Dispose();
            };

            // Every move or resize event goes through SaveGeometryDebounced, whose guards skip
            // saving before Loaded, while docked, and while the dock manager itself is moving the
            // window.
            LocationChanged += (_, __) => SaveGeometryDebounced();
            SizeChanged += (_, __) => SaveGeometryDebounced();
        }

        private void ApplyInitialWindowGeometry()
        {
            // Width is clamped to MinWidth..700 and height to MinHeight..work-area height minus
            // 20, so a stale config from a larger screen cannot open an oversized window.
            Width = Math.Clamp(_config.WindowWidth, MinWidth, 700);
            Height = Math.Clamp(_config.WindowHeight, MinHeight, SystemParameters.WorkArea.Height - 20);

            // A null WindowLeft means no saved position: the window goes to the top-right of
            // the work area with a 22 px inset, never closer than 16 px to the screen edge.
            // Example: work area right 1920, width 420 gives Left = 1920 − 420 − 22 = 1478. A
            // negative saved position, on a monitor left of the primary one, is restored as is.
            if (_config.WindowLeft is not double savedLeft)
            {
                Left = Math.Max(16, SystemParameters.WorkArea.Right - Width - 22);
                Top = Math.Max(16, SystemParameters.WorkArea.Top + 22);
            }
            else
            {
                Left = savedLeft;
                Top = _config.WindowTop;
            }

            RootBorder.Opacity = _config.Opacity;
            // Setting the slider raises OpacitySlider_ValueChanged, which updates the border and
            // label but does not save because _uiInitialized is still false.
            OpacitySlider.Value = _config.Opacity;
            OpacityValText.Text = $"{(int)Math.Round(_config.Opacity * 100)}%";

            ActiveIntervalLabel.Text = $"({_config.RefreshIntervalSeconds}s)";

            PinDesktopCheck.IsChecked = _config.PinToDesktopBottom;
            // The autostart checkbox reflects the real Windows setting read through
            // DesktopWidgetInterop, not a config value.
            AutoStartCheck.IsChecked = DesktopWidgetInterop.IsAutoStartEnabled();
            NotificationsCheck.IsChecked = _config.EnableNotifications;
            AppBarReserveCheck.IsChecked = _config.UseAppBarReservation;

            // Clamped to 360..560, the same range as the XAML slider, so the label shows the value
            // the slider really holds.
            DockWidthSlider.Value = Math.Clamp(_config.DockWidth, 360, 560);
            DockWidthValText.Text = $"{(int)Math.Round(DockWidthSlider.Value)}px";

            // Order matters: the monitor list and presentation are set first, then the lock and
            // dock visuals, which both read the dock mode, then the section filter and card
            // collapse states, which decide what is visible.
            PopulateMonitorChoices();
            ApplyConfiguredPresentation();
            UpdateLockVisualState();
            UpdateDockVisualState();
            ApplySectionFilter();
            ApplyCardCollapseStates();
            UpdatePomodoroDisplay();
        }

        /// <summary>
        /// Called at startup and after the setup wizard. It pushes the custom paths into the Gemini
        /// service again because the wizard may have replaced _config with different paths.
        /// </summary>
        private void ApplyConfiguredPresentation()
        {
            _localGeminiService.CustomGeminiRootPath = _config.CustomGeminiRootPath;
            _localGeminiService.CustomCliSettingsPath = _config.CustomCliSettingsPath;

            // A blank title falls back to DASH; otherwise it is trimmed and upper-cased for the
            // header, while the tooltip and window Title keep the text as typed.
            HeaderTitleText.Text = string.IsNullOrWhiteSpace(_config.DashboardTitle)
                ? "DASH"
                : _config.DashboardTitle.Trim().ToUpperInvariant();
            HeaderTitleText.ToolTip = _config.DashboardTitle;
            Title = _config.DashboardTitle;

            VpsHeaderText.Text = _config.GetEffectiveVpsHeaderTitle();
            VpsDiskLabelText.Text = "DISK (" + _config.VpsDiskMountPath + ")";

            var showVps = _config.EnableVpsModule;
            VpsStatusBadge.Visibility = showVps ? Visibility.Visible : Visibility.Collapsed;
            VpsQuickActionsHeader.Visibility = showVps ? Visibility.Visible : Visibility.Collapsed;
            VpsQuickActionsPanel.Visibility = showVps ? Visibility.Visible : Visibility.Collapsed;

            var profile = _config.GetSshProfile();
            // The SSH button needs both the VPS module and a configured profile; the tooltip is
            // still set so it is correct if the button appears later.
            OpenSshBtn.Visibility = showVps && profile.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
            OpenSshBtn.ToolTip = profile.IsConfigured ? "SSH-Terminal zu " + profile.BuildTargetArgument() + " öffnen" : "Kein SSH-Host konfiguriert";

            // ToList hands the ItemsControl a snapshot, so later changes to the config collection
            // do not alter the footer until this method runs again.
            FooterQuickLinksControl.ItemsSource = _config.QuickLinks.ToList();

            GeminiCardBorder.Visibility = _config.EnableGeminiModule ? Visibility.Visible : Visibility.Collapsed;
            // The Paperless card needs the VPS module as well, since its data only arrives inside
            // the VPS snapshot.
            PaperlessCardBorder.Visibility = (_config.EnableVpsModule && _config.EnablePaperlessAiModule) ? Visibility.Visible : Visibility.Collapsed;

            PcVitalsCardBorder.Visibility = _config.EnablePcVitalsModule ? Visibility.Visible : Visibility.Collapsed;
            AudioMediaCardBorder.Visibility = _config.EnableAudioMediaModule ? Visibility.Visible : Visibility.Collapsed;
            DevPortsCardBorder.Visibility = _config.EnableDevPortsModule ? Visibility.Visible : Visibility.Collapsed;

            ActiveIntervalLabel.Text = $"({_config.RefreshIntervalSeconds}s)";
            // The null check covers the constructor path, where this runs before the poll timer is
            // created.
            if (_pollTimer is not null) _pollTimer.Interval = TimeSpan.FromSeconds(_config.RefreshIntervalSeconds);
        }

        /// <summary>
        /// Initializes docking with the real window handle, then applies the dock and layer state,
        /// which both depend on that handle.
        /// </summary>
        private void OnWindowSourceInitialized(object? sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            _dockManager.Initialize(hwnd);

            // Whenever the dock manager asks for a layout reapply, only the visuals (corner
            // radius, dock button, preset highlights) are refreshed here.
            _dockManager.LayoutReapplyRequested += () => UpdateDockVisualState();

            // The predicate reads _config each time it is invoked, so the gadget behaviour follows
            // later setting changes: pinned only when desktop-pinning is on, always-on-top is off
            // and the window is floating.
            DesktopWidgetInterop.AttachAsDesktopGadget(this, () => _config.PinToDesktopBottom && !_config.AlwaysOnTop && !IsDocked);
            ApplyDockLayout();
            ApplyDesktopPinLayer();
        }

        /// <summary>
        /// async void because it is an event handler. _uiInitialized is set first so later slider
        /// and geometry changes are saved. Both refreshes complete before the timers start, so the
        /// first timed poll comes one full interval after startup.
        /// </summary>
        private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            _uiInitialized = true;
            SyncTrayMenuState();
            await Task.WhenAll(RefreshAllAsync(), RefreshLocalPcAndAudioAsync());
            
            if (!string.IsNullOrWhiteSpace(_initialCapturePath))
            {
                var capturePath = _initialCapturePath;
                _initialCapturePath = null;
                // Queued at ContextIdle, so the capture runs after pending layout and render work
                // for the freshly loaded data has been processed.
                await Dispatcher.InvokeAsync(() => SaveVisualCapture(capturePath!), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            _pollTimer.Start();
            _localPcTimer.Start();
        }

        /// <summary>
        /// Renders only RootBorder to a PNG at 1.5× scale and 144 DPI (96 × 1.5), so the image
        /// keeps its logical size at a higher pixel density. Example: a 420 × 800 window gives a
        /// 630 × 1200 px bitmap. Any error is swallowed and no file results.
        /// </summary>
        private void SaveVisualCapture(string outputPath)
        {
            try
            {
                // Forces a layout pass so ActualWidth and ActualHeight are current before the
                // bitmap is sized.
                UpdateLayout();
                var pixelWidth = Math.Max(1, (int)Math.Ceiling(ActualWidth * 1.5));
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(ActualHeight * 1.5));

                var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    pixelWidth, pixelHeight, 144, 144, System.Windows.Media.PixelFormats.Pbgra32);
                renderTarget.Render(RootBorder);

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));

                var directory = System.IO.Path.GetDirectoryName(outputPath);
                // Creates the target folder first; a bare file name has no directory part and is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                using var fs = new System.IO.FileStream(outputPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                encoder.Save(fs);
            }
            catch { }
        }

        #region Tray & Refresh

        /// <summary>
        /// Tray events may be raised outside the WPF dispatcher, so every handler marshals its work
        /// with Dispatcher.Invoke before touching the window or config.
        /// </summary>
        private void WireTrayEvents()
        {
            _trayManager.ShowRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Hiding to the tray drops the dock registration, so a docked window is docked
                    // again here. It is activated only when not pinned to the desktop, so a pinned
                    // widget is not pulled in front of other windows.
                    Show();
                    if (IsDocked) ApplyDockLayout();
                    if (!_config.PinToDesktopBottom) Activate();
                });
            };

            _trayManager.RefreshRequested += () => Dispatcher.Invoke(async () =>
            {
                // Runs the server refresh and the local PC refresh together; each has its own
                // reentrancy guard.
                await Task.WhenAll(RefreshAllAsync(), RefreshLocalPcAndAudioAsync());
            });

            _trayManager.OpenWizardRequested += () =>
            {
                Dispatcher.Invoke(OpenSetupWizardInteractive);
            };

            _trayManager.DockModeRequested += (mode) =>
            {
                Dispatcher.Invoke(() => SetDockMode(mode));
            };

            _trayManager.SnapCompanionRequested += () =>
            {
                Dispatcher.Invoke(SnapCompanionToSide);
            };

            _trayManager.ToggleLockRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Same toggle as LockBtn_Click but without a toast; the tray menu is synced
                    // afterwards so its check mark matches.
                    _config.LockPosition = !_config.LockPosition;
                    _config.Save();
                    UpdateLockVisualState();
                    SyncTrayMenuState();
                });
            };

            _trayManager.TogglePinDesktopRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The checkbox is updated by hand because this path does not go through
                    // PinDesktopCheck_Click.
                    _config.PinToDesktopBottom = !_config.PinToDesktopBottom;
                    PinDesktopCheck.IsChecked = _config.PinToDesktopBottom;
                    ApplyDesktopPinLayer();
                    _config.Save();
                    SyncTrayMenuState();
                });
            };

            _trayManager.ToggleAutoStartRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Toggles from the actual autostart state rather than the checkbox, so the two
                    // cannot drift apart.
                    var enabled = !DesktopWidgetInterop.IsAutoStartEnabled();
                    DesktopWidgetInterop.SetAutoStart(enabled);
                    AutoStartCheck.IsChecked = enabled;
                    SyncTrayMenuState();
                });
            };

            _trayManager.ToggleNotificationsRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    _config.EnableNotifications = !_config.EnableNotifications;
                    NotificationsCheck.IsChecked = _config.EnableNotifications;
                    _config.Save();
                    SyncTrayMenuState();
                    // The confirmation toast is shown even when notifications are now muted,
                    // because toasts are in-window and not tray notifications.
                    ShowToast(_config.EnableNotifications ? "Benachrichtigungen aktiviert" : "Benachrichtigungen stummgeschaltet");
                });
            };

            _trayManager.OpenSshRequested += () =>
            {
                Dispatcher.Invoke(() => _vpsService.OpenSshTerminal(_config.GetSshProfile()));
            };

            _trayManager.ExitRequested += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Full shutdown: the same cleanup as Closing plus saving the config and
                    // removing the tray icon before Application.Shutdown ends the process.
                    _pollTimer.Stop();
                    _localPcTimer.Stop();
                    _pomodoroTimer.Stop();
                    _dockManager.Dispose();
                    _config.Save();
                    _trayManager.Dispose();
                    Application.Current.Shutdown();
                });
            };
        }

        /// <summary>
        /// The local scan and the VPS poll are started together and awaited as a pair. The button
        /// stays disabled and the guard flag stays set until both finish; the finally block resets
        /// them even if one throws.
        /// </summary>
        public async Task RefreshAllAsync()
        {
            if (_isRefreshing) return;
            _isRefreshing = true;
            RefreshBtn.IsEnabled = false;

            try
            {
                var localTask = RefreshLocalGeminiAsync();
                var vpsTask = RefreshVpsAsync();
                await Task.WhenAll(localTask, vpsTask);

                // Synced only after both parts finish, because the tray tooltip combines VPS and
                // Gemini status.
                SyncTrayMenuState();
            }
            finally
            {
                RefreshBtn.IsEnabled = true;
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Does nothing when the module is disabled. On success the snapshot is stored for the tray
        /// status, rendered, then checked for quota alerts; any exception becomes a red toast and
        /// the previous display stays.
        /// </summary>
        private async Task RefreshLocalGeminiAsync()
        {
            if (!_config.EnableGeminiModule) return;

            try
            {
                var snapshot = await _localGeminiService.CollectSnapshotAsync();
                _lastLocalSnapshot = snapshot;
                RenderLocalGemini(snapshot);
                EvaluateGeminiAlerts(snapshot);
            }
            catch (Exception ex)
            {
                ShowToast("Gemini-Scan-Fehler: " + ex.Message, isError: true);
            }
        }

        private async Task RefreshVpsAsync()
        {
            if (!_config.EnableVpsModule) return;

            try
            {
                var profile = _config.GetSshProfile();
                // One SSH poll gathers host metrics, containers and, when enabled, the
                // Paperless-AI figures for the named container.
                var vps = await _vpsService.PollVpsAsync(profile, _config.PublicBaseUrl, _config.VpsDiskMountPath,
                    _config.PrimaryContainers, _config.EnablePaperlessAiModule, _config.PaperlessAiContainerName);
                
                // Fetch real-time container stats if toggled
                if (_showContainerStats && vps.IsOnline)
                {
                    var stats = await _vpsService.FetchContainerStatsAsync(profile);
                    // An empty stats result keeps the previous dictionary, so a single failed
                    // docker stats call does not blank all rows.
                    if (stats.Count > 0) _containerStats = stats;
                }
                
                // Stats are applied before the snapshot is stored and rendered, so the container
                // list shows the figures on first display.
                ApplyStatsToContainers(vps.Containers);
                _lastVpsSnapshot = vps;
                // Rendering comes before alert evaluation, so the UI already shows the state a
                // notification refers to.
                RenderVpsAndPaperless(vps);
                EvaluateVpsAlerts(vps);
            }
            catch (Exception ex)
            {
                ShowToast("VPS-Refresh-Fehler: " + ex.Message, isError: true);
            }
        }

        #endregion

        #region Gemini & VPS Rendering

        /// <summary>
        /// The quota badge has three states: live when the language server answers, Cache with the
        /// age of the saved quota cache, and Offline when neither is available.
        /// </summary>
        private void RenderLocalGemini(LocalGeminiSnapshot snap)
        {
            string label;
            if (snap.LanguageServerOnline)
            {
                label = "Live";
                LocalQuotaBadgeText.Foreground = (System.Windows.Media.Brush)FindResource("TnGreenBrush");
                LocalQuotaBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0x9e, 0xce, 0x6a));
            }
            else if (snap.QuotaCacheSavedAtUtc is not null)
            {
                var age = LocalGeminiService.FormatRelativeAge(snap.QuotaCacheSavedAtUtc.Value);
                label = $"Cache ({age})";
                LocalQuotaBadgeText.Foreground = (System.Windows.Media.Brush)FindResource("TnAmberBrush");
                LocalQuotaBadgeBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0xe0, 0xaf, 0x68));
            }
            else
            {
                label = "Offline";
                LocalQuotaBadgeText.Foreground = (System.Windows.Media.Brush)FindResource("TnTextMutedBrush");
                LocalQuotaBadgeBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("TnBorderBrush");
            }
            // The plan tier leads the badge text when present; otherwise a fixed product label is
            // used.
            LocalQuotaBadgeText.Text = string.IsNullOrWhiteSpace(snap.PlanTier) ? "Antigravity · " + label : snap.PlanTier + " · " + label;

            // Activity status
            if (snap.LastTurnUtc.HasValue)
            {
                var delta = DateTimeOffset.UtcNow - snap.LastTurnUtc.Value;
                var age = LocalGeminiService.FormatRelativeAge(snap.LastTurnUtc.Value);
                // Chat count is added only when above zero, with singular for exactly one.
                var chatInfo = snap.TodayActiveSessions > 0 ? $" · {snap.TodayActiveSessions} {(snap.TodayActiveSessions == 1 ? "Chat" : "Chats")} heute" : "";
                LocalActivityText.Text = $"Letzter Turn {age}{chatInfo}";

                // Activity dot: a turn within the last 10 minutes is green, within the last hour
                // cyan, older than that muted. Example: a turn 25 minutes ago gives cyan.
                LocalActivityDot.Fill = delta.TotalMinutes <= 10
                    ? (System.Windows.Media.Brush)FindResource("TnGreenBrush")
                    : delta.TotalHours <= 1
                        ? (System.Windows.Media.Brush)FindResource("TnCyanBrush")
                        : (System.Windows.Media.Brush)FindResource("TnTextMutedBrush");
            }
            else
            {
                LocalActivityText.Text = "Keine aktuellen Turns gefunden";
                LocalActivityDot.Fill = (System.Windows.Media.Brush)FindResource("TnTextMutedBrush");
            }

            // Cost estimation display
            if (snap.TodayEstimatedCostEur >= 0.01)
            {
                // Amounts under 0.01 € count as none. Today's value is preferred; if it is too
                // small the 7-day value is shown with a 7T prefix, e.g. today 0.004 € and week
                // 1.37 € gives "7T ≈ 1.37 €"; otherwise the text and tooltip are cleared.
                LocalCostEstimateText.Text = $"≈ {snap.TodayEstimatedCostEur:0.00} € Wert";
                LocalCostEstimateText.ToolTip = $"Geschätzter API-Listenwert heute: {snap.TodayEstimatedCostEur:0.00} €\nDurch Cache gespart: {snap.TodayCacheSavingsEur:0.00} €\n7-Tage API-Wert: {snap.WeekEstimatedCostEur:0.00} €";
            }
            else if (snap.WeekEstimatedCostEur >= 0.01)
            {
                LocalCostEstimateText.Text = $"7T ≈ {snap.WeekEstimatedCostEur:0.00} €";
                LocalCostEstimateText.ToolTip = $"Geschätzter 7-Tage API-Listenwert: {snap.WeekEstimatedCostEur:0.00} €";
            }
            else
            {
                LocalCostEstimateText.Text = "";
                LocalCostEstimateText.ToolTip = null;
            }

            // Quotas
            QuotaItemsControl.ItemsSource = snap.Quotas;

            // Tokens & Cache Details
            LocalTodayTotalText.Text = LocalGeminiService.FormatCompactTokens(snap.TodayTotalTokens);
            // Compact figures go into the tile text, while the tooltip shows exact counts with
            // thousands separators.
            LocalTodaySubText.Text = LocalGeminiService.FormatCompactTokens(snap.TodayInputTokens) + " In · " + LocalGeminiService.FormatCompactTokens(snap.TodayOutputTokens) + " Out";
            LocalTodayTile.ToolTip = $"Heute ({snap.TodaySteps} Turns):\n• Input: {snap.TodayInputTokens:N0}\n• Cache: {snap.TodayCacheTokens:N0}\n• Output: {snap.TodayOutputTokens:N0}\n• Geschätzter API-Wert: ~{snap.TodayEstimatedCostEur:0.00} €";

            // The tile rounds the hit ratio to whole percent; the tooltip keeps one decimal.
            LocalCachePctText.Text = $"{snap.TodayCacheHitRatio:0}%";
            // Savings are appended only when they reach at least 0.01 €; otherwise the tile just
            // labels the cached token count.
            LocalCacheSubText.Text = snap.TodayCacheSavingsEur >= 0.01
                ? $"{LocalGeminiService.FormatCompactTokens(snap.TodayCacheTokens)} · -{snap.TodayCacheSavingsEur:0.00}€"
                : LocalGeminiService.FormatCompactTokens(snap.TodayCacheTokens) + " Cache";
            LocalCacheTile.ToolTip = $"Cache-Trefferquote heute: {snap.TodayCacheHitRatio:0.0}%\nGecachte Tokens: {snap.TodayCacheTokens:N0}\nGeschätzte Ersparnis: ~{snap.TodayCacheSavingsEur:0.00} €";

            LocalWeekTotalText.Text = LocalGeminiService.FormatCompactTokens(snap.WeekTotalTokens);
            LocalWeekSubText.Text = snap.WeekEstimatedCostEur >= 0.01
                ? $"{snap.WeekSteps} Turns · ~{snap.WeekEstimatedCostEur:0.00}€"
                : $"{snap.WeekSteps} Turns";
            LocalWeekTile.ToolTip = $"Letzte 7 Tage ({snap.WeekSteps} Turns):\n• Gesamt: {snap.WeekTotalTokens:N0} Tokens\n• Geschätzter API-Wert: ~{snap.WeekEstimatedCostEur:0.00} €";

            // Weekly bars
            SevenDayBarsControl.ItemsSource = snap.Last7Days;

            // Top models
            if (snap.TopModels.Count > 0)
            {
                // The top-models panel collapses when the snapshot has no model entries, instead
                // of showing an empty list.
                TopModelsControl.ItemsSource = snap.TopModels;
                TopModelsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                TopModelsPanel.Visibility = Visibility.Collapsed;
            }

            // Active CLI model
            ModelPickerToggle.Content = snap.ActiveCliModel;
            // Rebuilt on every render so the model picker always lists the service's current known
            // models.
            ModelChoicesList.ItemsSource = _localGeminiService.KnownCliModels.ToList();
        }

        /// <summary>
        /// Draws the server status, metrics, Paperless card and container list from one snapshot;
        /// metrics are written even when the server is offline, using whatever values that snapshot
        /// holds.
        /// </summary>
        private void RenderVpsAndPaperless(VpsSnapshot vps)
        {
            if (vps.IsOnline)
            {
                VpsStatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x24, 0x9e, 0xce, 0x6a));
                VpsStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0x9e, 0xce, 0x6a));
                VpsStatusDot.Fill = (System.Windows.Media.Brush)FindResource("TnGreenBrush");
                // A ping of 0 or less is shown as plain "VPS Online" instead of a millisecond
                // figure.
                VpsStatusBadgeText.Text = vps.PingMs > 0 ? $"VPS · {vps.PingMs}ms" : "VPS Online";
            }
            else
            {
                VpsStatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x24, 0xf7, 0x76, 0x8e));
                VpsStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0xf7, 0x76, 0x8e));
                VpsStatusDot.Fill = (System.Windows.Media.Brush)FindResource("TnRedBrush");
                VpsStatusBadgeText.Text = "VPS Offline";
            }

            VpsUptimeLoadText.Text = $"Up {vps.UptimeText} · Load {vps.LoadAvg}";

            // CPU Metrics
            CpuValText.Text = $"{vps.CpuPercent:0.0}%";
            CpuBar.Value = vps.CpuPercent;
            // Bars switch to amber at 72 % and red at 88 %; below that each metric keeps its own
            // colour.
            CpuBar.Foreground = GetThresholdBrush(vps.CpuPercent, "TnCyanBrush");

            // RAM Metrics
            RamValText.Text = $"{vps.RamUsedGb:0.0} / {vps.RamTotalGb:0.0} GB ({vps.RamPercent:0}%)";
            RamBar.Value = vps.RamPercent;
            RamBar.Foreground = GetThresholdBrush(vps.RamPercent, "TnBlueBrush");

            // Disk Metrics
            DiskValText.Text = $"{vps.DiskUsedGb:0.0} / {vps.DiskTotalGb:0.0} GB ({vps.DiskPercent:0}%)";
            DiskBar.Value = vps.DiskPercent;
            DiskBar.Foreground = GetThresholdBrush(vps.DiskPercent, "TnPurpleBrush");

            // Sparklines
            if (vps.IsOnline)
            {
                // Samples are pushed only while online, so an outage leaves a gap rather than a
                // line of zeros in the history.
                PushSparklineSample(_cpuHistory, vps.CpuPercent);
                PushSparklineSample(_ramHistory, vps.RamPercent);
                RenderSparkline(CpuSparkline, _cpuHistory, 74, 13);
                RenderSparkline(RamSparkline, _ramHistory, 74, 13);
            }

            // Paperless
            var pai = vps.PaperlessAi;
            // When Paperless-AI data is unavailable only the badge changes; the figures and recent
            // documents keep their last rendered values.
            if (pai.Available)
            {
                var autoLabel = pai.AutoProcessing ? " · Auto" : " · Manuell";
                PaiModelBadgeText.Text = pai.Model + autoLabel;

                PaiTodayTokensText.Text = LocalGeminiService.FormatCompactTokens(pai.TodayTotalTokens);
                PaiTodayReqText.Text = pai.TodayAvgDurationMs > 0 ? $"{pai.TodayRequests} Req · Ø {pai.TodayAvgDurationMs}ms" : $"{pai.TodayRequests} Requests";

                PaiWeekTokensText.Text = LocalGeminiService.FormatCompactTokens(pai.WeekTotalTokens);
                PaiWeekReqText.Text = $"{pai.WeekRequests} Requests";

                PaiDocsProcessedText.Text = $"{pai.ProcessedDocuments}";
                PaiAllTimeSubText.Text = $"Σ {LocalGeminiService.FormatCompactTokens(pai.AllTimeTotalTokens)} ({pai.AllTimeRequests})";
                PaiRecentDocsList.ItemsSource = pai.RecentDocuments;
            }
            else
            {
                // The badge tells an unreachable Paperless-AI on a live server apart from a server
                // that is offline entirely.
                PaiModelBadgeText.Text = vps.IsOnline ? "Nicht erreichbar" : "Offline";
            }

            // Containers
            _allContainers = vps.Containers;
            // The container list is drawn through the filter so the infrastructure visibility
            // setting is applied.
            ApplyContainerFilter();
        }

        /// <summary>
        /// The header always counts all containers. In hidden mode, infrastructure containers that
        /// are stopped or unhealthy stay in the list so problems are never hidden. Example: 10
        /// containers with 4 infra, one of them stopped, shows 7 rows and a button reading "⚠ +4
        /// Infra (1 Problem)".
        /// </summary>
        private void ApplyContainerFilter()
        {
            var total = _allContainers.Count;
            var active = _allContainers.Count(c => c.IsRunning);
            ContainersHeaderText.Text = $"DOCKER CONTAINER ({active}/{total} aktiv)";

            var infraHidden = _allContainers.Count(c => c.IsInfrastructure);
            var infraProblems = _allContainers.Count(c => c.IsInfrastructure && (!c.IsRunning || c.IsUnhealthy));

            if (_config.ShowInfraContainers)
            {
                ToggleInfraBtn.Content = "− Infrastruktur ausblenden";
                ContainersListControl.ItemsSource = _allContainers.ToList();
            }
            else
            {
                // The +N count covers all infrastructure containers, including problem ones that
                // are already visible in the list.
                ToggleInfraBtn.Content = infraProblems > 0 ? $"⚠ +{infraHidden} Infra ({infraProblems} Problem)" : $"+ {infraHidden} Infra/DBs anzeigen";
                ContainersListControl.ItemsSource = _allContainers.Where(c => !c.IsInfrastructure || !c.IsRunning || c.IsUnhealthy).ToList();
            }
        }

        /// <summary>
        /// Shared by server and PC bars: 88 % or more is red, 72 % or more amber, below that the
        /// normal brush given by key. Example: 75 % returns amber.
        /// </summary>
        private System.Windows.Media.Brush GetThresholdBrush(double pct, string normalBrushKey)
        {
            if (pct >= 88) return (System.Windows.Media.Brush)FindResource("TnRedBrush");
            if (pct >= 72) return (System.Windows.Media.Brush)FindResource("TnAmberBrush");
            return (System.Windows.Media.Brush)FindResource(normalBrushKey);
        }

        private void UpdateLockVisualState()
        {
            LockBtn.Content = _config.LockPosition ? "🔒" : "🔓";
            LockBtn.Foreground = _config.LockPosition
                ? (System.Windows.Media.Brush)FindResource("TnAmberBrush")
                : (System.Windows.Media.Brush)FindResource("TnTextSecondaryBrush");
            // The resize grip is hidden whenever the window is locked or docked, matching the
            // guard in ResizeGripThumb_DragDelta.
            ResizeGripThumb.Visibility = (_config.LockPosition || IsDocked) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Always-on-top wins over desktop pinning, and pinning applies only while floating, so a
        /// docked window always uses the normal layer. The layer button's icon and tooltip describe
        /// the mode the next click leads to.
        /// </summary>
        private void ApplyDesktopPinLayer()
        {
            var hwnd = new WindowInteropHelper(this).Handle;

            if (_config.AlwaysOnTop)
            {
                Topmost = true;
                LayerModeBtn.Content = "📌";
                LayerModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnCyanBrush");
                LayerModeBtn.ToolTip = "Modus: Immer im Vordergrund (Klick wechselt zu Desktop-Hintergrund)";
            }
            else if (_config.PinToDesktopBottom && !IsDocked)
            {
                Topmost = false;
                DesktopWidgetInterop.SendToDesktopLayer(hwnd);
                LayerModeBtn.Content = "🖥";
                LayerModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnGreenBrush");
                LayerModeBtn.ToolTip = "Modus: Fest auf Desktop-Hintergrund wie Rainmeter (Klick wechselt zu Normal)";
            }
            else
            {
                Topmost = false;
                DesktopWidgetInterop.BringToNormalLayer(hwnd);
                LayerModeBtn.Content = "❐";
                LayerModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnTextSecondaryBrush");
                LayerModeBtn.ToolTip = "Modus: Normales Desktop-Fenster (Klick wechselt zu Immer im Vordergrund)";
            }
        }

        /// <summary>
        /// Builds the one-line tray status from the last snapshots: "PC-Modus" without the VPS
        /// module, otherwise online with CPU or offline, followed by today's Gemini tokens or, if
        /// there is no Gemini data, the dashboard title.
        /// </summary>
        private void SyncTrayMenuState()
        {
            var vpsStatusText = !_config.EnableVpsModule
                ? "PC-Modus"
                : (_lastVpsSnapshot?.IsOnline == true) ? $"VPS OK ({_lastVpsSnapshot.CpuPercent:0}% CPU)" : "VPS Offline";

            var geminiStatus = (_config.EnableGeminiModule && _lastLocalSnapshot is not null)
                ? "Heute " + LocalGeminiService.FormatCompactTokens(_lastLocalSnapshot.TodayTotalTokens) + " Tok"
                : _config.DashboardTitle;

            _trayManager.UpdateStates(_config.LockPosition, _config.PinToDesktopBottom,
                DesktopWidgetInterop.IsAutoStartEnabled(), _config.EnableNotifications,
                _config.DockMode, vpsStatusText + " · " + geminiStatus, _config.EnableVpsModule, _config.SshHost);
        }

        #endregion

        #region Rendering Helpers & Sparklines

        /// <summary>
        /// Values are clamped to 0..100 so the polyline stays inside its box, and the oldest
        /// samples are dropped beyond 20.
        /// </summary>
        private static void PushSparklineSample(Queue<double> buffer, double value)
        {
            buffer.Enqueue(Math.Clamp(value, 0, 100));
            while (buffer.Count > SparklineMaxPoints) buffer.Dequeue();
        }

        /// <summary>
        /// Maps percent onto the box with 1.5 px padding top and bottom. With height 13: 0 % gives
        /// y = 11.5, 100 % gives 1.5 and 50 % gives 6.5. Points are spread evenly, e.g. 20 samples
        /// over width 74 are 74 / 19 ≈ 3.89 px apart.
        /// </summary>
        private static void RenderSparkline(System.Windows.Shapes.Polyline line, Queue<double> values, double width, double height)
        {
            var points = new PointCollection();
            // No samples produce an empty point list, which clears any previous line.
            if (values.Count == 0)
            {
                line.Points = points;
                return;
            }

            var arr = values.ToArray();
            // A single sample is drawn as a flat line across the full width; the step calculation
            // below would divide by zero with only one point.
            if (arr.Length == 1)
            {
                var yPos = height - 1.5 - (arr[0] / 100.0 * (height - 3));
                points.Add(new System.Windows.Point(0, yPos));
                points.Add(new System.Windows.Point(width, yPos));
                line.Points = points;
                return;
            }

            var stepX = width / (arr.Length - 1);
            for (var i = 0; i < arr.Length; i++)
            {
                var x = i * stepX;
                var y = height - 1.5 - (arr[i] / 100.0 * (height - 3));
                points.Add(new System.Windows.Point(x, y));
            }
            line.Points = points;
        }

        /// <summary>
        /// Mutates the container items in place, matching by name case-insensitively. When stats
        /// are off or a name has no entry, both texts are blanked so stale figures never linger.
        /// </summary>
        private void ApplyStatsToContainers(List<DockerContainerItem> containers)
        {
            foreach (var c in containers)
            {
                if (_showContainerStats && _containerStats.TryGetValue(c.Name, out var stats))
                {
                    c.CpuPercentText = stats.CpuPercent;
                    c.MemUsageText = stats.MemUsage;
                }
                else
                {
                    c.CpuPercentText = "";
                    c.MemUsageText = "";
                }
            }
        }

        /// <summary>
        /// Runs only on live data with quotas, so cached quota values never alert. The first pass
        /// silently marks buckets already at or below the threshold; later passes notify on a fall
        /// to the threshold, on recovery from under 80 % to 95 % or more, and forget an alert once
        /// the bucket climbs above the threshold plus 5.
        /// </summary>
        private void EvaluateGeminiAlerts(LocalGeminiSnapshot snap)
        {
            if (!snap.LanguageServerOnline || snap.Quotas.Count == 0) return;

            // The threshold is clamped to 5..50 %. Example with 10: 12 → 9 alerts; 9 → 14 stays
            // marked because 14 ≤ 15; 14 → 16 clears the mark; a later drop to 9 alerts again.
            var threshold = Math.Clamp(_config.QuotaAlertThresholdPercent, 5, 50);
            foreach (var bucket in snap.Quotas)
            {
                // Expired cache entries are skipped entirely, neither recorded as previous values
                // nor alerted.
                if (bucket.IsExpiredCache) continue;

                var hadPrevious = _lastQuotaPercentByLabel.TryGetValue(bucket.Label, out var prevPct);
                // The previous value is read before it is overwritten; the reset rule needs it to
                // tell a real jump from low to full apart.
                _lastQuotaPercentByLabel[bucket.Label] = bucket.RemainingPercent;

                if (_hasBaselineQuotaState && _config.EnableNotifications)
                {
                    // Threshold crossed down
                    if (bucket.RemainingPercent <= threshold && _alertedLowQuotaBuckets.Add(bucket.Label))
                    {
                        var msg = $"{bucket.Label} bei {bucket.RemainingPercent:0}% ({bucket.ResetText})";
                        _trayManager.ShowNotification("Gemini Quota niedrig", msg, true, false);
                        ShowToast("⚠ " + msg);
                    }
                    // Reset or completely restored (was low, now >=95%)
                    else if (hadPrevious && prevPct < 80 && bucket.RemainingPercent >= 95 && _alertedLowQuotaBuckets.Remove(bucket.Label))
                    {
                        var msg = $"{bucket.Label} ist wieder bei {bucket.RemainingPercent:0}%!";
                        _trayManager.ShowNotification("Gemini Quota zurückgesetzt", msg, false, false);
                        ShowToast("✦ " + msg);
                    }
                    else if (bucket.RemainingPercent > threshold + 5)
                    {
                        // clear from alerted set if it slightly recovers (e.g. 10% -> 15%)
                        _alertedLowQuotaBuckets.Remove(bucket.Label);
                    }
                }
                else if (bucket.RemainingPercent <= threshold)
                {
                    // With notifications off, low buckets are still marked silently, so turning
                    // notifications on later does not fire alerts for quotas that were already
                    // low.
                    _alertedLowQuotaBuckets.Add(bucket.Label);
                }
            }
            // Set only after a pass with live quotas, because the early return above leaves the
            // baseline untouched.
            _hasBaselineQuotaState = true;
        }

        /// <summary>
        /// The first call after startup or after the wizard only records online state, disk alert
        /// state and already-broken containers, so nothing that was already true is announced.
        /// </summary>
        private void EvaluateVpsAlerts(VpsSnapshot vps)
        {
            // The baseline and the disk check below share this clamped threshold.
            var diskThreshold = Math.Clamp(_config.DiskAlertThresholdPercent, 60, 98);
            if (!_hasBaselineVpsState)
            {
                _hasBaselineVpsState = true;
                _lastVpsOnlineState = vps.IsOnline;
                _diskAlertActive = vps.IsOnline && vps.DiskPercent >= diskThreshold;
                foreach (var c in vps.Containers.Where(c => !c.IsRunning || c.IsUnhealthy)) _alertedContainerIssues.Add(c.Name);
                return;
            }

            // Notifies only on a change between online and offline, never for a state that simply
            // continues.
            if (!vps.IsOnline && _lastVpsOnlineState)
            {
                if (_config.EnableNotifications)
                {
                    _trayManager.ShowNotification("VPS Offline", "SSH-Verbindung zum VPS unterbrochen.", false, true);
                    ShowToast("VPS ist nicht erreichbar!", isError: true);
                }
            }
            else if (vps.IsOnline && !_lastVpsOnlineState && _config.EnableNotifications)
            {
                _trayManager.ShowNotification("VPS wieder Online", "Verbindung wiederhergestellt (Load " + vps.LoadAvg + ").", false, false);
                ShowToast("VPS wieder erreichbar", isError: false);
            }
            _lastVpsOnlineState = vps.IsOnline;

            // While offline, disk and container state are left as they were, so problems already
            // announced are not repeated after reconnecting.
            if (!vps.IsOnline) return;

            // Disk alert with 3-point hysteresis, threshold clamped to 60..98. Example with 90: 91
            // % alerts once, 88 % keeps it active, 86.9 % (under 87) clears it, and a later rise
            // to 90 % alerts again.
            if (vps.DiskPercent >= diskThreshold && !_diskAlertActive)
            {
                _diskAlertActive = true;
                if (_config.EnableNotifications)
                {
                    var msg = $"VPS-Speicher bei {vps.DiskPercent:0}% ({vps.DiskUsedGb:0.0}/{vps.DiskTotalGb:0.0} GB)";
                    _trayManager.ShowNotification("VPS Festplatte fast voll", msg, true, false);
                    ShowToast("⚠ " + msg, isError: true);
                }
            }
            else if (vps.DiskPercent < diskThreshold - 3)
            {
                _diskAlertActive = false;
            }

            // Stopped or unhealthy containers in this poll, compared case-insensitively like the
            // alerted set.
            var currentBroken = new HashSet<string>(vps.Containers.Where(c => !c.IsRunning || c.IsUnhealthy).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var broken in currentBroken)
            {
                // HashSet.Add returns true only for a newly broken container, so each problem
                // notifies once; when notifications are off it is still recorded and stays silent.
                if (_alertedContainerIssues.Add(broken))
                {
                    if (_config.EnableNotifications)
                    {
                        var container = vps.Containers.FirstOrDefault(c => c.Name.Equals(broken, StringComparison.OrdinalIgnoreCase));
                        var label = container is not null ? $"{container.Name} ({container.State} · {container.StatusText})" : broken;
                        _trayManager.ShowNotification("Docker Container Problem", label, false, true);
                        ShowToast("⚠ Container: " + label, isError: true);
                    }
                }
            }
            // Recovered containers leave the set, so the same container breaking again later
            // raises a fresh notification.
            _alertedContainerIssues.RemoveWhere(name => !currentBroken.Contains(name));
        }

        #endregion

        #region UI Utilities & Events

        /// <summary>
        /// A new toast replaces the current one, and restarting the timer gives it the full 4.5
        /// seconds.
        /// </summary>
        private void ShowToast(string message, bool isError = false)
        {
            ToastText.Text = message;
            ToastBanner.BorderBrush = (System.Windows.Media.Brush)FindResource(isError ? "TnRedBrush" : "TnCyanBrush");
            ToastBanner.Visibility = Visibility.Visible;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Writes the floating position and size straight into the config and saves; skipped before
        /// Loaded, while docked, and while the dock manager is applying a layout, so only
        /// user-driven geometry is kept.
        /// </summary>
        private void SaveGeometryDebounced()
        {
            if (!_uiInitialized || IsDocked || _dockManager.IsApplyingLayout) return;
            _config.WindowLeft = Left;
            _config.WindowTop = Top;
            _config.WindowWidth = Width;
            _config.WindowHeight = Height;
            _config.Save();
        }

        private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is off when the position is locked or docked, matching the hidden resize
            // grip.
            if (_config.LockPosition || IsDocked) return;
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try 
                {
                    // DragMove blocks until the mouse is released; when pinned, the window is sent
                    // back to the desktop layer after the move. Any exception from DragMove is
                    // swallowed.
                    DragMove();
                    if (_config.PinToDesktopBottom)
                    {
                        var hwnd = new WindowInteropHelper(this).Handle;
                        DesktopWidgetInterop.SendToDesktopLayer(hwnd);
                    }
                }
                catch { }
            }
        }

        private void ResizeGripThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (_config.LockPosition || IsDocked) return;
            
            // Width is clamped to MinWidth..680 and height to the work-area height minus 16 while
            // dragging the grip.
            Width = Math.Clamp(Width + e.HorizontalChange, MinWidth, 680);
            Height = Math.Clamp(Height + e.VerticalChange, MinHeight, SystemParameters.WorkArea.Height - 16);
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

        private void LayerModeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggle: Normal -> AlwaysOnTop -> Desktop -> Normal
            if (!_config.AlwaysOnTop && !_config.PinToDesktopBottom)
            {
                // A config with both flags set is handled as always-on-top, and the next click
                // moves it to desktop-pinned.
                _config.AlwaysOnTop = true;
                _config.PinToDesktopBottom = false;
                ShowToast("Ebene: Immer im Vordergrund (📌)");
            }
            else if (_config.AlwaysOnTop)
            {
                _config.AlwaysOnTop = false;
                _config.PinToDesktopBottom = true;
                ShowToast("Ebene: Auf Desktop-Hintergrund verankert (🖥)");
            }
            else
            {
                _config.AlwaysOnTop = false;
                _config.PinToDesktopBottom = false;
                ShowToast("Ebene: Normales Fenster (❐)");
            }

            // The checkbox is synced and the config saved before the layer is applied, so the
            // applied layer and the stored setting match.
            PinDesktopCheck.IsChecked = _config.PinToDesktopBottom;
            _config.Save();
            ApplyDesktopPinLayer();
            SyncTrayMenuState();
        }

        private void LockBtn_Click(object sender, RoutedEventArgs e)
        {
            _config.LockPosition = !_config.LockPosition;
            _config.Save();
            UpdateLockVisualState();
            SyncTrayMenuState();
            ShowToast(_config.LockPosition ? "Position gesperrt" : "Position entsperrt");
        }

        private void SettingsToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only flips drawer visibility; all settings are read when the individual controls are
            // used.
            SettingsDrawer.Visibility = SettingsDrawer.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void HideToTrayBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dock registration is dropped while hidden; the tray show handler docks the
            // window again.
            _dockManager.Unregister();
            Hide();
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // These guards are needed because ValueChanged can fire inside InitializeComponent,
            // when the XAML minimum coerces the value before the later-declared elements are
            // assigned.
            if (RootBorder == null || OpacityValText == null) return;
            RootBorder.Opacity = e.NewValue;
            OpacityValText.Text = $"{(int)Math.Round(e.NewValue * 100)}%";
            // Only user changes after Loaded are saved; the initial assignment from config is not
            // written back.
            if (_uiInitialized) { _config.Opacity = e.NewValue; _config.Save(); }
        }

        private void IntervalPreset_Click(object sender, RoutedEventArgs e)
        {
            // The interval comes from the button Tag, e.g. 300 for the 5-minute preset; a
            // non-numeric Tag is ignored.
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out var sec))
            {
                _config.RefreshIntervalSeconds = sec;
                _config.Save();
                _pollTimer.Interval = TimeSpan.FromSeconds(sec);
                ActiveIntervalLabel.Text = $"({sec}s)";
                ShowToast($"Abfrage-Intervall auf {sec}s gesetzt");
            }
        }

        private void PinDesktopCheck_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox counts as off.
            _config.PinToDesktopBottom = PinDesktopCheck.IsChecked ?? false;
            _config.Save();
            ApplyDesktopPinLayer();
            SyncTrayMenuState();
        }

        private void AutoStartCheck_Click(object sender, RoutedEventArgs e)
        {
            // Autostart is written directly to the system setting; nothing is stored in the
            // config.
            var enabled = AutoStartCheck.IsChecked ?? false;
            DesktopWidgetInterop.SetAutoStart(enabled);
            SyncTrayMenuState();
            ShowToast(enabled ? "Windows-Autostart aktiviert" : "Windows-Autostart deaktiviert");
        }

        private void NotificationsCheck_Click(object sender, RoutedEventArgs e)
        {
            _config.EnableNotifications = NotificationsCheck.IsChecked ?? false;
            _config.Save();
            SyncTrayMenuState();
            ShowToast(_config.EnableNotifications ? "Tray-Benachrichtigungen aktiviert" : "Tray-Benachrichtigungen deaktiviert");
        }

        private void OpenWizardBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingsDrawer.Visibility = Visibility.Collapsed;
            OpenSetupWizardInteractive();
        }

        /// <summary>
        /// The owner is set only while the window is visible, because a window hidden to the tray
        /// cannot own the dialog. On OK the config is replaced, both alert baselines are reset so
        /// the new targets are first recorded silently, the whole presentation is reapplied, and a
        /// full refresh follows.
        /// </summary>
        private async void OpenSetupWizardInteractive()
        {
            var wizard = new SetupWizardWindow(_config, _vpsService);
            wizard.Owner = IsVisible ? this : null;
            var result = wizard.ShowDialog();
            if (result == true)
            {
                _config = wizard.ResultConfig;
                _hasBaselineVpsState = false;
                _hasBaselineQuotaState = false;
                ApplyConfiguredPresentation();
                ApplyDockLayout();
                ApplySectionFilter();
                ApplyCardCollapseStates();
                AutoStartCheck.IsChecked = DesktopWidgetInterop.IsAutoStartEnabled();
                NotificationsCheck.IsChecked = _config.EnableNotifications;
                ShowToast("Konfiguration gespeichert!");
                await Task.WhenAll(RefreshAllAsync(), RefreshLocalPcAndAudioAsync());
            }
        }

        private void OpenConfigFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the app's data folder in Explorer; the path is quoted so folders with
                // spaces arrive as one argument.
                var path = WidgetConfig.GetAppDataDirectory();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
            }
            catch { ShowToast("Config-Ordner konnte nicht geöffnet werden", isError: true); }
        }

        /// <summary>
        /// A two-step action: fetch and show docker disk usage, ask for confirmation, then prune
        /// and re-poll the server so the disk bar reflects the freed space. The finally block
        /// re-enables the button on every path, including the early return.
        /// </summary>
        private async void DockerPruneBtn_Click(object sender, RoutedEventArgs e)
        {
            DockerPruneBtn.IsEnabled = false;
            ShowToast("Prüfe Docker-Speicher auf VPS...");
            
            try 
            {
                var profile = _config.GetSshProfile();
                var (usageOk, usageReport) = await _vpsService.FetchDockerDiskUsageAsync(profile);
                if (!usageOk)
                {
                    ShowToast(usageReport, isError: true);
                    return;
                }

                var confirmMessage = $"Aktueller Docker-Speicherverbrauch:\n\n{usageReport}\n\nMöchtest du ungenutzte Container, Netzwerke und Images mit 'docker system prune -f' bereinigen?";
                // The MessageBox blocks until answered; the button stays disabled meanwhile.
                var confirm = MessageBox.Show(confirmMessage, "Docker-Speicher bereinigen", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (confirm == MessageBoxResult.Yes)
                {
                    ShowToast("Bereinige Docker-Cache...");
                    var (pruneOk, pruneMessage) = await _vpsService.PruneDockerAsync(profile);
                    ShowToast(pruneMessage, isError: !pruneOk);
                    // Only the VPS part is refreshed; the local Gemini scan is unaffected by a
                    // prune.
                    if (pruneOk) await RefreshVpsAsync();
                }
                else
                {
                    ShowToast("Docker-Speicherprüfung abgeschlossen");
                }
            }
            finally 
            { 
                DockerPruneBtn.IsEnabled = true; 
            }
        }

        private async void CheckUpdatesBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdatesBtn.IsEnabled = false;
            ShowToast("Prüfe verfügbare VPS-Updates...");
            // The result text from the server becomes the toast, coloured as an error when the
            // check reports failure.
            try { var (ok, result) = await _vpsService.CheckSystemUpdatesAsync(_config.GetSshProfile()); ShowToast(result, isError: !ok); }
            finally { CheckUpdatesBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Turning stats off blanks the row figures at once without contacting the server. Turning
        /// on fetches once and enables the mode only when at least one container reported; later
        /// polls then keep the figures current.
        /// </summary>
        private async void ContainerStatsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_showContainerStats)
            {
                _showContainerStats = false;
                ContainerStatsBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnTextSecondaryBrush");
                ApplyStatsToContainers(_allContainers);
                ApplyContainerFilter();
                ShowToast("Container-Stats ausgeblendet");
                return;
            }

            ContainerStatsBtn.IsEnabled = false;
            ShowToast("Lade Live-Stats (docker stats)...");
            try
            {
                var stats = await _vpsService.FetchContainerStatsAsync(_config.GetSshProfile());
                if (stats.Count == 0) { ShowToast("Keine Container-Stats empfangen", isError: true); return; }
                _containerStats = stats;
                _showContainerStats = true;
                ContainerStatsBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnCyanBrush");
                ApplyStatsToContainers(_allContainers);
                ApplyContainerFilter();
                ShowToast($"Stats für {stats.Count} Container geladen");
            }
            finally { ContainerStatsBtn.IsEnabled = true; }
        }

        private void ModelChoiceItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string model)
            {
                // Unchecking the toggle closes the picker popup through its two-way IsOpen
                // binding.
                ModelPickerToggle.IsChecked = false;
                // The toggle text changes only after the model was written successfully, so it
                // never shows a model that was not saved.
                if (_localGeminiService.WriteActiveCliModel(model))
                {
                    ModelPickerToggle.Content = model;
                    ShowToast("CLI Standard-Modell: " + model);
                }
                else
                {
                    ShowToast("Konnte settings.json nicht schreiben", isError: true);
                }
            }
        }

        private void ToggleInfraBtn_Click(object sender, RoutedEventArgs e)
        {
            // The setting is saved and the list re-filtered from the last snapshot without a new
            // poll.
            _config.ShowInfraContainers = !_config.ShowInfraContainers;
            _config.Save();
            ApplyContainerFilter();
        }

        private async void ContainerRestartBtn_Click(object sender, RoutedEventArgs e)
        {
            // The restart button's Tag holds the container name.
            if (sender is not Button btn || btn.Tag is not string name) return;
            btn.IsEnabled = false;
            ShowToast("Starte " + name + " neu...");
            var (ok, result) = await _vpsService.ControlContainerAsync(_config.GetSshProfile(), name, "restart");
            ShowToast(result, isError: !ok);
            btn.IsEnabled = true;
            // A full refresh follows so the new state appears; if a poll is already running, the
            // guard in RefreshAllAsync drops this one.
            await RefreshAllAsync();
        }

        private async void ContainerStartStopBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the restart button, this Tag holds the whole container item, because the
            // action depends on its running state.
            if (sender is not Button btn || btn.Tag is not DockerContainerItem container) return;
            var action = container.IsRunning ? "stop" : "start";
            // Stopping an infrastructure container needs a confirmation; starting, or stopping an
            // ordinary container, does not.
            if (container.IsRunning && container.IsInfrastructure && MessageBox.Show("Möchtest du den Infrastruktur-Container '" + container.Name + "' wirklich stoppen?", "Container stoppen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            btn.IsEnabled = false;
            ShowToast(container.Name + ": " + action + "...");
            var (ok, result) = await _vpsService.ControlContainerAsync(_config.GetSshProfile(), container.Name, action);
            ShowToast(result, isError: !ok);
            btn.IsEnabled = true;
            await RefreshAllAsync();
        }

        private void ContainerLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string name) return;
            // Each click opens a separate non-modal log window for that container.
            new LogViewerWindow(_vpsService, _config.GetSshProfile(), name).Show();
        }

        private void OpenSshBtn_Click(object sender, RoutedEventArgs e) => _vpsService.OpenSshTerminal(_config.GetSshProfile());

        private void QuickWebLink_Click(object sender, RoutedEventArgs e)
        {
            // Link buttons carry the URL in their Tag; clicks without a string Tag are ignored.
            if (sender is Button btn && btn.Tag is string url) _vpsService.OpenWebUrl(url);
        }

        // --- Docking & Visibility Handlers ---

        private void PopulateMonitorChoices()
        {
            // Each monitor tuple gives the device name, used as the button Tag and saved config
            // value, and the display label, shown as the text.
            var monitors = AppBarDockManager.GetAvailableMonitors()
                .Select(m => new MonitorChoiceItem { DeviceName = m.DeviceName, DisplayName = m.DisplayLabel })
                .ToList();
            MonitorChoicesList.ItemsSource = monitors;
            // The saved device is matched case-insensitively; if it is gone, the first monitor is
            // shown, and with no monitors at all a fixed fallback label.
            var current = monitors.FirstOrDefault(m => string.Equals(m.DeviceName, _config.DockMonitorDevice, StringComparison.OrdinalIgnoreCase)) ?? monitors.FirstOrDefault();
            MonitorPickerToggle.Content = current?.DisplayName ?? "Hauptbildschirm";
        }

        /// <summary>
        /// Floating drops the dock registration and, after Loaded, restores the saved floating
        /// geometry using the same clamps and default placement as at startup. Docking hands edge,
        /// reservation, width and monitor to the dock manager. Both paths end by refreshing the
        /// visuals and layer, since pinning depends on the dock mode.
        /// </summary>
        private void ApplyDockLayout()
        {
            var edge = AppBarDockManager.ParseDockMode(_config.DockMode);

            if (edge == DockEdge.Floating)
            {
                _dockManager.Unregister();
                // Before Loaded the geometry from ApplyInitialWindowGeometry is already in place,
                // so it is not set twice.
                if (_uiInitialized)
                {
                    // The saved values are read first: each assignment below raises LocationChanged
                    // or SizeChanged, and SaveGeometryDebounced would copy the docked geometry into
                    // _config before the next line reads it.
                    double width = _config.WindowWidth, height = _config.WindowHeight;
                    double? left = _config.WindowLeft;
                    double top = _config.WindowTop;
                    Width = Math.Clamp(width, MinWidth, 700);
                    Height = Math.Clamp(height, MinHeight, SystemParameters.WorkArea.Height - 20);
                    if (left is double savedLeft)
                    {
                        Left = savedLeft;
                        Top = top;
                    }
                    else
                    {
                        Left = Math.Max(16, SystemParameters.WorkArea.Right - Width - 22);
                        Top = Math.Max(16, SystemParameters.WorkArea.Top + 22);
                    }
                }
            }
            else
            {
                _dockManager.ApplyDock(edge, _config.UseAppBarReservation, _config.DockWidth, _config.DockMonitorDevice);
            }

            UpdateDockVisualState();
            UpdateLockVisualState();
            ApplyDesktopPinLayer();
        }

        /// <summary>
        /// CornerRadius is top-left, top-right, bottom-right, bottom-left, so a left dock
        /// (0,12,12,0) rounds only the right side facing the screen and a right dock (12,0,0,12)
        /// only the left side.
        /// </summary>
        private void UpdateDockVisualState()
        {
            var edge = AppBarDockManager.ParseDockMode(_config.DockMode);
            switch (edge)
            {
                case DockEdge.Left:
                    RootBorder.CornerRadius = new System.Windows.CornerRadius(0, 12, 12, 0);
                    DockModeBtn.Content = "◧";
                    DockModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnCyanBrush");
                    DockModeBtn.ToolTip = "Dock: Links (Klick wechselt zu Floating)";
                    break;
                case DockEdge.Right:
                    RootBorder.CornerRadius = new System.Windows.CornerRadius(12, 0, 0, 12);
                    DockModeBtn.Content = "◨";
                    DockModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnCyanBrush");
                    DockModeBtn.ToolTip = "Dock: Rechts (Klick wechselt zu Links)";
                    break;
                default:
                    RootBorder.CornerRadius = new System.Windows.CornerRadius(14);
                    DockModeBtn.Content = "❐";
                    DockModeBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnTextSecondaryBrush");
                    DockModeBtn.ToolTip = "Dock: Floating (Klick dockt Rechts an)";
                    break;
            }

            HighlightPresetButton(DockPresetFloatingBtn, edge == DockEdge.Floating);
            HighlightPresetButton(DockPresetLeftBtn, edge == DockEdge.Left);
            HighlightPresetButton(DockPresetRightBtn, edge == DockEdge.Right);
        }

        private void SetDockMode(string mode)
        {
            // Saved first, because ApplyDockLayout and the visual updates read the mode back from
            // _config.
            _config.DockMode = mode;
            _config.Save();
            ApplyDockLayout();
            SyncTrayMenuState();

            // The toast notes whether space is reserved; any mode other than Right or Left is
            // announced as floating.
            var msg = mode switch
            {
                "Right" => _config.UseAppBarReservation ? "Rechts angedockt (AppBar aktiv)" : "Rechts angedockt",
                "Left" => _config.UseAppBarReservation ? "Links angedockt (AppBar aktiv)" : "Links angedockt",
                _ => "Floating-Modus"
            };
            ShowToast(msg);
        }

        private void DockModeBtn_Click(object sender, RoutedEventArgs e)
        {
            var current = AppBarDockManager.ParseDockMode(_config.DockMode);
            // The header button cycles Floating → Right → Left → Floating.
            var next = current switch
            {
                DockEdge.Floating => "Right",
                DockEdge.Right => "Left",
                _ => "Floating"
            };
            SetDockMode(next);
        }

        private void DockPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string mode) SetDockMode(mode);
        }

        private void AppBarReserveCheck_Click(object sender, RoutedEventArgs e)
        {
            _config.UseAppBarReservation = AppBarReserveCheck.IsChecked ?? false;
            _config.Save();
            // The reservation setting takes effect only through a re-dock, so a floating window
            // just stores it.
            if (IsDocked) ApplyDockLayout();
            ShowToast(_config.UseAppBarReservation ? "AppBar-Reservierung aktiv (Shell weicht automatisch aus)" : "AppBar-Reservierung deaktiviert");
        }

        private void DockWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DockWidthValText == null) return;
            var w = (int)Math.Round(e.NewValue);
            DockWidthValText.Text = $"{w}px";
            // Every slider step after Loaded saves the width and re-docks immediately, so the
            // docked window follows the slider while it is dragged.
            if (_uiInitialized)
            {
                _config.DockWidth = w;
                _config.Save();
                if (IsDocked) ApplyDockLayout();
            }
        }

        private void MonitorChoiceItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string dev)
            {
                MonitorPickerToggle.IsChecked = false;
                // The monitor is stored even while floating and is used the next time the window
                // docks.
                _config.DockMonitorDevice = dev;
                _config.Save();
                MonitorPickerToggle.Content = btn.Content?.ToString() ?? "Monitor";
                if (IsDocked) ApplyDockLayout();
                ShowToast($"Monitor gewechselt: {MonitorPickerToggle.Content}");
            }
        }

        private void CompanionSnapBtn_Click(object sender, RoutedEventArgs e) => SnapCompanionToSide();

        private void SnapCompanionToSide()
        {
            var edge = AppBarDockManager.ParseDockMode(_config.DockMode);
            // The manager reports the aligned window's name through the out parameter for the
            // toast; false means no window was found.
            if (_dockManager.SnapCompanionWindow(edge, out var name))
            {
                ShowToast($"⊞ Ausgerichtet: {name}");
            }
            else
            {
                ShowToast("Kein externes Fenster zum Ausrichten gefunden", isError: true);
            }
        }

        // --- System Dashboard - Local Windows Vitals & Bluetooth Media Bar ---

        private async Task RefreshLocalPcAndAudioAsync()
        {
            // Separate guard from _isRefreshing, so the 2-second PC poll and the server poll never
            // block each other.
            if (_isRefreshingLocalPc) return;
            _isRefreshingLocalPc = true;

            try
            {
                // Config values are copied into locals on the UI thread before the worker lambda
                // runs.
                var pcDrive = _config.PcDiskDrive;
                var wantPc = _config.EnablePcVitalsModule;
                var wantAudio = _config.EnableAudioMediaModule;
                var wantPorts = _config.EnableDevPortsModule;

                // The service calls run on a thread-pool thread; after the await the code is back
                // on the UI thread to render. A disabled module yields null and its rendering is
                // skipped, leaving its last values on screen.
                var (pc, audio, ports) = await Task.Run(() =>
                {
                    var p = wantPc ? _pcService.CollectSnapshot(pcDrive) : null;
                    var a = wantAudio ? _audioService.GetSnapshot() : null;
                    var d = wantPorts ? _pcService.ScanLocalDevPorts() : null;
                    return (p, a, d);
                });

                if (pc != null) RenderLocalPc(pc);
                if (audio != null) RenderAudioMedia(audio);
                if (ports != null) RenderDevPorts(ports);
            }
            catch { /* PC diagnostic background polling errors */ }
            finally
            {
                _isRefreshingLocalPc = false;
            }
        }

        /// <summary>
        /// Fed every 2 seconds, so the PC sparklines show about the last 40 seconds; disk sizes use
        /// whole gigabytes, unlike the one-decimal server display.
        /// </summary>
        private void RenderLocalPc(LocalPcSnapshot snap)
        {
            PcUptimeText.Text = $"Up {snap.UptimeText} · {snap.ProcessCount} Proz.";

            // CPU
            PcCpuValText.Text = $"{snap.CpuPercent:0.0}%";
            PcCpuBar.Value = snap.CpuPercent;
            PcCpuBar.Foreground = GetThresholdBrush(snap.CpuPercent, "TnCyanBrush");

            // RAM
            PcRamValText.Text = $"{snap.RamUsedGb:0.0} / {snap.RamTotalGb:0.0} GB ({snap.RamPercent:0}%)";
            PcRamBar.Value = snap.RamPercent;
            PcRamBar.Foreground = GetThresholdBrush(snap.RamPercent, "TnBlueBrush");

            // Disk
            PcDiskLabelText.Text = "DISK (" + snap.DiskLabel + ")";
            PcDiskValText.Text = $"{snap.DiskUsedGb:0} / {snap.DiskTotalGb:0} GB ({snap.DiskPercent:0}%)";
            PcDiskBar.Value = snap.DiskPercent;
            PcDiskBar.Foreground = GetThresholdBrush(snap.DiskPercent, "TnPurpleBrush");

            // Network
            PcNetDownText.Text = "↓ " + snap.NetDownText;
            PcNetUpText.Text = "↑ " + snap.NetUpText;

            // Sparklines
            PushSparklineSample(_pcCpuHistory, snap.CpuPercent);
            PushSparklineSample(_pcRamHistory, snap.RamPercent);
            RenderSparkline(PcCpuSparkline, _pcCpuHistory, 74, 13);
            RenderSparkline(PcRamSparkline, _pcRamHistory, 74, 13);

            // Top Processes
            TopProcessesListControl.ItemsSource = snap.TopProcesses;
        }

        private void RenderAudioMedia(AudioMediaSnapshot audio)
        {
            // The flag and try/finally keep the programmatic slider update from being sent back to
            // the audio service by the ValueChanged handler.
            _isUpdatingVolumeSlider = true;
            try
            {
                MasterVolumeSlider.Value = audio.MasterVolumePercent;
                MasterVolumeText.Text = audio.IsMuted ? "Mute" : $"{audio.MasterVolumePercent}%";
            }
            finally { _isUpdatingVolumeSlider = false; }

            SpeakerMuteBtn.Content = audio.IsMuted ? "🔇" : "🔊";
            SpeakerMuteBtn.Foreground = audio.IsMuted ? (System.Windows.Media.Brush)FindResource("TnRedBrush") : (System.Windows.Media.Brush)FindResource("TnTextSecondaryBrush");

            // Without a microphone the mic button is disabled and greyed rather than hidden, so
            // the row layout stays fixed.
            if (audio.HasMic)
            {
                MicMuteBtn.IsEnabled = true;
                MicMuteBtn.Content = audio.MicMuted ? "🎙✕" : "🎙";
                MicMuteBtn.Foreground = audio.MicMuted ? (System.Windows.Media.Brush)FindResource("TnRedBrush") : (System.Windows.Media.Brush)FindResource("TnGreenBrush");
            }
            else
            {
                MicMuteBtn.IsEnabled = false;
                MicMuteBtn.Content = "🎙";
                MicMuteBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnTextMutedBrush");
            }

            // Output names longer than 22 characters are cut to 22 and get an ellipsis, e.g. a
            // 30-character device name shows its first 22 characters followed by "…".
            AudioQuickSummaryText.Text = audio.IsMuted ? "Stumm" : $"{audio.MasterVolumePercent}% · {(audio.ActiveOutputName.Length > 22 ? audio.ActiveOutputName.Substring(0, 22) + "…" : audio.ActiveOutputName)}";

            AudioOutputPickerToggle.Content = audio.ActiveOutputName;
            AudioOutputDevicesList.ItemsSource = audio.OutputDevices;

            // The artist line falls back to a playing or paused hint when no artist is reported.
            if (audio.HasMediaSession)
            {
                MediaSourceBadgeText.Text = string.IsNullOrWhiteSpace(audio.MediaSourceApp) ? "MEDIA" : audio.MediaSourceApp.ToUpperInvariant();
                MediaTitleText.Text = audio.TrackTitle;
                MediaArtistText.Text = string.IsNullOrWhiteSpace(audio.TrackArtist) ? (audio.IsPlaying ? "Wiedergabe aktiv" : "Pausiert") : audio.TrackArtist;
                PlayPauseBtn.Content = audio.IsPlaying ? "⏸" : "▶";
            }
            else
            {
                MediaSourceBadgeText.Text = "MEDIA";
                MediaTitleText.Text = "Kein aktiver Track erkannt";
                MediaArtistText.Text = "Wiedergabe über Medientasten steuerbar";
                PlayPauseBtn.Content = "⏯";
            }
        }

        private void RenderDevPorts(List<DevPortItem> ports)
        {
            DevPortsCountText.Text = $"{ports.Count} aktiv";
            DevPortsListControl.ItemsSource = ports;
            // The empty hint appears exactly when no dev ports are listed.
            DevPortsEmptyText.Visibility = ports.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ToggleTopProcsBtn_Click(object sender, RoutedEventArgs e)
        {
            // View-only toggle; the process list is rendered on every PC poll whether or not the
            // panel is open.
            _showTopProcesses = !_showTopProcesses;
            PcTopProcessesPanel.Visibility = _showTopProcesses ? Visibility.Visible : Visibility.Collapsed;
            ToggleTopProcsBtn.Content = _showTopProcesses ? "Top-3 Prozesse ▾" : "Top-3 Prozesse ▸";
        }

        private async void KillProcessBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pid)
            {
                // The Tag holds the process id; the service reports success and a message through
                // the out parameter, and the list is refreshed afterwards.
                var success = _pcService.TryKillProcess(pid, out var msg);
                ShowToast(msg, isError: !success);
                await RefreshLocalPcAndAudioAsync();
            }
        }

        private void MasterVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips programmatic updates and the early ValueChanged from InitializeComponent; the
            // volume is rounded to an integer and sent to the device only after Loaded.
            if (_isUpdatingVolumeSlider || MasterVolumeText == null) return;
            var vol = (int)Math.Round(e.NewValue);
            MasterVolumeText.Text = $"{vol}%";
            if (_uiInitialized) _audioService.SetMasterVolume(vol);
        }

        private async void SpeakerMuteBtn_Click(object sender, RoutedEventArgs e)
        {
            // The toast and refresh happen only when the toggle succeeded; the out value is the
            // new mute state.
            if (_audioService.ToggleMasterMute(out var isMuted))
            {
                ShowToast(isMuted ? "🔇 Lautsprecher stummgeschaltet" : "🔊 Lautsprecher aktiv");
                await RefreshLocalPcAndAudioAsync();
            }
        }

        private async void MicMuteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_audioService.ToggleMicMute(out var isMuted))
            {
                ShowToast(isMuted ? "🎙✕ Mikrofon stummgeschaltet" : "🎙 Mikrofon aktiv");
                await RefreshLocalPcAndAudioAsync();
            }
        }

        private async void AudioOutputDeviceItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string deviceId)
            {
                // Closing the popup also unchecks the picker toggle through the two-way binding.
                AudioOutputPopup.IsOpen = false;
                if (_audioService.SetDefaultOutputDevice(deviceId))
                {
                    ShowToast("Audio-Ausgabegerät gewechselt");
                    await RefreshLocalPcAndAudioAsync();
                }
                else
                {
                    ShowToast("Audio-Gerät konnte nicht gewechselt werden", isError: true);
                }
            }
        }

        private async void PrevTrackBtn_Click(object sender, RoutedEventArgs e)
        {
            _audioService.PreviousTrack();
            // The short delay lets the media change take effect before the state is read again for
            // the display.
            await Task.Delay(250);
            await RefreshLocalPcAndAudioAsync();
        }

        private async void PlayPauseBtn_Click(object sender, RoutedEventArgs e)
        {
            _audioService.TogglePlayPause();
            await Task.Delay(250);
            await RefreshLocalPcAndAudioAsync();
        }

        private async void NextTrackBtn_Click(object sender, RoutedEventArgs e)
        {
            _audioService.NextTrack();
            await Task.Delay(250);
            await RefreshLocalPcAndAudioAsync();
        }

        private void OpenDevPortBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string url)
            {
                _vpsService.OpenWebUrl(url);
            }
        }

        private async void KillDevPortBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pid)
            {
                var success = _pcService.TryKillProcess(pid, out var msg);
                ShowToast(msg, isError: !success);
                // A short pause before re-scanning so the killed server's port can drop out of the
                // list.
                await Task.Delay(200);
                await RefreshLocalPcAndAudioAsync();
            }
        }

        // --- Filters & Sections ---

        private void SectionFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string filter)
            {
                // The chosen filter is saved so the same sections show after a restart.
                _config.ActiveSectionFilter = filter;
                _config.Save();
                ApplySectionFilter();
            }
        }

        private void ApplySectionFilter()
        {
            var f = _config.ActiveSectionFilter;
            var isAll = string.Equals(f, "All", StringComparison.OrdinalIgnoreCase);

            // Section groups: the Gemini group also covers Paperless-AI, the PC group any of
            // vitals, audio or dev ports. A group's filter button is hidden when none of its
            // modules is enabled.
            var geminiActive = _config.EnableGeminiModule || (_config.EnableVpsModule && _config.EnablePaperlessAiModule);
            var pcActive = _config.EnablePcVitalsModule || _config.EnableAudioMediaModule || _config.EnableDevPortsModule;
            var vpsActive = _config.EnableVpsModule;

            FilterGeminiBtn.Visibility = geminiActive ? Visibility.Visible : Visibility.Collapsed;
            FilterPcBtn.Visibility = pcActive ? Visibility.Visible : Visibility.Collapsed;
            FilterVpsBtn.Visibility = vpsActive ? Visibility.Visible : Visibility.Collapsed;

            // A section shows when its group is active and the filter is All or names that group,
            // compared case-insensitively.
            GeminiSectionPanel.Visibility = (geminiActive && (isAll || string.Equals(f, "Gemini", StringComparison.OrdinalIgnoreCase))) ? Visibility.Visible : Visibility.Collapsed;
            PcSectionPanel.Visibility = (pcActive && (isAll || string.Equals(f, "Pc", StringComparison.OrdinalIgnoreCase))) ? Visibility.Visible : Visibility.Collapsed;
            VpsSectionPanel.Visibility = (vpsActive && (isAll || string.Equals(f, "Vps", StringComparison.OrdinalIgnoreCase))) ? Visibility.Visible : Visibility.Collapsed;

            HighlightPresetButton(FilterAllBtn, isAll);
            HighlightPresetButton(FilterGeminiBtn, string.Equals(f, "Gemini", StringComparison.OrdinalIgnoreCase));
            HighlightPresetButton(FilterPcBtn, string.Equals(f, "Pc", StringComparison.OrdinalIgnoreCase));
            HighlightPresetButton(FilterVpsBtn, string.Equals(f, "Vps", StringComparison.OrdinalIgnoreCase));
        }

        private void HighlightPresetButton(Button btn, bool active)
        {
            // Active buttons get a lighter background and cyan border and text; inactive ones the
            // default border and text colours.
            btn.Background = new System.Windows.Media.SolidColorBrush(active ? System.Windows.Media.Color.FromRgb(0x2f, 0x35, 0x49) : System.Windows.Media.Color.FromRgb(0x24, 0x28, 0x3b));
            btn.BorderBrush = active ? (System.Windows.Media.Brush)FindResource("TnCyanBrush") : (System.Windows.Media.Brush)FindResource("TnBorderBrush");
            btn.Foreground = active ? (System.Windows.Media.Brush)FindResource("TnCyanBrush") : (System.Windows.Media.Brush)FindResource("TnTextPrimaryBrush");
        }

        private void CardHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Card headers carry their key in the Tag; an unknown key toggles nothing, but the
            // config is still saved and states reapplied.
            if (sender is not FrameworkElement el || el.Tag is not string cardKey) return;

            switch (cardKey)
            {
                case "Gemini": _config.CollapseGeminiCard = !_config.CollapseGeminiCard; break;
                case "Paperless": _config.CollapsePaperlessCard = !_config.CollapsePaperlessCard; break;
                case "PcVitals": _config.CollapsePcVitalsCard = !_config.CollapsePcVitalsCard; break;
                case "AudioMedia": _config.CollapseAudioMediaCard = !_config.CollapseAudioMediaCard; break;
                case "DevPorts": _config.CollapseDevPortsCard = !_config.CollapseDevPortsCard; break;
                case "Vps": _config.CollapseVpsCard = !_config.CollapseVpsCard; break;
            }

            _config.Save();
            ApplyCardCollapseStates();
        }

        private void ApplyCardCollapseStates()
        {
            SetCardCollapse(GeminiCardBody, GeminiChevron, _config.CollapseGeminiCard);
            SetCardCollapse(PaperlessCardBody, PaperlessChevron, _config.CollapsePaperlessCard);
            SetCardCollapse(PcVitalsCardBody, PcVitalsChevron, _config.CollapsePcVitalsCard);
            SetCardCollapse(AudioMediaCardBody, AudioMediaChevron, _config.CollapseAudioMediaCard);
            SetCardCollapse(DevPortsCardBody, DevPortsChevron, _config.CollapseDevPortsCard);
            SetCardCollapse(VpsCardBody, VpsChevron, _config.CollapseVpsCard);
        }

        private static void SetCardCollapse(UIElement body, TextBlock chevron, bool collapsed)
        {
            // Collapsing hides only the card body, so the header stays clickable; the chevron
            // shows the collapsed state.
            body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            chevron.Text = collapsed ? "▸" : "▾";
        }

        private void PomodoroBtn_Click(object sender, RoutedEventArgs e)
        {
            // A click pauses and keeps the remaining time, or resumes; a timer at zero or below is
            // reset to the current duration before it starts.
            if (_pomodoroRunning)
            {
                _pomodoroRunning = false;
                _pomodoroTimer.Stop();
            }
            else
            {
                if (_pomodoroRemaining <= TimeSpan.Zero) _pomodoroRemaining = TimeSpan.FromMinutes(_pomodoroDurationMinutes);
                _pomodoroRunning = true;
                _pomodoroTimer.Start();
            }
            UpdatePomodoroDisplay();
        }

        private void PomodoroBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right click only opens the preset popup.
            e.Handled = true;
            PomodoroPopup.IsOpen = true;
        }

        private void PomodoroPreset_Click(object sender, RoutedEventArgs e)
        {
            PomodoroPopup.IsOpen = false;
            if (sender is Button btn && btn.Tag is string minStr)
            {
                // Any preset stops the running timer first. "reset" restores the current duration
                // without starting; a number sets a new duration, treats 10 minutes or less as a
                // break, and starts at once. Example: "5" starts a break, "50" a focus session.
                _pomodoroRunning = false;
                _pomodoroTimer.Stop();

                if (string.Equals(minStr, "reset", StringComparison.OrdinalIgnoreCase))
                {
                    _pomodoroRemaining = TimeSpan.FromMinutes(_pomodoroDurationMinutes);
                }
                else if (int.TryParse(minStr, out var mins))
                {
                    _pomodoroDurationMinutes = mins;
                    _pomodoroIsBreak = mins <= 10;
                    _pomodoroRemaining = TimeSpan.FromMinutes(mins);
                    _pomodoroRunning = true;
                    _pomodoroTimer.Start();
                }
                UpdatePomodoroDisplay();
            }
        }

        private void PomodoroTimer_Tick(object? sender, EventArgs e)
        {
            // The phase ends when one second or less is left, so a display of 00:01 finishes on
            // the next tick instead of counting to 00:00.
            if (_pomodoroRemaining.TotalSeconds <= 1)
            {
                _pomodoroRunning = false;
                _pomodoroTimer.Stop();

                var msg = _pomodoroIsBreak ? "Pause beendet – bereit für die nächste Fokus-Session!" : "Fokus-Session abgeschlossen! Zeit für eine kurze Pause.";
                if (_config.EnableNotifications) _trayManager.ShowNotification("Focus Timer", msg, false, false);
                ShowToast("⏱ " + msg);

                // Flips between focus and break and loads the next length from the config, so a
                // 50-minute preset is followed by the configured break and then the configured
                // focus length. The timer stays stopped until the next phase is started by hand.
                _pomodoroIsBreak = !_pomodoroIsBreak;
                _pomodoroDurationMinutes = _pomodoroIsBreak ? _config.PomodoroBreakMinutes : _config.PomodoroFocusMinutes;
                _pomodoroRemaining = TimeSpan.FromMinutes(_pomodoroDurationMinutes);
                UpdatePomodoroDisplay();
            }
            else
            {
                _pomodoroRemaining = _pomodoroRemaining.Subtract(TimeSpan.FromSeconds(1));
                UpdatePomodoroDisplay();
            }
        }

        private void UpdatePomodoroDisplay()
        {
            var icon = _pomodoroIsBreak ? "☕" : "⏱";
            // Minutes come from TotalMinutes, so durations of an hour or more still show as
            // minutes, e.g. 90 minutes shows 90:00.
            var totalMins = (int)_pomodoroRemaining.TotalMinutes;
            PomodoroBtn.Content = $"{icon} {totalMins:00}:{_pomodoroRemaining.Seconds:00}";

            if (_pomodoroRunning)
            {
                PomodoroBtn.BorderBrush = _pomodoroIsBreak ? (System.Windows.Media.Brush)FindResource("TnGreenBrush") : (System.Windows.Media.Brush)FindResource("TnCyanBrush");
                PomodoroBtn.Foreground = PomodoroBtn.BorderBrush;
            }
            else
            {
                PomodoroBtn.BorderBrush = (System.Windows.Media.Brush)FindResource("TnBorderBrush");
                PomodoroBtn.Foreground = (System.Windows.Media.Brush)FindResource("TnTextPrimaryBrush");
            }
        }
        #endregion

        /// <summary>
        /// Bound by the monitor picker template: DeviceName becomes the button Tag and DisplayName
        /// its text.
        /// </summary>
        private sealed class MonitorChoiceItem
        {
            public string DeviceName { get; set; } = "";
            public string DisplayName { get; set; } = "";
        }
    }
}
