/*
 * Shows one container's logs in a borderless, draggable window. On load and on refresh,
 * ReloadLogsAsync fetches the text through the monitor service with the given SSH profile, stores
 * it in _rawLogs, and then ApplyFilter writes either all of it or only the matching lines into
 * LogTextBox. Every filter change re-reads _rawLogs, so filtering never fetches again. Copy takes
 * what is currently shown, so a filtered view copies only the matching lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GeminiServerWidget.Services;
using GeminiServerWidget.Models;

namespace GeminiServerWidget.Views
{
    public partial class LogViewerWindow : Window
    {
        private readonly VpsMonitorService _vpsService;
        private readonly SshConnectionProfile _sshProfile;
        private readonly string _containerName;
        /// <summary>
        /// Starts empty so that filtering before the first load shows nothing.
        /// </summary>
        private string _rawLogs = "";

        public LogViewerWindow(VpsMonitorService vpsService, SshConnectionProfile sshProfile, string containerName)
        {
            InitializeComponent();
            _vpsService = vpsService;
            _sshProfile = sshProfile;
            _containerName = containerName;

            TitleText.Text = $"Logs · {containerName}";

            // Initial Logs laden
            this.Loaded += async (_, __) => await ReloadLogsAsync();
        }

        private async Task ReloadLogsAsync()
        {
            StatusHintText.Text = "Lade Logs vom VPS...";
            _rawLogs = await _vpsService.FetchContainerLogsAsync(_sshProfile, _containerName, 180);
            StatusHintText.Text = $"Stand: {DateTime.Now:HH:mm:ss}";
            ApplyFilter();
            LogTextBox.ScrollToEnd();
        }

        private void ApplyFilter()
        {
            string filter = FilterBox.Text.Trim();
            if (string.IsNullOrEmpty(filter))
            {
                LogTextBox.Text = _rawLogs;
                return;
            }

            // Filter "err" keeps "Error: x" and drops "ok", since case is ignored. Only '\n'
            // splits lines, so a trailing '\r' stays on its line and is rejoined unchanged.
            var filteredLines = _rawLogs.Split('\n')
                .Where(l => l.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            
            LogTextBox.Text = string.Join("\n", filteredLines);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the button is no longer pressed when it runs, and the empty
                // catch swallows that.
                try { DragMove(); } catch { }
            }
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e) => await ReloadLogsAsync();

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds it, and then the status
                // text stays unchanged.
                Clipboard.SetText(LogTextBox.Text ?? "");
                StatusHintText.Text = "In Zwischenablage kopiert!";
            }
            catch { }
        }

        private void FilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
