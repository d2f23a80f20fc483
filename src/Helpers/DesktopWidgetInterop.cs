/*
 * Turns a WPF window into a desktop gadget through Win32 calls and manages a per-user autostart
 * entry. AttachAsDesktopGadget is called with a window: it gets the native handle, hides the
 * window from the taskbar, pushes it to the bottom of the z-order and installs a message hook that
 * refuses minimize and rewrites z-order changes. SendToDesktopLayer, BringToNormalLayer and
 * SetClickThrough later adjust the same window by handle. The autostart pair reads and writes one
 * value under the current user's Run key and swallows every registry error.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace GeminiServerWidget.Helpers
{
    public static class DesktopWidgetInterop
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TRANSPARENT = 0x00000020;

        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;

        /// <summary>
        /// Values under this key in the current user's hive are command lines that Windows starts
        /// at logon for that user.
        /// </summary>
        private const string AutoStartRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartValueName = "VpsPcMediaGeminiDashboard";

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        }

        /// <summary>
        /// keepPinnedOnDesktop is asked again on every WM_WINDOWPOSCHANGING, so flipping the
        /// setting takes effect without attaching again. Each call adds another hook, so call this
        /// once per window.
        /// </summary>
        public static void AttachAsDesktopGadget(Window window, Func<bool> keepPinnedOnDesktop)
        {
            // EnsureHandle creates the native window if it does not exist yet, so this works
            // before the window is shown.
            IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
            
            // 1. Mache das Fenster zum stabilen Tool-Window (verschwindet aus Taskleiste)
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // The flag is ORed in so the existing extended styles are kept.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);

            // 2. Platziere das Fenster hartnäckig am unteren Ende der Desktop-Ebene
            SendToDesktopLayer(hwnd);

            // 3. Füge einen harten Hook in die WindowProcedure ein, um Anwendungs-Minimize zu unterdrücken.
            // Wenn Windows 'Minimize' blockiert, kann das Fenster niemals via Win+D oder 
            // Taskleisten-KontextMenü minimieren/entfernt werden!
            var source = HwndSource.FromHwnd(hwnd);
            if (source != null)
            {
                // Runs before WPF's own message processing, so it can swallow a message or edit
                // its parameters first.
                source.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    // Unterdrücke System-Commands wie Minimieren
                    if (msg == WM_SYSCOMMAND)
                    {
                        // The low four bits of wParam are used internally by the system, so they
                        // are masked off before comparing; for example, 0xF021 still counts as
                        // SC_MINIMIZE.
                        int cmd = wParam.ToInt32() & 0xFFF0;
                        if (cmd == SC_MINIMIZE)
                        {
                            handled = true; // Anfrage von Windows hartnäckig ignorieren
                            return IntPtr.Zero;
                        }
                    }

                    // Wenn das Fenster neu positioniert/sortiert wird (z.B. Win+D drückt, um alle Fenster runterzuschalten)
                    if (msg == WM_WINDOWPOSCHANGING)
                    {
                        // When pinning is off the message passes unchanged, so the window can be
                        // raised like any other.
                        if (keepPinnedOnDesktop())
                        {
                            var wndPos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                            // Erzwinge hartnäckig, dass HWND_BOTTOM (untenliegende Gadget-Ebene) bleibt!
                            if (wndPos.hwndInsertAfter != HWND_BOTTOM)
                            {
                                wndPos.hwndInsertAfter = HWND_BOTTOM;
                                // Writes the edited struct back into the sender's buffer; false
                                // means the old content is not freed, since that memory belongs to
                                // the sender. The message is not marked handled, so default
                                // processing goes on with the new z-order.
                                Marshal.StructureToPtr(wndPos, lParam, false);
                            }
                        }
                    }

                    // Returning zero without setting handled lets every other message reach WPF
                    // and the default procedure.
                    return IntPtr.Zero;
                });
            }
        }

        public static void SendToDesktopLayer(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            // NOSIZE and NOMOVE make the zero coordinates ignored, and NOACTIVATE keeps focus
            // where it is.
            SetWindowPos(hwnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        public static void BringToNormalLayer(IntPtr hwnd)
        {
            // A zero handle is ignored, as in SendToDesktopLayer.
            if (hwnd == IntPtr.Zero) return;
            // Entferne Bottommost, weise normales NOTOPMOST zu
            SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        public static void SetClickThrough(Window window, bool clickThrough)
        {
            // Unlike EnsureHandle, Handle stays zero until the native window exists, so calls made
            // before that do nothing.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // WS_EX_TRANSPARENT lets mouse input fall through to the windows below. Both branches
            // keep WS_EX_TOOLWINDOW, so the taskbar entry stays hidden either way.
            if (clickThrough)
            {
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
            }
            else
            {
                SetWindowLong(hwnd, GWL_EXSTYLE, (exStyle | WS_EX_TOOLWINDOW) & ~WS_EX_TRANSPARENT);
            }
        }

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegistryKey, false);
                // A missing key, a missing value, a non-string value or a blank string all read as
                // disabled.
                return !string.IsNullOrWhiteSpace(key?.GetValue(AutoStartValueName) as string);
            }
            catch { return false; }
        }

        public static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegistryKey, true);
                if (key == null) return;

                if (enable)
                {
                    string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        // The path is quoted so that a path with spaces is read as one command.
                        key.SetValue(AutoStartValueName, "\"" + exePath + "\"");
                    }
                }
                else
                {
                    // Passing false means no exception is thrown when the value is already absent.
                    key.DeleteValue(AutoStartValueName, false);
                }
            }
            catch { }
        }
    }
}
