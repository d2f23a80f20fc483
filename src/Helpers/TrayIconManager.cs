/*
 * Owns the notification-area icon and its context menu, and turns each menu click into an event
 * for the host to handle; the class itself changes no settings. The host subscribes to the events,
 * then calls UpdateStates whenever its settings or status change, so the check marks, the SSH
 * entry and the tooltip match. ShowNotification shows balloon messages through the same icon.
 * Dispose removes the icon and frees the drawn image.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GeminiServerWidget.Helpers
{
    public sealed class TrayIconManager : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// Drawn once in the constructor and disposed in Dispose together with the NotifyIcon.
        /// It wraps a handle it does not own, so Dispose also destroys that handle.
        /// </summary>
        private readonly System.Drawing.Icon _generatedIcon;
        /// <summary>
        /// Menu items are kept as fields because UpdateStates later changes their check marks,
        /// visibility or text.
        /// </summary>
        private readonly ToolStripMenuItem _lockItem;
        private readonly ToolStripMenuItem _pinDesktopItem;
        private readonly ToolStripMenuItem _autoStartItem;
        private readonly ToolStripMenuItem _notificationsItem;
        private readonly ToolStripMenuItem _dockRightItem;
        private readonly ToolStripMenuItem _dockLeftItem;
        private readonly ToolStripMenuItem _dockFloatingItem;
        private readonly ToolStripMenuItem _sshItem;

        // Callbacks
        public event Action? ShowRequested;
        /// <summary>
        /// Every event is raised with ?.Invoke, so a click with no subscriber does nothing.
        /// </summary>
        public event Action? RefreshRequested;
        public event Action? OpenWizardRequested;
        public event Action? ToggleLockRequested;
        public event Action? TogglePinDesktopRequested;
        public event Action? ToggleAutoStartRequested;
        public event Action? ToggleNotificationsRequested;
        /// <summary>
        /// Raised with "Right", "Left" or "Floating", the same strings UpdateStates compares
        /// against.
        /// </summary>
        public event Action<string>? DockModeRequested;
        public event Action? SnapCompanionRequested;
        public event Action? OpenSshRequested;
        public event Action? ExitRequested;

        /// <summary>
        /// The click handlers read the events only when a click happens, so subscribing after
        /// construction is enough. The icon becomes visible as soon as the constructor returns.
        /// </summary>
        public TrayIconManager()
        {
            _generatedIcon = CreateTokyoNightTrayIcon();

            // Kontextmenü bauen
            var contextMenu = new ContextMenuStrip();
            contextMenu.BackColor = System.Drawing.Color.FromArgb(26, 27, 38);
            contextMenu.ForeColor = System.Drawing.Color.FromArgb(192, 202, 245);
            contextMenu.ShowImageMargin = true;

            var showItem = new ToolStripMenuItem("Widget einblenden");
            showItem.Click += (_, _) => ShowRequested?.Invoke();
            contextMenu.Items.Add(showItem);

            var refreshItem = new ToolStripMenuItem("Jetzt aktualisieren");
            refreshItem.Click += (_, _) => RefreshRequested?.Invoke();
            contextMenu.Items.Add(refreshItem);

            var wizardItem = new ToolStripMenuItem("Einrichtungs-Assistent...");
            wizardItem.Click += (_, _) => OpenWizardRequested?.Invoke();
            contextMenu.Items.Add(wizardItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            _dockRightItem = new ToolStripMenuItem("Dock: Rechts (AppBar)");
            _dockRightItem.Click += (_, _) => DockModeRequested?.Invoke("Right");
            contextMenu.Items.Add(_dockRightItem);

            _dockLeftItem = new ToolStripMenuItem("Dock: Links (AppBar)");
            _dockLeftItem.Click += (_, _) => DockModeRequested?.Invoke("Left");
            contextMenu.Items.Add(_dockLeftItem);

            _dockFloatingItem = new ToolStripMenuItem("Dock: Floating");
            _dockFloatingItem.Click += (_, _) => DockModeRequested?.Invoke("Floating");
            contextMenu.Items.Add(_dockFloatingItem);

            var snapItem = new ToolStripMenuItem("Shell daneben ausrichten");
            snapItem.Click += (_, _) => SnapCompanionRequested?.Invoke();
            contextMenu.Items.Add(snapItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            _lockItem = new ToolStripMenuItem("Position sperren");
            _lockItem.Click += (_, _) => ToggleLockRequested?.Invoke();
            contextMenu.Items.Add(_lockItem);

            _pinDesktopItem = new ToolStripMenuItem("Auf Desktop verankern (Win+D fest)");
            _pinDesktopItem.Click += (_, _) => TogglePinDesktopRequested?.Invoke();
            contextMenu.Items.Add(_pinDesktopItem);

            _autoStartItem = new ToolStripMenuItem("Mit Windows starten");
            _autoStartItem.Click += (_, _) => ToggleAutoStartRequested?.Invoke();
            contextMenu.Items.Add(_autoStartItem);

            _notificationsItem = new ToolStripMenuItem("Benachrichtigungen aktiv");
            _notificationsItem.Click += (_, _) => ToggleNotificationsRequested?.Invoke();
            contextMenu.Items.Add(_notificationsItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            _sshItem = new ToolStripMenuItem("SSH-Terminal öffnen");
            _sshItem.Click += (_, _) => OpenSshRequested?.Invoke();
            contextMenu.Items.Add(_sshItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            var exitItem = new ToolStripMenuItem("Beenden");
            exitItem.Click += (_, _) => ExitRequested?.Invoke();
            contextMenu.Items.Add(exitItem);

            // NotifyIcon initialisieren
            _notifyIcon = new NotifyIcon
            {
                Icon = _generatedIcon,
                Text = "VPS / PC / Media / Gemini Dashboard",
                ContextMenuStrip = contextMenu,
                Visible = true
            };

            // A double-click raises the same event as the first menu item.
            _notifyIcon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        }

        /// <summary>
        /// Draws a 32x32 image: a filled circle with a 2.2-pixel outline, and an eight-point
        /// polygon that alternates between tips 10 pixels from the centre (16,16) and inner
        /// corners, forming a four-pointed star.
        /// </summary>
        private static System.Drawing.Icon CreateTokyoNightTrayIcon()
        {
            using var bitmap = new System.Drawing.Bitmap(32, 32);
            using var g = System.Drawing.Graphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clearing to transparent keeps the corners outside the circle see-through.
            g.Clear(System.Drawing.Color.Transparent);

            using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 26, 27, 38));
            using var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 122, 162, 247), 2.2f);
            g.FillEllipse(bg, 2, 2, 28, 28);
            g.DrawEllipse(border, 2, 2, 28, 28);

            var points = new System.Drawing.PointF[]
            {
                new System.Drawing.PointF(16, 6), 
                new System.Drawing.PointF(18.8f, 13.2f), 
                new System.Drawing.PointF(26, 16), 
                new System.Drawing.PointF(18.8f, 18.8f),
                new System.Drawing.PointF(16, 26), 
                new System.Drawing.PointF(13.2f, 18.8f), 
                new System.Drawing.PointF(6, 16), 
                new System.Drawing.PointF(13.2f, 13.2f)
            };

            using var neonBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 125, 207, 255));
            g.FillPolygon(neonBrush, points);

            // The bitmap and drawing objects are disposed on return. The returned Icon wraps an
            // icon handle created from the bitmap without owning it; Dispose destroys the handle.
            return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }

        /// <summary>
        /// Only mirrors the host's values onto the menu and tooltip; it raises no events.
        /// </summary>
        public void UpdateStates(bool isLocked, bool isPinnedDesktop, bool isAutoStart, bool notificationsEnabled, string dockMode, string tooltipSummary, bool vpsEnabled = true, string sshHostLabel = "")
        {
            _lockItem.Checked = isLocked;
            _pinDesktopItem.Checked = isPinnedDesktop;
            _autoStartItem.Checked = isAutoStart;
            _notificationsItem.Checked = notificationsEnabled;

            // Dock matching ignores case, so "right" checks Right. Any other value, such as "Top"
            // or an empty string, checks Floating.
            _dockRightItem.Checked = string.Equals(dockMode, "Right", StringComparison.OrdinalIgnoreCase);
            _dockLeftItem.Checked = string.Equals(dockMode, "Left", StringComparison.OrdinalIgnoreCase);
            _dockFloatingItem.Checked = !_dockRightItem.Checked && !_dockLeftItem.Checked;

            // The SSH entry is shown only when the VPS part is enabled and a host label is given;
            // the label also goes into the item text.
            _sshItem.Visible = vpsEnabled && !string.IsNullOrWhiteSpace(sshHostLabel);
            _sshItem.Text = string.IsNullOrWhiteSpace(sshHostLabel)
                ? "SSH-Terminal öffnen"
                : $"SSH-Terminal ({sshHostLabel}) öffnen";

            // A blank summary keeps the previous tooltip.
            if (!string.IsNullOrWhiteSpace(tooltipSummary))
            {
                // Longer summaries are cut to their first 62 characters; for an 80-character
                // summary, characters 0 to 61 are shown.
                _notifyIcon.Text = tooltipSummary.Length > 62 ? tooltipSummary[..62] : tooltipSummary;
            }
        }

        public void ShowNotification(string title, string message, bool isWarning = false, bool isError = false)
        {
            try
            {
                // Error takes priority over warning when both flags are set.
                var icon = isError ? ToolTipIcon.Error : (isWarning ? ToolTipIcon.Warning : ToolTipIcon.Info);
                // 4500 is the display time in milliseconds. Any failure is swallowed, so a
                // notification never breaks the caller.
                _notifyIcon.ShowBalloonTip(4500, title, message, icon);
            }
            catch { }
        }

        public void Dispose()
        {
            // Hiding the icon first removes it from the notification area right away.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            DestroyIcon(_generatedIcon.Handle);
            _generatedIcon.Dispose();
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
