/*
 * Runs every server query as a Bash script piped over stdin into an ssh child process, and turns
 * the returned text into snapshots and status messages. PollVpsAsync bundles all health probes
 * into one script whose sections are fenced by ===NAME=== echo lines, times an HTTPS HEAD request
 * in parallel, and hands the output to ParseBundledOutput, which fills a VpsSnapshot section by
 * section. The other public methods each send one short Docker or package-manager command and
 * reduce its output to a tuple or string. Failures come back as values (exit -1, false or a
 * message) rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GeminiServerWidget.Models;

namespace GeminiServerWidget.Services;

/// <summary>
/// Holds no per-instance state; only the two static readonly fields are shared, so one instance can
/// serve concurrent calls.
/// </summary>
public class VpsMonitorService
{
    /// <summary>
    /// Shared client for the response-time probe; its 4 s timeout ends a slow probe as an
    /// exception, which MeasureHttpsPingMsAsync turns into -1.
    /// </summary>
    private static readonly HttpClient PingHttp = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Names must start with a letter or digit and may then contain only letters, digits,
    /// underscore, dot and hyphen, so they never hold quotes, spaces or shell characters and can
    /// sit inside single quotes in a script; "my-app_1" passes, "-x" and "a b" fail.
    /// </summary>
    private static readonly Regex SafeContainerNameRegex = new("^[a-zA-Z0-9][a-zA-Z0-9_.-]*$", RegexOptions.Compiled);

    /// <summary>
    /// Pollt kompaktes Server-Health über einen einzigen SSH-Aufruf (gebündeltes Bash-Script).
    /// publicUrl wird in RTT gemessen (HTTPS-HEAD); wenn leer — PingMs=-1.
    /// </summary>
    public async Task<VpsSnapshot> PollVpsAsync(
        SshConnectionProfile profile,
        string publicUrl,
        string diskMountPath = "/",
        IEnumerable<string>? primaryContainers = null,
        bool enablePaperlessAi = false,
        string paperlessContainerName = "paperless-ai",
        CancellationToken ct = default)
    {
        // FetchedAt is local time and is set before any remote work, so it marks when the poll
        // began.
        var snap = new VpsSnapshot { FetchedAt = DateTime.Now };

        if (profile == null || !profile.IsConfigured)
        {
            snap.IsOnline = false;
            snap.ErrorMessage = "Kein VPS konfiguriert (öffne den Einrichtungs-Assistenten)";
            return snap;
        }

        // Started before the SSH call and awaited only after it, so the HTTPS timing runs
        // alongside the script instead of adding to the total poll time.
        var pingTask = MeasureHttpsPingMsAsync(publicUrl, ct);

        // An unaccepted mount path silently falls back to the root filesystem rather than failing
        // the poll.
        string mountDf = SshConfigDiscoveryService.IsSafeDiskMountPath(diskMountPath) ? diskMountPath.Trim() : "/";

        // LC_ALL=C keeps command output in the fixed format the parser expects. /proc/stat is read
        // twice 0.18 s apart because CPU use can only be derived from the difference between two
        // counter samples. `|| true` on the Docker line keeps a host without Docker from failing
        // the script.
        var lines = new List<string>
        {
            "export LC_ALL=C",
            "echo '===CPU1==='", "head -n 1 /proc/stat",
            "sleep 0.18",
            "echo '===CPU2==='", "head -n 1 /proc/stat",
            "echo '===LOAD==='", "cat /proc/loadavg",
            "echo '===UPTIME==='", "cat /proc/uptime",
            "echo '===MEM==='", "grep -E '^(MemTotal|MemAvailable):' /proc/meminfo",
            "echo '===DISK==='", $"{{ df -BM '{mountDf}' 2>/dev/null || df -BM /; }} | tail -n 1",
            "echo '===DOCKER==='", "docker ps -a --format '{{.Names}}|{{.State}}|{{.Status}}' 2>/dev/null || true"
        };

        // The add-on section is added only when enabled and when the container name passes the
        // pattern, since the name is spliced into the docker exec line.
        if (enablePaperlessAi && SafeContainerNameRegex.IsMatch(paperlessContainerName ?? ""))
        {
            // Both bounds use local midnight: today, and six days earlier, so the week window
            // covers seven calendar days including today; they become Unix milliseconds to match
            // the numeric created_at column the query filters on.
            var todayStart = DateTime.Now.Date;
            var weekStart = todayStart.AddDays(-6);
            long todayStartMs = ((DateTimeOffset)todayStart).ToUnixTimeMilliseconds();
            long weekStartMs = ((DateTimeOffset)weekStart).ToUnixTimeMilliseconds();

            string nodeQuery = BuildPaperlessAiNodeQuery(todayStartMs, weekStartMs);

            // Base64 output contains no single quotes, so the whole JavaScript program can sit
            // inside the single-quoted echo without any shell escaping; the remote side decodes it
            // and pipes it into node's stdin inside the container.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(nodeQuery));
            lines.Add("echo '===PAI==='");
            // `{{}}` in the interpolated string emits `{}`, so a failed docker exec still prints a
            // JSON line, which the parser later reads as not available.
            lines.Add($"echo '{base64}' | base64 -d | docker exec -i '{paperlessContainerName}' node 2>/dev/null || echo '{{}}'");
        }

        // The END marker closes the last section so nothing after it is attached to the DOCKER or
        // PAI lines.
        lines.Add("echo '===END==='");
        string bashScript = string.Join("\n", lines) + "\n";

        // The 10 s limit covers connecting, the 0.18 s sampling pause and the optional node query
        // together.
        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(10),
            ct).ConfigureAwait(false);

        snap.PingMs = await pingTask.ConfigureAwait(false);

        // Only a non-zero exit with no output at all counts as offline; a script that exits
        // non-zero after printing some sections is still parsed, so partial data reaches the
        // dashboard.
        if (exit != 0 && string.IsNullOrWhiteSpace(stdout))
        {
            snap.IsOnline = false;
            snap.ErrorMessage = string.IsNullOrWhiteSpace(stderr) ? "SSH-Verbindung fehlgeschlagen" : stderr.Trim();
            return snap;
        }

        snap.IsOnline = true;
        ParseBundledOutput(stdout, snap, primaryContainers);
        return snap;
    }

    /// <summary>
    /// Steuert einen Docker-Container (start / stop / restart) per SSH — Container wird frisch gezogen,
    /// kein Widget-Neustart nötig. Container-Name wird vor Ausführung validiert.
    /// </summary>
    public async Task<(bool Ok, string Message)> ControlContainerAsync(
        SshConnectionProfile profile, string containerName, string action, CancellationToken ct = default)
    {
        // Validation comes first so an invalid name is rejected without opening an SSH connection.
        if (!SafeContainerNameRegex.IsMatch(containerName))
            return (false, "Ungültiger Container-Name.");

        // Maps the requested action onto a fixed set of Docker verbs; any other string, including
        // a different spelling, becomes empty and is rejected below, so free text never reaches
        // the command line.
        string verb = action.ToLowerInvariant() switch
        {
            "start" => "start",
            "stop" => "stop",
            "restart" => "restart",
            _ => ""
        };
        if (string.IsNullOrEmpty(verb))
            return (false, "Ungültige Aktion.");

        string bashScript = $"docker {verb} '{containerName}'\n";

        // 25 s allows for containers that take a while to stop or restart before the call is
        // treated as timed out.
        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(25),
            ct).ConfigureAwait(false);

        if (exit == 0)
            return (true, containerName + ": " + verb + " erfolgreich");
        else
            return (false, string.IsNullOrWhiteSpace(stderr) ? $"Fehler ({exit})" : stderr.Trim());
    }

    /// <summary>Holt die letzten N Log-Zeilen eines Docker-Containers (für Log-Ansicht im Widget).</summary>
    public async Task<string> FetchContainerLogsAsync(
        SshConnectionProfile profile, string containerName, int tailLines = 120, CancellationToken ct = default)
    {
        if (!SafeContainerNameRegex.IsMatch(containerName))
            return "Ungültiger Container-Name.";

        // Keeps the request between 20 and 500 lines, e.g. 1000 becomes 500 and 5 becomes 20.
        int lines = Math.Clamp(tailLines, 20, 500);
        // docker logs writes the container's stderr stream to its own stderr, so 2>&1 merges both
        // streams into stdout in the order received.
        string bashScript = $"docker logs --tail {lines} --timestamps '{containerName}' 2>&1\n";

        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(10),
            ct).ConfigureAwait(false);

        // Falls back to stderr when stdout is blank, which surfaces SSH or timeout messages in the
        // log view instead of an empty pane.
        var output = stdout;
        if (string.IsNullOrWhiteSpace(output) && !string.IsNullOrWhiteSpace(stderr))
            output = stderr;
        return string.IsNullOrWhiteSpace(output) ? "(Keine Log-Ausgaben vorhanden)" : output;
    }

    /// <summary>
    /// Holt Ressourcen-Verbrauch aller Container (CPU % + Memory) per `docker stats --no-stream`.
    /// Dictionary: ContainerName -> (CpuPerc, MemUsage).
    /// </summary>
    public async Task<Dictionary<string, (string CpuPerc, string MemUsage)>> FetchContainerStatsAsync(
        SshConnectionProfile profile, CancellationToken ct = default)
    {
        // Case-insensitive keys let callers look up stats by names that differ only in case from
        // the docker output.
        var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        // --no-stream takes one sample and exits instead of refreshing forever; `|| true` turns a
        // missing Docker into an empty result instead of an error.
        string bashScript = "docker stats --no-stream --format '{{.Name}}|{{.CPUPerc}}|{{.MemUsage}}' 2>/dev/null || true\n";

        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(12),
            ct).ConfigureAwait(false);

        if (exit != 0 && string.IsNullOrWhiteSpace(stdout))
            return result;

        // Each line is "name|cpu|mem"; lines with fewer than three fields are skipped, and a
        // repeated name overwrites the earlier entry.
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Trim().Split('|');
            if (parts.Length >= 3)
            {
                string name = parts[0].Trim();
                string cpu = parts[1].Trim();
                string mem = parts[2].Trim(); // "123.4MiB / 7.77GiB" -> just "123.4MiB"
                int slashIdx = mem.IndexOf('/');
                // Keeps only the usage part before the slash; without a slash (or with one at
                // index 0) the full text is kept.
                string memShort = slashIdx > 0 ? mem.Substring(0, slashIdx).Trim() : mem;
                if (!string.IsNullOrEmpty(name))
                    result[name] = (cpu, memShort);
            }
        }
        return result;
    }

    /// <summary>Docker-Speicher: docker system df.</summary>
    public async Task<(bool Ok, string Output)> FetchDockerDiskUsageAsync(
        SshConnectionProfile profile, CancellationToken ct = default)
    {
        // stderr is merged into stdout so the remote command's own errors show up in the output,
        // and a failure reports that output first; ssh's own stderr comes next. Exit 0 with blank
        // output still counts as a failure below.
        string bashScript = "docker system df --format '{{.Type}}: {{.Size}} (frei: {{.Reclaimable}})' 2>&1\n";

        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(12),
            ct).ConfigureAwait(false);

        if (exit == 0 && !string.IsNullOrWhiteSpace(stdout))
            return (true, stdout.Trim());
        
        if (!string.IsNullOrWhiteSpace(stdout)) return (false, stdout.Trim());
        return (false, string.IsNullOrWhiteSpace(stderr) ? "docker system df fehlgeschlagen" : stderr.Trim());
    }

    /// <summary>Prune: docker system prune -f.</summary>
    public async Task<(bool Ok, string Message)> PruneDockerAsync(
        SshConnectionProfile profile, CancellationToken ct = default)
    {
        // -f skips Docker's confirmation prompt, which could not be answered over non-interactive
        // stdin; the longer 30 s limit allows for larger cleanups.
        string bashScript = "docker system prune -f 2>&1\n";

        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            bashScript,
            TimeSpan.FromSeconds(30),
            ct).ConfigureAwait(false);

        if (exit == 0)
        {
            // Picks the last output line mentioning "reclaimed", Docker's total-space summary; if
            // none is found a generic success text is used.
            string summary = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .LastOrDefault(l => l.Contains("reclaimed", StringComparison.OrdinalIgnoreCase)) ?? "Docker-Cache bereinigt";
            return (true, summary);
        }
        // Docker's own error text sits in stdout through 2>&1; ssh's errors are in stderr.
        if (!string.IsNullOrWhiteSpace(stdout)) return (false, stdout.Trim());
        return (false, string.IsNullOrWhiteSpace(stderr) ? $"Prune fehlgeschlagen ({exit})" : stderr.Trim());
    }

    /// <summary>
    /// Prüft per SSH, ob Updates verfügbar sind (apt / dnf / apk / checkupdates).
    /// Nutzt kurzen BatchMode-Aufruf.
    /// </summary>
    public async Task<(bool Ok, string Message)> CheckSystemUpdatesAsync(
        SshConnectionProfile profile, CancellationToken ct = default)
    {
        // Bash-Script: detect package manager → count upgradable → prüfe /var/run/reboot-required
        string script =
            "UPG=-1\n" +
            "if command -v apt >/dev/null 2>&1; then\n" +
            "  UPG=$(apt list --upgradable 2>/dev/null | grep -c '/' || true)\n" +
            "elif command -v dnf >/dev/null 2>&1; then\n" +
            "  UPG=$(dnf check-update -q 2>/dev/null | grep -cE '^[a-zA-Z0-9]' || true)\n" +
            "elif command -v apk >/dev/null 2>&1; then\n" +
            "  UPG=$(apk list -u 2>/dev/null | wc -l | tr -d ' ')\n" +
            "elif command -v checkupdates >/dev/null 2>&1; then\n" +
            "  UPG=$(checkupdates 2>/dev/null | wc -l | tr -d ' ')\n" +
            "fi\n" +
            "REBOOT=0\n" +
            "[ -f /var/run/reboot-required ] && REBOOT=1\n" +
            "echo \"UPG=${UPG}|REBOOT=${REBOOT}\"" + "\n";

        var (exit, stdout, stderr) = await ExecuteRawSshScriptAsync(
            profile,
            script,
            TimeSpan.FromSeconds(14),
            ct).ConfigureAwait(false);

        if (exit != 0 && string.IsNullOrWhiteSpace(stdout))
            return (false, string.IsNullOrWhiteSpace(stderr) ? "Update-Check fehlgeschlagen" : stderr.Trim());

        int upgCount = -1;
        bool rebootReq = false;
        // Splits that line on the pipe; for example "UPG=3|REBOOT=1" yields 3 updates and a
        // required reboot. If the text after "UPG=" does not parse, TryParse sets the count to 0.
        foreach (var part in stdout.Trim().Split('|'))
        {
            if (part.StartsWith("UPG=", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(part.Substring(4), out upgCount);
            }
            else if (part.StartsWith("REBOOT=", StringComparison.OrdinalIgnoreCase))
            {
                rebootReq = part.Substring(7).Trim() == "1";
            }
        }

        // -1 means no known package manager matched, reported as success with a neutral text
        // rather than as a failure.
        if (upgCount < 0)
            return (true, "Paketmanager nicht automatisch erkannt");

        // Zero updates with a pending reboot falls through, so it reads "0 Paket-Updates verfügbar
        // · Neustart erforderlich".
        if (upgCount == 0 && !rebootReq)
            return (true, "VPS ist aktuell (0 Updates)");

        string msg = upgCount == 1 ? "1 Paket-Update verfügbar" : $"{upgCount} Paket-Updates verfügbar";
        if (rebootReq) msg += " · Neustart erforderlich";
        return (true, msg);
    }

    public void OpenSshTerminal(SshConnectionProfile profile)
    {
        if (profile == null || !profile.IsConfigured)
            return;

        // batchMode false builds the options for an interactive session, since a person types into
        // this terminal.
        var args = profile.BuildSshOptions(batchMode: false);
        args.Add(profile.BuildTargetArgument());

        try
        {
            // Tries Windows Terminal first, passing ssh and its options as separate arguments; if
            // it cannot be started, the exception is swallowed and the PowerShell fallback runs.
            var psi = new ProcessStartInfo { FileName = "wt.exe", UseShellExecute = false };
            psi.ArgumentList.Add("ssh");
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            Process.Start(psi);
            return;
        }
        catch { }

        try
        {
            var psi = new ProcessStartInfo { FileName = "powershell.exe", UseShellExecute = false };
            psi.ArgumentList.Add("-NoExit");
            psi.ArgumentList.Add("-Command");
            // PowerShell receives one command string, so every argument is wrapped in single
            // quotes with inner single quotes doubled, e.g. a'b becomes 'a''b'.
            string cmd = "ssh " + string.Join(" ", args.Select(a => "'" + a.Replace("'", "''") + "'"));
            psi.ArgumentList.Add(cmd);
            Process.Start(psi);
        }
        catch { }
    }

    public void OpenWebUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute hands the URL to the Windows shell, which opens it with the default
            // handler; any failure is swallowed so a bad URL cannot crash the widget.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Führt ein rohes Bash-Script per SSH Stdin aus (mit Timeout, SSH BatchMode).
    /// Rückgabe: exit, stdout, stderr.
    /// </summary>
    public async Task<(int Exit, string Out, string Err)> ExecuteRawSshScriptAsync(
        SshConnectionProfile profile,
        string bashScript,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Returns the same (-1, "", message) shape as every other failure, so callers need only
        // one error path.
        if (profile == null || !profile.IsConfigured)
            return (-1, "", "Kein SSH-Host konfiguriert");

        var psi = new ProcessStartInfo
        {
            FileName = "ssh",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Batch-mode options are used so ssh never waits for a prompt; "bash -s" makes the remote
        // shell read the script from stdin instead of the command line.
        foreach (var opt in profile.BuildSshOptions(batchMode: true))
            psi.ArgumentList.Add(opt);
        psi.ArgumentList.Add(profile.BuildTargetArgument());
        psi.ArgumentList.Add("bash -s");

        try
        {
            using var proc = new Process { StartInfo = psi };
            proc.Start();

            // Closing stdin after writing marks the end of the script; without it the remote bash
            // keeps waiting for more input and the call runs into the timeout.
            await proc.StandardInput.WriteAsync(bashScript.AsMemory(), ct).ConfigureAwait(false);
            proc.StandardInput.Close();

            // Both output streams are read concurrently before waiting for exit, so a full pipe
            // buffer cannot block the ssh process while it waits to be drained.
            var outTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errTask = proc.StandardError.ReadToEndAsync(ct);

            // Linked to the caller's token, so either the caller cancelling or the timeout ends
            // the wait; both land in the catch below and return the same timeout message.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree so no ssh process is left behind; errors while
                // killing, such as the process having already exited, are ignored.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (-1, "", "Zeitüberschreitung bei SSH-Abfrage");
            }

            // Awaited only after exit, when both streams are complete.
            string stdout = await outTask.ConfigureAwait(false);
            string stderr = await errTask.ConfigureAwait(false);
            return (proc.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            // Any other failure, such as ssh not being found or the write being cancelled, is
            // returned as exit -1 with the exception text in the error slot.
            return (-1, "", ex.Message);
        }
    }

    private static async Task<int> MeasureHttpsPingMsAsync(string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return -1;

        try
        {
            // Measures until the response headers arrive; any HTTP status counts as an answer, and
            // only exceptions (timeout, DNS, TLS, cancellation) give -1.
            var sw = Stopwatch.StartNew();
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await PingHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            sw.Stop();
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns a JavaScript program for node inside the add-on container; doubled braces are C#
    /// escapes for literal braces. It prints exactly one JSON line: config values with defaults
    /// when the config cannot be read, then usage counts for today, the week and all time, document
    /// counts per status and the last three history rows. The two bounds are interpolated as plain
    /// integers. Any database error sets available to false and adds err.
    /// </summary>
    private static string BuildPaperlessAiNodeQuery(long todayStartMs, long weekStartMs)
    {
        return $@"
const fs = require('fs');
let model = 'gemini-flash-lite-latest';
let autoProc = false;
let scanInterval = '';
try {{
  const cfg = JSON.parse(fs.readFileSync('/app/data/config.json', 'utf8'));
  const prov = (cfg.ai && cfg.ai.provider) || 'custom';
  if (prov === 'custom' && cfg.ai && cfg.ai.custom) model = cfg.ai.custom.model || model;
  else if (prov === 'openai' && cfg.ai && cfg.ai.openai) model = cfg.ai.openai.model || model;
  autoProc = !!(cfg.processing && cfg.processing.automatic);
  scanInterval = (cfg.processing && cfg.processing.scanInterval) || '';
}} catch (_) {{}}

const out = {{ available: true, model, autoProc, scanInterval }};
try {{
  const Database = require('better-sqlite3');
  const db = new Database('/app/data/paperless-ai.db', {{ readonly: true }});
  const t = db.prepare('SELECT COUNT(*) as req, COALESCE(SUM(prompt_tokens),0) as pt, COALESCE(SUM(completion_tokens),0) as ct, COALESCE(SUM(total_tokens),0) as tt, COALESCE(AVG(duration_ms),0) as avgMs FROM usage WHERE created_at >= {todayStartMs}').get();
  const w = db.prepare('SELECT COUNT(*) as req, COALESCE(SUM(total_tokens),0) as tt FROM usage WHERE created_at >= {weekStartMs}').get();
  const a = db.prepare('SELECT COUNT(*) as req, COALESCE(SUM(total_tokens),0) as tt FROM usage').get();
  const docs = db.prepare('SELECT status, COUNT(*) as c FROM documents GROUP BY status').all();
  const recent = db.prepare('SELECT document_id, title, total_tokens, duration_ms, created_at FROM history ORDER BY id DESC LIMIT 3').all();
  out.today = t;
  out.week = w;
  out.all = a;
  out.docs = docs;
  out.recent = recent;
  db.close();
}} catch (e) {{
  out.available = false;
  out.err = e.message;
}}
console.log(JSON.stringify(out));
";
    }

    /// <summary>
    /// Splits the raw text into sections keyed by marker name, then fills each snapshot field only
    /// when its section parses, so a missing or malformed section leaves that field at its prior
    /// value instead of failing the whole poll.
    /// </summary>
    public static void ParseBundledOutput(string raw, VpsSnapshot snap, IEnumerable<string>? primaryContainers = null)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        string current = "";

        foreach (var line in (raw ?? "").Split('\n'))
        {
            // Trailing carriage returns are removed so marker detection also works on CRLF output.
            var trim = line.TrimEnd('\r');
            if (trim.StartsWith("===", StringComparison.Ordinal) && trim.EndsWith("===", StringComparison.Ordinal))
            {
                // Lines before the first marker are dropped, and a repeated marker keeps appending
                // to the existing list.
                current = trim.Trim('=');
                if (!sections.ContainsKey(current))
                    sections[current] = new List<string>();
                continue;
            }

            if (!string.IsNullOrEmpty(current) && !string.IsNullOrWhiteSpace(trim))
                sections[current].Add(trim.Trim());
        }

        // CPU load is the non-idle share of the ticks between the two samples; for example total
        // ticks rising by 200 while idle rises by 90 gives (1 - 90/200) * 100 = 55 %. A zero tick
        // difference leaves CpuPercent unset.
        if (sections.TryGetValue("CPU1", out var cpu1) && cpu1.Count > 0 &&
            sections.TryGetValue("CPU2", out var cpu2) && cpu2.Count > 0 &&
            TryParseProcStat(cpu1[0], out long idle1, out long total1) &&
            TryParseProcStat(cpu2[0], out long idle2, out long total2))
        {
            long totalDiff = total2 - total1;
            long idleDiff = idle2 - idle1;
            if (totalDiff > 0)
                snap.CpuPercent = Math.Clamp((1.0 - (double)idleDiff / totalDiff) * 100.0, 0, 100);
        }

        // Uses the first two fields of /proc/loadavg, the 1- and 5-minute averages, e.g. "0.42 /
        // 0.37".
        if (sections.TryGetValue("LOAD", out var loadSec) && loadSec.Count > 0)
        {
            var parts = loadSec[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                snap.LoadAvg = parts[0] + " / " + parts[1];
        }

        // The first /proc/uptime field is seconds since boot; 93784.5 s gives "1d 2h", while 9000
        // s gives "2h 30m".
        if (sections.TryGetValue("UPTIME", out var upSec) && upSec.Count > 0)
        {
            var parts = upSec[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
            {
                snap.UptimeText = FormatUptime(TimeSpan.FromSeconds(sec));
            }
        }

        // Both values are in kB; used memory is total minus available, e.g. MemTotal 8165432 and
        // MemAvailable 5000000 give about 7.79 GB total and 3.02 GB used (kB divided by 1024 *
        // 1024).
        if (sections.TryGetValue("MEM", out var memLines))
        {
            long totalKb = 0, availKb = 0;
            foreach (var l in memLines)
            {
                var parts = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long val))
                {
                    if (l.StartsWith("MemTotal:", StringComparison.OrdinalIgnoreCase))
                        totalKb = val;
                    else if (l.StartsWith("MemAvailable:", StringComparison.OrdinalIgnoreCase))
                        availKb = val;
                }
            }

            if (totalKb > 0)
            {
                snap.RamTotalGb = totalKb / 1048576.0;
                snap.RamUsedGb = Math.Max(0, totalKb - availKb) / 1048576.0;
            }
        }

        // The df -BM data row reads filesystem, total, used, ...; the M suffix is stripped and MB
        // divided by 1024, so 80000M total gives about 78.1 GB.
        if (sections.TryGetValue("DISK", out var diskLine) && diskLine.Count > 0)
        {
            var parts = diskLine[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 &&
                long.TryParse(parts[1].TrimEnd('M'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalMb) &&
                long.TryParse(parts[2].TrimEnd('M'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var usedMb))
            {
                snap.DiskTotalGb = totalMb / 1024.0;
                snap.DiskUsedGb = usedMb / 1024.0;
            }
        }

        // A non-empty primary list marks every container not in it as infrastructure; an empty or
        // missing list falls back to the name-based guess.
        var primarySet = primaryContainers != null
            ? new HashSet<string>(primaryContainers.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hasPrimaryFilter = primarySet.Count > 0;

        if (sections.TryGetValue("DOCKER", out var dockerLines))
        {
            var containers = new List<DockerContainerItem>();
            foreach (var line in dockerLines)
            {
                var parts = line.Split('|');
                if (parts.Length < 3)
                    continue;
                string name = parts[0].Trim();
                string state = parts[1].Trim();
                string status = parts[2].Trim();
                
                bool isInfra = hasPrimaryFilter
                    ? !primarySet.Contains(name)
                    : SshConfigDiscoveryService.IsLikelyInfrastructureContainer(name);

                containers.Add(new DockerContainerItem
                {
                    Name = name,
                    State = state,
                    StatusText = ShortenDockerStatus(status),
                    IsInfrastructure = isInfra
                });
            }

            // false sorts before true, so primary containers come first and, within each group,
            // containers that are not both running and healthy come before the rest, then by name.
            snap.Containers = containers
                .OrderBy(c => c.IsInfrastructure)
                .ThenBy(c => c.IsRunning && !c.IsUnhealthy)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (sections.TryGetValue("PAI", out var paiLines) && paiLines.Count > 0)
        {
            // Takes the section's last line, which holds the single JSON line the query or the
            // `{}` fallback prints.
            string json = paiLines[^1];
            ParsePaperlessAiJson(json, snap.PaperlessAi);
        }
    }

    /// <summary>
    /// Days and hours from one day on, otherwise hours and minutes; the PC card uses the same
    /// style.
    /// </summary>
    public static string FormatUptime(TimeSpan ts)
    {
        return ts.TotalDays >= 1
            ? $"{(int)ts.TotalDays}d {ts.Hours}h"
            : $"{ts.Hours}h {ts.Minutes}m";
    }

    /// <summary>
    /// /proc/stat's cpu line lists tick counters after the label; fields 4 and 5 are idle and
    /// iowait, both counted as idle, and all parsable fields add up to the total. Unparsable fields
    /// are skipped, and a zero total returns false.
    /// </summary>
    private static bool TryParseProcStat(string line, out long idle, out long total)
    {
        idle = 0;
        total = 0;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 5 || !string.Equals(parts[0], "cpu", StringComparison.OrdinalIgnoreCase))
            return false;
        for (int i = 1; i < parts.Length; i++)
        {
            if (!long.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long v))
                continue;
            total += v;
            if (i == 4 || i == 5)
                idle += v;
        }
        return total > 0;
    }

    /// <summary>
    /// Order matters: the plural forms are replaced before the singular ones, otherwise " hours"
    /// would become "hs".
    /// </summary>
    private static string ShortenDockerStatus(string status)
    {
        return status
            .Replace("About an hour", "~1h", StringComparison.OrdinalIgnoreCase)
            .Replace("About a minute", "~1m", StringComparison.OrdinalIgnoreCase)
            .Replace(" hours", "h", StringComparison.OrdinalIgnoreCase)
            .Replace(" hour", "h", StringComparison.OrdinalIgnoreCase)
            .Replace(" minutes", "m", StringComparison.OrdinalIgnoreCase)
            .Replace(" minute", "m", StringComparison.OrdinalIgnoreCase)
            .Replace(" seconds", "s", StringComparison.OrdinalIgnoreCase)
            .Replace(" days", "d", StringComparison.OrdinalIgnoreCase)
            .Replace(" day", "d", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any parse or type error ends in the empty catch, leaving the remaining fields of pai as they
    /// were; a missing or false available flag, including the `{}` fallback, returns without
    /// touching pai.
    /// </summary>
    private static void ParsePaperlessAiJson(string json, PaperlessAiSnapshot pai)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("available", out var available) || !available.GetBoolean())
                return;

            pai.Available = true;
            if (root.TryGetProperty("model", out var model))
                pai.Model = model.GetString() ?? pai.Model;
            if (root.TryGetProperty("autoProc", out var auto))
                pai.AutoProcessing = auto.GetBoolean();
            if (root.TryGetProperty("scanInterval", out var scan))
                pai.ScanInterval = scan.GetString() ?? "";

            if (root.TryGetProperty("today", out var today))
            {
                pai.TodayRequests = today.TryGetProperty("req", out var r) ? r.GetInt32() : 0;
                pai.TodayPromptTokens = today.TryGetProperty("pt", out var pt) ? pt.GetInt64() : 0;
                pai.TodayCompletionTokens = today.TryGetProperty("ct", out var ct) ? ct.GetInt64() : 0;
                pai.TodayTotalTokens = today.TryGetProperty("tt", out var tt) ? tt.GetInt64() : 0;
                pai.TodayAvgDurationMs = today.TryGetProperty("avgMs", out var avg) ? (int)Math.Round(avg.GetDouble()) : 0;
            }

            if (root.TryGetProperty("week", out var week))
            {
                pai.WeekRequests = week.TryGetProperty("req", out var r) ? r.GetInt32() : 0;
                pai.WeekTotalTokens = week.TryGetProperty("tt", out var tt) ? tt.GetInt64() : 0;
            }

            if (root.TryGetProperty("all", out var all))
            {
                pai.AllTimeRequests = all.TryGetProperty("req", out var r) ? r.GetInt32() : 0;
                pai.AllTimeTotalTokens = all.TryGetProperty("tt", out var tt) ? tt.GetInt64() : 0;
            }

            // Documents with status "processed" are counted as processed; every other status is
            // added to the failed-or-pending count.
            if (root.TryGetProperty("docs", out var docs) && docs.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in docs.EnumerateArray())
                {
                    string status = row.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
                    int c = row.TryGetProperty("c", out var count) ? count.GetInt32() : 0;
                    if (string.Equals(status, "processed", StringComparison.OrdinalIgnoreCase))
                        pai.ProcessedDocuments += c;
                    else
                        pai.FailedOrPendingDocuments += c;
                }
            }

            if (root.TryGetProperty("recent", out var recent) && recent.ValueKind == JsonValueKind.Array)
            {
                // Age is taken from one UTC reference for all entries; created_at is in Unix
                // milliseconds, so an entry from 90 minutes ago shows "vor 1h" and one from 30
                // seconds ago shows "gerade".
                var now = DateTimeOffset.UtcNow;
                foreach (var entry in recent.EnumerateArray())
                {
                    int docId = entry.TryGetProperty("document_id", out var did) && did.ValueKind == JsonValueKind.Number
                        ? did.GetInt32()
                        : 0;
                    // A missing or null title falls back to "Dokument #" plus the id, which is 0
                    // when the id is missing or not a number.
                    string title = entry.TryGetProperty("title", out var tit) ? (tit.GetString() ?? $"Dokument #{docId}") : $"Dokument #{docId}";
                    int tokens = entry.TryGetProperty("total_tokens", out var tt) && tt.ValueKind == JsonValueKind.Number ? tt.GetInt32() : 0;
                    int dur = entry.TryGetProperty("duration_ms", out var durEl) && durEl.ValueKind == JsonValueKind.Number ? durEl.GetInt32() : 0;
                    long createdAt = entry.TryGetProperty("created_at", out var ca) && ca.ValueKind == JsonValueKind.Number ? ca.GetInt64() : 0;

                    string timeAgo = "";
                    if (createdAt > 0)
                    {
                        var diff = now - DateTimeOffset.FromUnixTimeMilliseconds(createdAt);
                        if (diff.TotalMinutes < 1) timeAgo = "gerade";
                        else if (diff.TotalHours < 1) timeAgo = $"vor {(int)diff.TotalMinutes}m";
                        else if (diff.TotalDays < 1) timeAgo = $"vor {(int)diff.TotalHours}h";
                        else timeAgo = $"vor {(int)diff.TotalDays}d";
                    }

                    pai.RecentDocuments.Add(new PaperlessAiDocItem
                    {
                        DocumentId = docId,
                        Title = title,
                        TotalTokens = tokens,
                        DurationMs = dur,
                        TimeAgo = timeAgo
                    });
                }
            }
        }
        catch
        {
        }
    }
}
