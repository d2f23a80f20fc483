/*
 * Runs the VPS jobs as MainWindow, the log window and the setup wizard call them, through
 * VpsMonitorService's ssh child process against the fixture's local sshd. The host figures are
 * this machine's own; the containers come from the Docker stand-in in stubs/.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;
using Xunit;

namespace GeminiServerWidget.Tests;

[Collection("Ssh")]
public class VpsJobsTests
{
    private static readonly string[] Containers =
    {
        "web|running|Up 2 hours (healthy)|1.50%|120.5MiB / 7.7GiB",
        "api|running|Up 5 minutes (unhealthy)|3.00%|80MiB / 7.7GiB",
        "worker|exited|Exited (1) About an hour ago|0.00%|0B / 0B",
        "app-db|running|Up 3 days|0.20%|300MiB / 7.7GiB",
        "redis|exited|Exited (0) 2 days ago|0.00%|0B / 0B"
    };

    private readonly SshServerFixture _ssh;
    private readonly VpsMonitorService _service = new();

    public VpsJobsTests(SshServerFixture ssh)
    {
        _ssh = ssh;
        _ssh.SetContainers(Containers);
    }

    [Fact]
    public async Task PollVps_ReadsHostFiguresContainersAndPing()
    {
        // A local HTTP endpoint answering 204 No Content serves as the ping target.
        using var http = SshServerFixture.ServeHttp(ctx =>
        {
            ctx.Response.StatusCode = 204;
            return Task.CompletedTask;
        }, out int httpPort);
        // Uptime is formatted both before and after the poll, because the text can change while
        // the poll runs; either value is accepted.
        string uptimeBefore = UptimeNow();

        var snap = await _service.PollVpsAsync(_ssh.Profile, $"http://127.0.0.1:{httpPort}/");

        Assert.True(snap.IsOnline, snap.ErrorMessage);
        Assert.InRange(snap.PingMs, 0, 4000);
        Assert.InRange(snap.CpuPercent, 0, 100);
        // /proc/meminfo gives kilobytes, so dividing by 1048576 gives gigabytes, e.g. 16384000 kB
        // is 15.625.
        long memTotalKb = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value);
        Assert.Equal(memTotalKb / 1048576.0, snap.RamTotalGb, 6);
        Assert.InRange(snap.RamPercent, 0.1, 100);
        // The remote host is this machine, so the disk total must match df for the default mount
        // '/'.
        Assert.Equal(DfTotalGb("/"), snap.DiskTotalGb, 6);
        Assert.InRange(snap.DiskPercent, 0.1, 100);
        // Two load figures with two decimals each, joined by ' / '.
        Assert.Matches(@"^\d+\.\d\d / \d+\.\d\d$", snap.LoadAvg);
        Assert.Contains(snap.UptimeText, new[] { uptimeBefore, UptimeNow() });

        // Without a primary list the names decide: -db, redis and worker are infrastructure.
        // Within each group the running and healthy containers come last.
        Assert.Equal(new[] { "api", "web", "redis", "worker", "app-db" }, snap.Containers.Select(c => c.Name));
        Assert.Equal(new[] { false, false, true, true, true }, snap.Containers.Select(c => c.IsInfrastructure));
        // 'Up 2 hours (healthy)' is shortened to 'Up 2h' with the health note kept; 'About an hour
        // ago' becomes '~1h ago'.
        Assert.Equal("Up 2h (healthy)", snap.Containers[1].StatusText);
        Assert.Equal("Exited (1) ~1h ago", snap.Containers[3].StatusText);
        // Containers[0] is api, placed first in its group by its unhealthy state.
        Assert.True(snap.Containers[0].IsUnhealthy);
        // Paperless-AI was not enabled for this poll, so it stays unavailable.
        Assert.False(snap.PaperlessAi.Available);
        http.Stop();
    }

    [Fact]
    public async Task PollVps_PrimaryListMarksAllOthersAsInfrastructure()
    {
        // With web and worker listed as primary, worker is no longer infrastructure by its name,
        // and every other container, api included, becomes infrastructure.
        var snap = await _service.PollVpsAsync(_ssh.Profile, "", "/", new[] { "web", "worker" });

        Assert.Equal(new[] { "worker", "web", "api", "redis", "app-db" }, snap.Containers.Select(c => c.Name));
        Assert.Equal(new[] { false, false, true, true, true }, snap.Containers.Select(c => c.IsInfrastructure));
        // An empty ping address leaves PingMs at -1.
        Assert.Equal(-1, snap.PingMs);
    }

    [Fact]
    public async Task PollVps_ClosedPortIsOfflineWithSshsError()
    {
        // FreePort releases the port it found, so nothing listens there and the refusal text from
        // ssh itself reaches ErrorMessage.
        var closed = new SshConnectionProfile { Host = "127.0.0.1", User = _ssh.Profile.User, Port = SshServerFixture.FreePort(), IdentityFile = _ssh.Profile.IdentityFile };

        var snap = await _service.PollVpsAsync(closed, "");

        Assert.False(snap.IsOnline);
        Assert.Contains("Connection refused", snap.ErrorMessage);
    }

    [Fact]
    public async Task PollVps_UsesTheMountPathOnlyWhenItIsSafe()
    {
        var shm = await _service.PollVpsAsync(_ssh.Profile, "", "/dev/shm");
        // A path holding a quote and a semicolon is not used, and the disk figures fall back to
        // '/'.
        var unsafePath = await _service.PollVpsAsync(_ssh.Profile, "", "/dev/shm'; echo '");

        Assert.Equal(DfTotalGb("/dev/shm"), shm.DiskTotalGb, 6);
        Assert.Equal(DfTotalGb("/"), unsafePath.DiskTotalGb, 6);
    }

    [Fact]
    public async Task ControlContainer_ChangesWhatTheNextPollShows()
    {
        Assert.Equal((true, "web: stop erfolgreich"), await _service.ControlContainerAsync(_ssh.Profile, "web", "stop"));
        Assert.Equal("exited", await StateOf("web"));

        // The action is accepted regardless of case.
        Assert.True((await _service.ControlContainerAsync(_ssh.Profile, "web", "Start")).Ok);
        Assert.Equal("running", await StateOf("web"));

        // restart brings the exited worker up as running.
        Assert.True((await _service.ControlContainerAsync(_ssh.Profile, "worker", "restart")).Ok);
        Assert.Equal("running", await StateOf("worker"));

        // An unknown container fails, and docker's own error text is passed through in the
        // message.
        var (ok, message) = await _service.ControlContainerAsync(_ssh.Profile, "ghost", "stop");
        Assert.False(ok);
        Assert.Contains("No such container: ghost", message);
    }

    [Fact]
    public async Task ControlContainer_RefusesUnsafeNamesAndUnknownActionsWithoutSsh()
    {
        // A profile that ssh could not use shows that the refusal comes first.
        var none = new SshConnectionProfile();

        // Both are rejected with fixed messages even though this profile has no host, so neither
        // 'web;reboot' nor 'rm' reaches the remote side.
        Assert.Equal((false, "Ungültiger Container-Name."), await _service.ControlContainerAsync(none, "web;reboot", "stop"));
        Assert.Equal((false, "Ungültige Aktion."), await _service.ControlContainerAsync(none, "web", "rm"));
        // The log fetch refuses a name that starts with a dash in the same way.
        Assert.Equal("Ungültiger Container-Name.", await _service.FetchContainerLogsAsync(none, "-x"));
    }

    [Fact]
    public async Task FetchContainerLogs_ReturnsTheLastLinesWithAtLeastTwenty()
    {
        File.WriteAllLines(Path.Combine(_ssh.DockerDir, "web.log"),
            Enumerable.Range(1, 25).Select(i => $"2026-12-15T10:00:{i:00}.000000000Z line {i}"));

        string logs = await _service.FetchContainerLogsAsync(_ssh.Profile, "web", 5);

        var lines = logs.TrimEnd('\n').Split('\n');
        Assert.Equal(20, lines.Length);
        Assert.EndsWith("line 6", lines[0]);
        Assert.Equal("2026-12-15T10:00:25.000000000Z line 25", lines[^1]);
    }

    [Fact]
    public async Task FetchContainerStats_ListsRunningContainersWithMemoryBeforeTheSlash()
    {
        // Only running containers are listed, so the exited worker and redis are absent.
        var stats = await _service.FetchContainerStatsAsync(_ssh.Profile);

        Assert.Equal(new[] { "api", "app-db", "web" }, stats.Keys.OrderBy(k => k));
        // Looking up 'WEB' finds 'web', so keys compare case-insensitively; memory keeps only the
        // part before ' / '.
        Assert.Equal(("1.50%", "120.5MiB"), stats["WEB"]);
    }

    [Fact]
    public async Task DiskUsageThenPrune_RemovesTheExitedContainers()
    {
        // A 2000-byte log gives the exited worker a size, reported as 2.0kB reclaimable and then
        // freed by the prune.
        File.WriteAllText(Path.Combine(_ssh.DockerDir, "worker.log"), new string('x', 2000) + "\n");

        var (dfOk, usage) = await _service.FetchDockerDiskUsageAsync(_ssh.Profile);
        Assert.True(dfOk, usage);
        Assert.StartsWith("Containers: ", usage);
        Assert.Contains("(frei: 2.0kB", usage);

        var (pruneOk, summary) = await _service.PruneDockerAsync(_ssh.Profile);
        Assert.True(pruneOk, summary);
        // Prune returns only docker's summary line.
        Assert.Equal("Total reclaimed space: 2.0kB", summary);

        var snap = await _service.PollVpsAsync(_ssh.Profile, "");
        // Only the running containers remain; the exited worker and redis were removed.
        Assert.Equal(new[] { "api", "app-db", "web" }, snap.Containers.Select(c => c.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task CheckSystemUpdates_CountsThisMachinesAptUpdates()
    {
        // Runs against this machine's real apt state, so only the message shape is checked: no
        // updates, one or several, optionally with a restart note.
        var (ok, message) = await _service.CheckSystemUpdatesAsync(_ssh.Profile);

        Assert.True(ok, message);
        Assert.Matches(@"^(VPS ist aktuell \(0 Updates\)|\d+ Paket-Updates? verfügbar)( · Neustart erforderlich)?$", message);
    }

    [Fact]
    public async Task ProbeVps_ReadsHostMountsAndClassifiesContainers()
    {
        // Adds a paperless-ai container to the fixed list so that detection has something to find.
        _ssh.SetContainers(Containers.Append("paperless-ai|running|Up 1 hour|0%|0B / 0B").ToArray());
        // PRETTY_NAME with or without quotes, up to a closing quote or the line end.
        string prettyName = Regex.Match(File.ReadAllText("/etc/os-release"), "^PRETTY_NAME=\"?([^\"\n]*)", RegexOptions.Multiline).Groups[1].Value;

        var result = await SshConfigDiscoveryService.ProbeVpsAsync(_service, _ssh.Profile);

        Assert.True(result.Success, result.Message);
        // The hostname is compared with the kernel's own value, trimmed of its newline.
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/hostname").Trim(), result.RemoteHostname);
        Assert.Equal(prettyName, result.OsPrettyName);
        Assert.Equal("/", result.DiskMountPoints[0]);
        Assert.True(result.DockerAvailable);
        // The non-infrastructure names api, paperless-ai and web come first, and three of the six
        // containers start selected.
        Assert.Equal(new[] { "api", "paperless-ai", "web", "app-db", "redis", "worker" }, result.Containers.Select(c => c.Name));
        Assert.Equal(3, result.Containers.Count(c => c.IsPrimarySelected));
        Assert.True(result.PaperlessAiDetected);
        Assert.Equal("paperless-ai", result.DetectedPaperlessContainer);
        // The message ends with the total count, six here.
        Assert.EndsWith("· 6 Container erkannt", result.Message);

        // An earlier selection is kept as it is, and new containers start unselected.
        var again = await SshConfigDiscoveryService.ProbeVpsAsync(_service, _ssh.Profile, new[] { "redis" });
        // With redis passed as the earlier selection, redis moves to the front and is the only one
        // selected.
        Assert.Equal("redis", again.Containers[0].Name);
        Assert.Equal(1, again.Containers.Count(c => c.IsPrimarySelected));

        // An empty profile fails at once with a prompt to enter a host first.
        var noHost = await SshConfigDiscoveryService.ProbeVpsAsync(_service, new SshConnectionProfile());
        Assert.False(noHost.Success);
        Assert.Equal("Bitte gib zuerst einen SSH-Host oder Alias an.", noHost.Message);
    }

    private async Task<string> StateOf(string name)
    {
        // Polls afresh each time; Single throws if the name is missing or appears twice.
        var snap = await _service.PollVpsAsync(_ssh.Profile, "");
        return snap.Containers.Single(c => c.Name == name).State;
    }

    private static double DfTotalGb(string mount)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("df", new[] { "-BM", mount }) { RedirectStandardOutput = true };
        using var df = System.Diagnostics.Process.Start(psi)!;
        // df -BM prints a header and then the mount's row; that row's second column is the size in
        // megabytes with an M suffix.
        string row = df.StandardOutput.ReadToEnd().Trim().Split('\n')[^1];
        df.WaitForExit();
        // E.g. '102400M' becomes 102400 / 1024 = 100, the unit the service's disk total is
        // compared in.
        return long.Parse(row.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].TrimEnd('M'), CultureInfo.InvariantCulture) / 1024.0;
    }

    private static string UptimeNow()
    {
        // The first field of /proc/uptime is seconds since boot; formatting it with FormatUptime
        // gives text comparable with the service's.
        double seconds = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
        return VpsMonitorService.FormatUptime(TimeSpan.FromSeconds(seconds));
    }
}
