/*
 * Decides at startup whether the process runs a headless self-test, captures one setup-wizard
 * step, or opens the dashboard, optionally as a timed capture run. The self-test gathers one
 * snapshot from each monitoring service and writes them as indented JSON. A --config value is
 * applied first so every later WidgetConfig.Load reads the same file. Normal runs hold a named
 * per-session mutex for their whole lifetime so a second copy exits at once, and OnExit releases
 * it. The setup wizard runs before the main window whenever setup is unfinished or --wizard is
 * given.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;
using GeminiServerWidget.Views;

namespace GeminiServerWidget
{
    public partial class App : Application
    {
        /// <summary>
        /// Held from startup to exit in normal runs; stays null in self-test and capture runs, so
        /// those can run beside a live dashboard.
        /// </summary>
        private Mutex? _singleInstanceMutex;

        /// <summary>
        /// The awaits mean the rest of startup continues after WPF's startup call has returned;
        /// exceptions outside the self-test try block are not caught here.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Support custom config override for multi-instance/PoC
            string argConfig = GetArgValue(e.Args, "--config");
            if (!string.IsNullOrWhiteSpace(argConfig))
            {
                // Set before any Load or GetConfigPath call so the self-test, wizard and dashboard
                // all use this file.
                WidgetConfig.ConfigPathOverride = argConfig;
            }

            // Self-test support for headless validation
            if (e.Args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
            {
                // Every self-test failure becomes an ERROR report and exit code 1 instead of a
                // crash.
                try
                {
                    WidgetConfig cfg = WidgetConfig.Load();
                    LocalGeminiService localSvc = new LocalGeminiService
                    {
                        CustomGeminiRootPath = cfg.CustomGeminiRootPath,
                        CustomCliSettingsPath = cfg.CustomCliSettingsPath
                    };
                    VpsMonitorService vpsSvc = new VpsMonitorService();
                    WindowsSystemService pcSvc = new WindowsSystemService();
                    WindowsAudioMediaService audioSvc = new WindowsAudioMediaService();

                    // Pre-warm CPU metrics
                    pcSvc.CollectSnapshot(cfg.PcDiskDrive);
                    // The first snapshot is thrown away; the wait spaces it from the later
                    // CollectSnapshot call, whose result is the one reported.
                    await Task.Delay(250);

                    LocalGeminiSnapshot? localSnap =
                        cfg.EnableGeminiModule ? await localSvc.CollectSnapshotAsync() : null;

                    // Polled only when the VPS module is on and the SSH profile is configured;
                    // otherwise Vps is written as null, just as Local is when the assistant module
                    // is off.
                    VpsSnapshot? vpsSnap =
                        cfg.EnableVpsModule && cfg.GetSshProfile().IsConfigured
                        ? await vpsSvc.PollVpsAsync(
                            cfg.GetSshProfile(),
                            cfg.PublicBaseUrl,
                            cfg.VpsDiskMountPath,
                            cfg.PrimaryContainers,
                            cfg.EnablePaperlessAiModule,
                            cfg.PaperlessAiContainerName)
                        : null;

                    LocalPcSnapshot pcSnap = pcSvc.CollectSnapshot(cfg.PcDiskDrive);
                    AudioMediaSnapshot audioSnap = audioSvc.GetSnapshot();
                    var devPorts = pcSvc.ScanLocalDevPorts();

                    string selfTestPath = GetArgValue(e.Args, "--self-test")!;
                    // In this anonymous type, entries written as member access take their member
                    // name as the JSON key, e.g. cfg.SetupCompleted becomes "SetupCompleted".
                    var selfTestResult = new
                    {
                        ConfigPath = WidgetConfig.GetConfigPath(),
                        cfg.SetupCompleted,
                        cfg.DashboardTitle,
                        Local = localSnap,
                        Vps = vpsSnap,
                        LocalPc = pcSnap,
                        AudioMedia = audioSnap,
                        DevPorts = devPorts
                    };
                    string json = JsonSerializer.Serialize(selfTestResult, new JsonSerializerOptions { WriteIndented = true });

                    // GetArgValue returns whatever argument follows, so a missing path (flag given
                    // last) or another flag, as in "--self-test --config x", skips writing, and
                    // the process still exits with code 0.
                    if (!string.IsNullOrWhiteSpace(selfTestPath) && !selfTestPath.StartsWith("--", StringComparison.Ordinal))
                    {
                        string? selfTestDir = Path.GetDirectoryName(selfTestPath);
                        if (!string.IsNullOrWhiteSpace(selfTestDir))
                        {
                            Directory.CreateDirectory(selfTestDir);
                        }
                        File.WriteAllText(selfTestPath, json);
                    }

                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    string selfTestPath = GetArgValue(e.Args, "--self-test")!;
                    if (!string.IsNullOrWhiteSpace(selfTestPath) && !selfTestPath.StartsWith("--", StringComparison.Ordinal))
                    {
                        File.WriteAllText(selfTestPath, "ERROR: " + ex.ToString());
                    }
                    // Exit code 1 lets a caller tell failure from success without reading the
                    // file.
                    Shutdown(1);
                }
                return;
            }

            // Capture runs skip the lock so they can start while a dashboard is open; only the
            // flags' presence is checked, not whether a value follows them.
            if (!e.Args.Contains("--capture", StringComparer.OrdinalIgnoreCase) &&
                !e.Args.Contains("--capture-wizard", StringComparer.OrdinalIgnoreCase))
            {
                // Requesting initial ownership means a true isNewInstance leaves this process
                // owning the mutex until OnExit.
                _singleInstanceMutex = new Mutex(true, @"Local\VpsPcMediaGeminiDashboard_SingleInstance_Mutex", out bool isNewInstance);
                if (!isNewInstance)
                {
                    Shutdown(0);
                    return;
                }
            }

            base.OnStartup(e);

            // Screenshot capture for Setup Wizard steps
            string? captureWizardPath = GetArgValue(e.Args, "--capture-wizard");
            if (!string.IsNullOrWhiteSpace(captureWizardPath))
            {
                // Defaults to step 1 when --wizard-step is absent or not an integer, e.g.
                // "--wizard-step x" still shows step 1.
                int step = 1;
                string? stepArg = GetArgValue(e.Args, "--wizard-step");
                if (int.TryParse(stepArg, out int parsedStep))
                {
                    step = parsedStep;
                }
                WidgetConfig cfg = WidgetConfig.Load();
                var wiz = new SetupWizardWindow(cfg, new VpsMonitorService(), captureWizardPath, step);
                // Keeps the application alive when the dialog closes, so it ends only through the
                // explicit Shutdown(0).
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                wiz.ShowDialog();
                Shutdown(0);
                return;
            }

            WidgetConfig loadedConfig = WidgetConfig.Load();

            bool forceWizard = e.Args.Contains("--wizard", StringComparer.OrdinalIgnoreCase);
            string? captureArg = GetArgValue(e.Args, "--capture");
            // A --capture value suppresses the wizard, so the capture run always shows the
            // dashboard.
            if ((!loadedConfig.SetupCompleted || forceWizard) && string.IsNullOrWhiteSpace(captureArg))
            {
                // Without this, closing the wizard, the only window, would end the application
                // before the main window opens.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                var wizard = new SetupWizardWindow(loadedConfig, new VpsMonitorService());
                bool? dialogResult = wizard.ShowDialog();

                // A cancelled wizard keeps the earlier config when setup was already done (e.g.
                // opened via --wizard); with no finished setup there is nothing to show, so the
                // app exits.
                if (dialogResult == true)
                {
                    loadedConfig = wizard.ResultConfig!;
                }
                else if (!loadedConfig.SetupCompleted)
                {
                    Shutdown(0);
                    return;
                }

                // Restore normal shutdown behavior
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }

            var mainWindow = new MainWindow(loadedConfig, captureArg);
            MainWindow = mainWindow;
            mainWindow.Show();

            if (!string.IsNullOrWhiteSpace(captureArg))
            {
                // Gives the main window 3.5 seconds to render and use its capture path before the
                // process ends.
                await Task.Delay(3500);
                Shutdown(0);
            }
        }

        private static string? GetArgValue(string[] args, string flag)
        {
            // Stops one short of the end so args[i + 1] always exists; a flag given last returns
            // null, and the first match wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }

            return null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, as in a
                // second instance that found it taken; the empty catch keeps shutdown going.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch { }

            base.OnExit(e);
        }
    }
}
