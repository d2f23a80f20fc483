/*
 * Plain data holders that VpsMonitorService.PollVpsAsync fills from one bundled SSH poll: the
 * server's vitals, its Docker containers and, when that module is on, the Paperless-AI usage
 * figures. The percentages are derived from used and total, so they never disagree with them.
 */
using System;
using System.Collections.Generic;

namespace GeminiServerWidget.Models;

public class VpsSnapshot
{
    public DateTime FetchedAt { get; set; }
    public bool IsOnline { get; set; }
    public string ErrorMessage { get; set; } = "";
    /// <summary>Response time of the public URL; -1 when there is none or it did not answer.</summary>
    public int PingMs { get; set; } = -1;
    public double CpuPercent { get; set; }
    public string LoadAvg { get; set; } = "-";
    public string UptimeText { get; set; } = "-";
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double RamPercent => RamTotalGb > 0 ? RamUsedGb / RamTotalGb * 100.0 : 0;
    public double DiskUsedGb { get; set; }
    public double DiskTotalGb { get; set; }
    public double DiskPercent => DiskTotalGb > 0 ? DiskUsedGb / DiskTotalGb * 100.0 : 0;
    public List<DockerContainerItem> Containers { get; set; } = new();
    public PaperlessAiSnapshot PaperlessAi { get; set; } = new();
}

/// <summary>
/// One line of docker ps; the CPU and memory texts are filled by MainWindow when live stats are on.
/// </summary>
public class DockerContainerItem
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    public string StatusText { get; set; } = "";
    public bool IsInfrastructure { get; set; }
    public bool IsRunning => string.Equals(State, "running", StringComparison.OrdinalIgnoreCase);
    public bool IsUnhealthy => StatusText.Contains("unhealthy", StringComparison.OrdinalIgnoreCase);
    public string CpuPercentText { get; set; } = "";
    public string MemUsageText { get; set; } = "";
}

/// <summary>
/// Figures read by the node query inside the Paperless-AI container; Available stays false when
/// the query could not run or the database could not be opened.
/// </summary>
public class PaperlessAiSnapshot
{
    public bool Available { get; set; }
    public string Model { get; set; } = "";
    public bool AutoProcessing { get; set; }
    public string ScanInterval { get; set; } = "";
    public int TodayRequests { get; set; }
    public long TodayPromptTokens { get; set; }
    public long TodayCompletionTokens { get; set; }
    public long TodayTotalTokens { get; set; }
    public int TodayAvgDurationMs { get; set; }
    public int WeekRequests { get; set; }
    public long WeekTotalTokens { get; set; }
    public int AllTimeRequests { get; set; }
    public long AllTimeTotalTokens { get; set; }
    public int ProcessedDocuments { get; set; }
    public int FailedOrPendingDocuments { get; set; }
    public List<PaperlessAiDocItem> RecentDocuments { get; set; } = new();
}

public class PaperlessAiDocItem
{
    public int DocumentId { get; set; }
    public string Title { get; set; } = "";
    public int TotalTokens { get; set; }
    public int DurationMs { get; set; }
    public string TimeAgo { get; set; } = "";
}
