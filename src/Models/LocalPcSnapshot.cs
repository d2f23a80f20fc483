/*
 * Plain data holders for the local PC cards: WindowsSystemService fills the vitals snapshot and
 * the dev-port list, WindowsAudioMediaService the audio and media snapshot. MainWindow binds the
 * process and port ids into button Tags, which is why they are plain ints.
 */
using System.Collections.Generic;

namespace GeminiServerWidget.Models;

public class LocalPcSnapshot
{
    public string UptimeText { get; set; } = "";
    public int ProcessCount { get; set; }
    public double CpuPercent { get; set; }
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double RamPercent => RamTotalGb > 0 ? RamUsedGb / RamTotalGb * 100.0 : 0;
    public string DiskLabel { get; set; } = "";
    public double DiskUsedGb { get; set; }
    public double DiskTotalGb { get; set; }
    public double DiskPercent => DiskTotalGb > 0 ? DiskUsedGb / DiskTotalGb * 100.0 : 0;
    public string NetDownText { get; set; } = "";
    public string NetUpText { get; set; } = "";
    public List<TopProcessItem> TopProcesses { get; set; } = new();
}

public class TopProcessItem
{
    public string Name { get; set; } = "";
    public int Pid { get; set; }
}

/// <summary>A local server listening on a dev port, with the process that owns it.</summary>
public class DevPortItem
{
    public string Url { get; set; } = "";
    public int Pid { get; set; }
}

public class AudioMediaSnapshot
{
    public int MasterVolumePercent { get; set; }
    public bool IsMuted { get; set; }
    public bool HasMic { get; set; }
    public bool MicMuted { get; set; }
    public string ActiveOutputName { get; set; } = "";
    public List<AudioOutputDeviceItem> OutputDevices { get; set; } = new();

    public bool HasMediaSession { get; set; }
    public string MediaSourceApp { get; set; } = "";
    public string TrackTitle { get; set; } = "";
    public string TrackArtist { get; set; } = "";
    public bool IsPlaying { get; set; }
}

/// <summary>An active playback endpoint: Id is the endpoint ID that SetDefaultOutputDevice takes.</summary>
public class AudioOutputDeviceItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
