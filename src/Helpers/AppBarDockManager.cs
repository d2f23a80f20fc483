/*
 * Docks a WPF window at the left or right edge of a chosen monitor in one of two ways. It can
 * register the window as a shell app bar, so the shell shrinks the work area for other windows, or
 * it can simply place the window inside the working area. ApplyDock stores its arguments and lays
 * the window out. WndProc reacts to shell position-change notifications and display changes by
 * posting a fresh ApplyDock through the dispatcher, using those stored arguments. A foreground
 * WinEvent hook remembers the last external window, and SnapCompanionWindow resizes that window,
 * or an enumerated fallback, into the space the dock leaves free. Initialize must receive the HWND
 * before any docking has an effect, and Dispose removes the registration and both hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace GeminiServerWidget.Helpers;

/// <summary>
/// Kapselt die Windows-AppBar-Docking-Logik (links / rechts / floating).
/// 
/// Die Klasse verwaltet:
/// - AppBar-Registrierung beim Windows-Explorer (ABM_NEW / ABM_QUERYPOS / ABM_SETPOS / ABM_REMOVE)
/// - HWND-Nachrichtenhook (ABN_POSCHANGED + WM_DISPLAYCHANGE für DPI-/Monitor-Änderungen)
/// - Best-effort-Ausrichten sichtbarer Drittprozess-Fenster neben dem Dock
/// - Zerstörungssichere Re-Entry-Guards
/// - WinEvent-Hook für Vordergrund-Fenster-Verfolgung
/// </summary>
public sealed class AppBarDockManager : IDisposable
{
    private const int ABM_NEW = 0x00000000;
    private const int ABM_REMOVE = 0x00000001;
    private const int ABM_QUERYPOS = 0x00000002;
    private const int ABM_SETPOS = 0x00000003;
    private const int ABN_POSCHANGED = 0x00000001;
    private const int ABE_LEFT = 0;
    private const int ABE_RIGHT = 2;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const int SW_RESTORE = 9;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    /// <summary>
    /// Window classes that IsValidCompanionCandidate rejects, compared case-insensitively, so
    /// shell, tray and desktop host windows are never snapped.
    /// </summary>
    private static readonly HashSet<string> IgnoredWindowClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
        "Progman",
        "WorkerW",
        "NotifyIconOverflowWindow",
        "Windows.UI.Core.CoreWindow",
        "TopLevelWindowForOverflowXamlIsland",
        "#32768",
        "tooltips_class32"
    };

    /// <summary>
    /// Process names, as Process.ProcessName reports them without an extension, that
    /// ResolveCompanionTargetWindow prefers; the comparison ignores case.
    /// </summary>
    private static readonly string[] PreferredTerminalProcesses = { "WindowsTerminal", "pwsh", "powershell", "cmd", "Code", "wt" };

    private readonly Window _window;
    /// <summary>
    /// Session-wide message id obtained from RegisterWindowMessage. It is handed to the shell as
    /// uCallbackMessage and matched in WndProc to recognize app bar notifications.
    /// </summary>
    private readonly uint _appBarCallbackMsg;
    /// <summary>
    /// Compared against each window's owning process so that none of this process's own windows can
    /// be picked as a companion.
    /// </summary>
    private readonly int _ownPid;
    private IntPtr _hwnd;
    private HwndSource? _hwndSource;
    private bool _appBarRegistered;
    /// <summary>
    /// True only while ApplyDock runs. WndProc ignores all messages while it is set, so messages
    /// triggered by ApplyDock's own ABM_SETPOS or SetWindowPos do not start another layout pass.
    /// </summary>
    private bool _isApplyingLayout;
    private bool _disposed;
    private DockEdge _currentEdge = DockEdge.Floating;
    private IntPtr _winEventHook = IntPtr.Zero;
    /// <summary>
    /// Held in a field so the delegate stays reachable while the native hook keeps a pointer to it;
    /// if only a local variable held it, the garbage collector could reclaim it.
    /// </summary>
    private WinEventDelegate? _winEventDelegate;

    /// <summary>True wenn die App aktuell als Windows-AppBar registriert ist.</summary>
    public bool IsAppBarRegistered => _appBarRegistered;

    /// <summary>True wenn ein Layout-Reapply läuft (Re-Entry-Guard).</summary>
    public bool IsApplyingLayout => _isApplyingLayout;

    /// <summary>Callback, das aufgerufen wird nachdem das AppBar-Layout angewendet wurde (z.B. nach Display-Change oder Work-Area-Change).</summary>
    public event Action? LayoutReapplyRequested;

    /// <summary>
    /// These four fields cache the last ApplyDock arguments so WndProc can reapply the same layout
    /// after a notification.
    /// </summary>
    private bool _useAppBar = true;
    private double _dockWidthDips = 410;
    private string _monitorDevice = "";
    /// <summary>
    /// Last foreground window that passed IsValidCompanionCandidate. The handle may have gone stale
    /// since, so it is checked again before use.
    /// </summary>
    private IntPtr _lastExternalWindow = IntPtr.Zero;

    public AppBarDockManager(Window window)
    {
        _window = window;
        _ownPid = Environment.ProcessId;
        _appBarCallbackMsg = RegisterWindowMessage("GeminiServerWidget_AppBarCallback");
        // Unregisters on process exit, so the reserved screen strip is released even when Dispose
        // is never called.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    /// <summary>
    /// Übernimmt das HWND, hängt den WndProc-Hook und startet den WinEvent-Hook
    /// für Vordergrund-Fenster-Tracking.
    /// </summary>
    public void Initialize(IntPtr hwnd)
    {
        _hwnd = hwnd;
        // HwndSource.FromHwnd returns null for a window that WPF does not host; in that case no
        // hook is attached and no automatic reapply happens.
        _hwndSource = HwndSource.FromHwnd(hwnd);
        _hwndSource?.AddHook(WndProc);

        _winEventDelegate = OnForegroundChanged;
        // Watches foreground changes in all processes and threads. Because the hook is out of
        // context, callbacks arrive through this thread's message loop.
        _winEventHook = SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _winEventDelegate, 0, 0, WINEVENT_OUTOFCONTEXT);
    }

    // ------------------------------------------------------------------
    //  Static helpers
    // ------------------------------------------------------------------

    public static DockEdge ParseDockMode(string mode)
    {
        // Matching ignores case. Null, "Floating" or any other text yields Floating.
        if (string.Equals(mode, "Left", StringComparison.OrdinalIgnoreCase)) return DockEdge.Left;
        if (string.Equals(mode, "Right", StringComparison.OrdinalIgnoreCase)) return DockEdge.Right;
        return DockEdge.Floating;
    }

    public static List<(string DeviceName, string DisplayLabel)> GetAvailableMonitors()
    {
        var result = new List<(string DeviceName, string DisplayLabel)>();
        var screens = WinForms.Screen.AllScreens;
        for (int i = 0; i < screens.Length; i++)
        {
            var s = screens[i];
            // Screens are numbered from 1 in AllScreens order, giving labels such as "Monitor 2:
            // 2560×1440". The device name is the value that ResolveTargetScreen matches later.
            string label = $"Monitor {i + 1}: {s.Bounds.Width}×{s.Bounds.Height}" + (s.Primary ? " (Hauptbildschirm)" : "");
            result.Add((s.DeviceName, label));
        }
        return result;
    }

    // ------------------------------------------------------------------
    //  Public API — Docking
    // ------------------------------------------------------------------

    public void ApplyDock(DockEdge edge, bool useAppBar, double dockWidthDips, string monitorDevice)
    {
        // The arguments are stored before the HWND check, so a call made before Initialize records
        // settings for later reapplies but moves nothing.
        _currentEdge = edge;
        _useAppBar = useAppBar;
        _dockWidthDips = Math.Clamp(dockWidthDips, 360, 600);
        _monitorDevice = monitorDevice ?? "";

        if (_hwnd == IntPtr.Zero) return;
        if (edge == DockEdge.Floating)
        {
            Unregister();
            return;
        }

        _isApplyingLayout = true;
        try
        {
            var screen = ResolveTargetScreen(_hwnd, _monitorDevice);
            double dpiScale = GetDpiScaleX();
            // Converts DIPs to device pixels with a floor of 320. For example, 410 DIPs at 150
            // percent scaling gives 615 px.
            int deviceDockWidth = Math.Max(320, (int)Math.Round(_dockWidthDips * dpiScale));

            if (useAppBar)
            {
                // The window is registered only once; a nonzero ABM_NEW result counts as success.
                if (!_appBarRegistered)
                {
                    var abd = new APPBARDATA
                    {
                        cbSize = Marshal.SizeOf<APPBARDATA>(),
                        hWnd = _hwnd,
                        uCallbackMessage = _appBarCallbackMsg
                    };
                    _appBarRegistered = SHAppBarMessage(ABM_NEW, ref abd) != 0;
                }
                // Proposes the full monitor bounds. ABM_QUERYPOS lets the shell shrink that
                // rectangle around the taskbar and other app bars; the width is then cut from the
                // chosen edge, and ABM_SETPOS reserves the result.
                var placement = new APPBARDATA
                {
                    cbSize = Marshal.SizeOf<APPBARDATA>(),
                    hWnd = _hwnd,
                    uEdge = edge == DockEdge.Left ? (uint)ABE_LEFT : (uint)ABE_RIGHT,
                    rc = new RECT { Left = screen.Bounds.Left, Top = screen.Bounds.Top, Right = screen.Bounds.Right, Bottom = screen.Bounds.Bottom }
                };
                SHAppBarMessage(ABM_QUERYPOS, ref placement);
                // For example, on the right edge with rc.Right 1920 and a width of 615, Left
                // becomes 1305.
                if (edge == DockEdge.Left)
                    placement.rc.Right = placement.rc.Left + deviceDockWidth;
                else
                    placement.rc.Left = placement.rc.Right - deviceDockWidth;
                SHAppBarMessage(ABM_SETPOS, ref placement);

                // The window follows the rectangle as returned by ABM_SETPOS, because the shell
                // may have adjusted it again; the size has floors of 200 by 300.
                int x = placement.rc.Left;
                int y = placement.rc.Top;
                int width = Math.Max(200, placement.rc.Right - placement.rc.Left);
                int height = Math.Max(300, placement.rc.Bottom - placement.rc.Top);
                SetWindowPos(_hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
            }
            else
            {
                // Drops any earlier reservation, then fits the dock inside the work area while
                // leaving at least 160 px for other windows, with a floor of 320. A 1920 px work
                // area keeps 615, while a 400 px work area gives min(615, max(320, 240)) = 320.
                Unregister();
                // Unregister set the edge to Floating; display-change reapplies still need it.
                _currentEdge = edge;
                var workArea = screen.WorkingArea;
                int width = Math.Min(deviceDockWidth, Math.Max(320, workArea.Width - 160));
                int x = edge == DockEdge.Left ? workArea.Left : workArea.Right - width;
                int y = workArea.Top;
                int height = workArea.Height;
                SetWindowPos(_hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
            }
        }
        finally
        {
            // Clearing the guard in finally keeps WndProc working even if a layout call throws.
            _isApplyingLayout = false;
        }
    }

    /// <summary>
    /// Can be called repeatedly. The flag is always cleared, even when ABM_REMOVE throws.
    /// The edge goes back to Floating, so a display change does not dock a floating or hidden
    /// window again.
    /// </summary>
    public void Unregister()
    {
        _currentEdge = DockEdge.Floating;
        if (!_appBarRegistered || _hwnd == IntPtr.Zero)
        {
            _appBarRegistered = false;
            return;
        }
        try
        {
            var abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = _hwnd };
            SHAppBarMessage(ABM_REMOVE, ref abd);
        }
        catch { }
        finally
        {
            _appBarRegistered = false;
        }
    }

    /// <summary>
    /// Returns false when there is no own HWND or no usable target. A maximized or minimized target
    /// is restored first so the new bounds apply to a normal window.
    /// </summary>
    public bool SnapCompanionWindow(DockEdge currentEdge, out string snappedTitle)
    {
        snappedTitle = "";
        if (_hwnd == IntPtr.Zero) return false;
        IntPtr target = ResolveCompanionTargetWindow();
        if (target == IntPtr.Zero || !IsWindow(target)) return false;

        snappedTitle = GetWindowTitle(target);
        if (string.IsNullOrWhiteSpace(snappedTitle)) snappedTitle = "Fenster";
        if (IsZoomed(target) || IsIconic(target)) ShowWindow(target, SW_RESTORE);

        // Starts from the monitor's working area. When the window is registered as an app bar, the
        // shell has already removed the bar from that area, so only an unregistered dashboard is
        // cut out here.
        var workArea = ResolveTargetScreen(_hwnd, _monitorDevice).WorkingArea;
        var available = new RECT { Left = workArea.Left, Top = workArea.Top, Right = workArea.Right, Bottom = workArea.Bottom };

        if (GetWindowRect(_hwnd, out var dockRectForFloat) && !_appBarRegistered)
        {
            if (currentEdge == DockEdge.Left)
                available.Left = Math.Max(available.Left, dockRectForFloat.Right);
            else if (currentEdge == DockEdge.Right)
                available.Right = Math.Min(available.Right, dockRectForFloat.Left);
            else
            {
                // When floating, the target takes the larger side of the dashboard. With the
                // dashboard at 1000 to 1410 on a 0 to 1920 area, spaceLeft is 1000 and spaceRight
                // is 510, so the target gets 0 to 1000.
                int spaceLeft = dockRectForFloat.Left - workArea.Left;
                int spaceRight = workArea.Right - dockRectForFloat.Right;
                if (spaceLeft >= spaceRight) available.Right = Math.Min(available.Right, dockRectForFloat.Left);
                else available.Left = Math.Max(available.Left, dockRectForFloat.Right);
            }
        }

        int tx = available.Left;
        int ty = available.Top;
        int twidth = Math.Max(320, available.Right - available.Left);
        int theight = Math.Max(240, available.Bottom - available.Top);

        // GetWindowRect includes invisible resize borders, while the DWM extended frame bounds
        // cover only the visible frame. Growing the target by the difference lines up the visible
        // edges exactly; for example, raw.Left 93 and visible.Left 100 shift tx 7 px to the left.
        if (GetWindowRect(target, out var raw)
            && DwmGetWindowAttribute(target, DWMWA_EXTENDED_FRAME_BOUNDS, out var visible, Marshal.SizeOf<RECT>()) == 0)
        {
            int leftInset = visible.Left - raw.Left;
            int topInset = visible.Top - raw.Top;
            int rightInset = raw.Right - visible.Right;
            int bottomInset = raw.Bottom - visible.Bottom;
            tx -= leftInset;
            ty -= topInset;
            twidth += leftInset + rightInset;
            theight += topInset + bottomInset;
        }

        // Unlike the dock's own moves, this call does not pass SWP_NOACTIVATE, and the following
        // SetForegroundWindow also hands focus to the snapped window.
        SetWindowPos(target, IntPtr.Zero, tx, ty, twidth, theight, SWP_NOZORDER | SWP_SHOWWINDOW);
        SetForegroundWindow(target);
        return true;
    }

    // ------------------------------------------------------------------
    //  Vordergrund-Fenster-Erkennung
    // ------------------------------------------------------------------

    private IntPtr ResolveCompanionTargetWindow()
    {
        // Prefers the window last brought to the foreground. Otherwise it walks the top-level
        // windows in z-order, stops at the first valid window of a preferred process, and falls
        // back to the first valid window seen.
        if (IsValidCompanionCandidate(_lastExternalWindow)) return _lastExternalWindow;

        IntPtr preferredMatch = IntPtr.Zero;
        IntPtr firstMatch = IntPtr.Zero;
        EnumWindows((hwnd, _) =>
        {
            if (!IsValidCompanionCandidate(hwnd)) return true;
            if (firstMatch == IntPtr.Zero) firstMatch = hwnd;
            string procName = GetProcessNameFromHwnd(hwnd);
            if (PreferredTerminalProcesses.Any(p => string.Equals(p, procName, StringComparison.OrdinalIgnoreCase)))
            {
                preferredMatch = hwnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);

        return preferredMatch != IntPtr.Zero ? preferredMatch : firstMatch;
    }

    /// <summary>
    /// Only valid candidates overwrite the stored handle, so switching to the desktop, the taskbar
    /// or the dashboard keeps the previous choice.
    /// </summary>
    private void OnForegroundChanged(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (hwnd == IntPtr.Zero || hwnd == _hwnd) return;
        if (IsValidCompanionCandidate(hwnd))
            _lastExternalWindow = hwnd;
    }

    private bool IsValidCompanionCandidate(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || hwnd == _hwnd) return false;
        if (!IsWindow(hwnd) || !IsWindowVisible(hwnd)) return false;
        GetWindowThreadProcessId(hwnd, out uint pid);
        // A zero pid means the owner could not be read; such windows are rejected together with
        // this process's own windows.
        if (pid == 0 || (int)pid == _ownPid) return false;
        string cls = GetWindowClassName(hwnd);
        if (IgnoredWindowClasses.Contains(cls)) return false;
        string title = GetWindowTitle(hwnd);
        if (string.IsNullOrWhiteSpace(title)) return false;
        if (!GetWindowRect(hwnd, out var r)) return false;
        // Windows smaller than 120 by 80 px are treated as non-application windows and skipped.
        if (r.Right - r.Left < 120 || r.Bottom - r.Top < 80) return false;
        return true;
    }

    // ------------------------------------------------------------------
    //  HWND-Hook (ABN_POSCHANGED + WM_DISPLAYCHANGE)
    // ------------------------------------------------------------------

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Always returns zero and leaves handled unset, so every message still reaches normal
        // processing.
        if (_disposed || _isApplyingLayout) return IntPtr.Zero;

        // The shell sends ABN_POSCHANGED in wParam of the registered callback message when the
        // taskbar or another app bar moves.
        if (msg == (int)_appBarCallbackMsg && wParam.ToInt32() == ABN_POSCHANGED)
        {
            if (_appBarRegistered)
            {
                // Posting defers the reapply until the current message is done; the lambda checks
                // state again because it may have changed before it runs.
                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_disposed) return;
                    if (_currentEdge != DockEdge.Floating && _useAppBar)
                    {
                        ApplyDock(_currentEdge, _useAppBar, _dockWidthDips, _monitorDevice);
                        LayoutReapplyRequested?.Invoke();
                    }
                }));
            }
        }
        else if (msg == WM_DISPLAYCHANGE)
        {
            // A display change can alter resolution, DPI or monitor layout, so both docking modes
            // reapply, not only the app bar mode.
            if (_currentEdge != DockEdge.Floating)
            {
                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_disposed) return;
                    if (_currentEdge != DockEdge.Floating)
                    {
                        ApplyDock(_currentEdge, _useAppBar, _dockWidthDips, _monitorDevice);
                        LayoutReapplyRequested?.Invoke();
                    }
                }));
            }
        }
        return IntPtr.Zero;
    }

    // ------------------------------------------------------------------
    //  Hilfsmethoden
    // ------------------------------------------------------------------

    private double GetDpiScaleX()
    {
        var source = PresentationSource.FromVisual(_window);
        if (source?.CompositionTarget is not null)
        {
            // M11 is the horizontal device scale. The result is 1.0 until the window has a
            // presentation source, with a floor of 0.5.
            return Math.Max(0.5, source.CompositionTarget.TransformToDevice.M11);
        }
        return 1.0;
    }

    /// <summary>
    /// Chooses the named device if it is present, then the screen that shows the HWND, then the
    /// primary screen, then the first screen.
    /// </summary>
    private static WinForms.Screen ResolveTargetScreen(IntPtr hwnd, string? deviceName)
    {
        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            var match = WinForms.Screen.AllScreens.FirstOrDefault(s =>
                string.Equals(s.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        if (hwnd != IntPtr.Zero) return WinForms.Screen.FromHandle(hwnd);
        return WinForms.Screen.PrimaryScreen ?? WinForms.Screen.AllScreens[0];
    }

    private static string GetWindowClassName(IntPtr hwnd)
    {
        var sb = new StringBuilder(128);
        // Names longer than the 128-character buffer are cut off; the name serves only for the
        // ignored-class lookup.
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string GetWindowTitle(IntPtr hwnd)
    {
        int len = GetWindowTextLength(hwnd);
        if (len <= 0) return "";
        // Two extra characters leave room for the terminator, so the full title fits.
        var sb = new StringBuilder(len + 2);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// Returns "" whenever the process cannot be opened, for example because it has already exited.
    /// </summary>
    private static string GetProcessNameFromHwnd(IntPtr hwnd)
    {
        try
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return ""; }
    }

    private void OnProcessExit(object? sender, EventArgs e) => Unregister();

    public void Dispose()
    {
        // A second call returns at once. Unregistering comes before unhooking, and the WndProc
        // hook is removed last.
        if (_disposed) return;
        _disposed = true;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        Unregister();
        if (_winEventHook != IntPtr.Zero)
        {
            UnhookWinEvent(_winEventHook);
            _winEventHook = IntPtr.Zero;
        }
        _winEventDelegate = null;
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
    }

    // ------------------------------------------------------------------
    //  Structs & P/Invokes
    // ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
        WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    /// <summary>
    /// Returns zero on success; SnapCompanionWindow applies the frame correction only in that case.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);
}
