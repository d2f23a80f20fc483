/*
 * Reads the local Windows PC's vitals and dev servers for the PC cards. CollectSnapshot samples
 * CPU time through GetSystemTimes and the network byte counters, and turns the change since the
 * previous call into a load percentage and transfer rates, so the first call after start only sets
 * the baseline. RAM comes from GlobalMemoryStatusEx and the disk from DriveInfo. ScanLocalDevPorts
 * lists the listening TCP ports in the dev-server range with their owning process through
 * GetExtendedTcpTable, and TryKillProcess ends such a process with its child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using GeminiServerWidget.Models;

namespace GeminiServerWidget.Services;

/// <summary>
/// Keeps the previous CPU and network samples between calls; MainWindow calls CollectSnapshot from
/// one worker at a time, guarded by its own refresh flag.
/// </summary>
public class WindowsSystemService
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;

    private ulong _prevIdle, _prevKernel, _prevUser;
    private bool _hasCpuSample;
    private long _prevBytesIn, _prevBytesOut;
    private readonly Stopwatch _netClock = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        public uint Low;
        public uint High;
        public ulong Value => ((ulong)High << 32) | Low;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>
    /// A blank drive means the Windows system drive. Each part is read on its own, so a failing
    /// one leaves only its fields at their defaults.
    /// </summary>
    public LocalPcSnapshot CollectSnapshot(string drive)
    {
        var snap = new LocalPcSnapshot
        {
            UptimeText = VpsMonitorService.FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount64))
        };

        // CPU: the busy share of the time passed since the previous call. Kernel time includes
        // the idle time, so kernel plus user is the whole.
        if (GetSystemTimes(out var idleFt, out var kernelFt, out var userFt))
        {
            ulong idle = idleFt.Value, kernel = kernelFt.Value, user = userFt.Value;
            if (_hasCpuSample)
            {
                double total = (kernel - _prevKernel) + (user - _prevUser);
                if (total > 0)
                    snap.CpuPercent = Math.Clamp((1.0 - (idle - _prevIdle) / total) * 100.0, 0, 100);
            }
            _prevIdle = idle; _prevKernel = kernel; _prevUser = user;
            _hasCpuSample = true;
        }

        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref mem))
        {
            snap.RamTotalGb = mem.ullTotalPhys / 1073741824.0;
            snap.RamUsedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;
        }

        try
        {
            string root = string.IsNullOrWhiteSpace(drive)
                ? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\"
                : drive.Trim();
            var di = new DriveInfo(root);
            snap.DiskLabel = di.Name.TrimEnd('\\');
            snap.DiskTotalGb = di.TotalSize / 1073741824.0;
            snap.DiskUsedGb = (di.TotalSize - di.TotalFreeSpace) / 1073741824.0;
        }
        catch { }

        try
        {
            long bytesIn = 0, bytesOut = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPStatistics();
                bytesIn += stats.BytesReceived;
                bytesOut += stats.BytesSent;
            }
            double seconds = _netClock.Elapsed.TotalSeconds;
            // The first call only stores the counters; a counter that went down (an adapter
            // left) counts as no traffic.
            bool hasNetSample = _netClock.IsRunning && seconds > 0;
            snap.NetDownText = FormatRate(hasNetSample ? Math.Max(0, bytesIn - _prevBytesIn) / seconds : 0);
            snap.NetUpText = FormatRate(hasNetSample ? Math.Max(0, bytesOut - _prevBytesOut) / seconds : 0);
            _prevBytesIn = bytesIn;
            _prevBytesOut = bytesOut;
            _netClock.Restart();
        }
        catch { }

        var processes = Process.GetProcesses();
        snap.ProcessCount = processes.Length;
        var sized = new List<(string Name, int Pid, long WorkingSet)>();
        foreach (var p in processes)
        {
            // Processes that end meanwhile or deny access are skipped.
            try { sized.Add((p.ProcessName, p.Id, p.WorkingSet64)); } catch { }
            p.Dispose();
        }
        snap.TopProcesses = sized.OrderByDescending(p => p.WorkingSet).Take(3)
            .Select(p => new TopProcessItem { Name = p.Name, Pid = p.Pid }).ToList();

        return snap;
    }

    /// <summary>
    /// Bytes per second as text, e.g. 1258291 gives "1.2 MB/s".
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1048576) return (bytesPerSecond / 1048576).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        if (bytesPerSecond >= 1024) return (bytesPerSecond / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB/s";
        return ((long)bytesPerSecond).ToString(CultureInfo.InvariantCulture) + " B/s";
    }

    /// <summary>
    /// Listening TCP ports from 3000 to 9999, IPv4 and IPv6 together, one item per port (the first
    /// owner found) sorted by port.
    /// </summary>
    public List<DevPortItem> ScanLocalDevPorts()
    {
        var owners = new SortedDictionary<int, int>();
        // Row layouts of MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID: size, then the offsets
        // of the local port and the owning pid.
        ReadListeners(AF_INET, 24, 8, 20, owners);
        ReadListeners(AF_INET6, 56, 20, 52, owners);
        return owners.Select(kv => new DevPortItem { Url = $"http://localhost:{kv.Key}", Pid = kv.Value }).ToList();
    }

    private static void ReadListeners(int family, int rowSize, int portOffset, int pidOffset, SortedDictionary<int, int> owners)
    {
        int size = 0;
        // The first call only asks for the buffer size.
        if (GetExtendedTcpTable(IntPtr.Zero, ref size, true, family, TCP_TABLE_OWNER_PID_LISTENER, 0) != ERROR_INSUFFICIENT_BUFFER) return;
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, true, family, TCP_TABLE_OWNER_PID_LISTENER, 0) != 0) return;
            int count = Marshal.ReadInt32(table);
            for (int i = 0; i < count; i++)
            {
                // The rows follow the four-byte entry count.
                IntPtr row = table + 4 + i * rowSize;
                int rawPort = Marshal.ReadInt32(row, portOffset);
                // The port sits in network byte order in the low two bytes.
                int port = ((rawPort & 0xFF) << 8) | ((rawPort >> 8) & 0xFF);
                if (port < 3000 || port > 9999) continue;
                owners.TryAdd(port, Marshal.ReadInt32(row, pidOffset));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    /// <summary>
    /// Ends the process together with the processes it started, such as a dev server's workers.
    /// </summary>
    public bool TryKillProcess(int pid, out string message)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            string name = process.ProcessName;
            process.Kill(entireProcessTree: true);
            message = $"{name} (PID {pid}) beendet";
            return true;
        }
        catch (Exception ex)
        {
            message = $"PID {pid} konnte nicht beendet werden: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Names of the fixed drives that are ready, such as "C:\".
    /// </summary>
    public static List<string> GetAvailableLocalDrives()
    {
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.Name)
            .ToList();
    }
}
