/*
 * Reads host aliases from an SSH client config and probes a remote Linux server through a single
 * SSH script run. DiscoverSshConfigHosts works out the config path and hands the file text to
 * ParseSshConfigHosts, which keeps unique aliases that have no wildcards. ProbeVpsAsync sends one
 * shell script and splits its output by ===NAME=== marker lines in SplitSections. From those
 * sections it fills a VpsDiscoveryResult with the hostname, OS name, filtered mount points and
 * classified containers. Classification keeps a selection the caller passes in, or else falls back
 * to the name-token check in IsLikelyInfrastructureContainer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GeminiServerWidget.Models;

namespace GeminiServerWidget.Services;

/// <summary>
/// Reine, UI-freie Logik für die VPS-Automatisierung:
/// - SSH-Config (<c>~/.ssh/config</c>) nach Host-Alias-Block scannen,
/// - einen einzelnen simultanen Remote-SSH-Call für Echo-Host, OS, Disk-Mounts und <c>docker ps</c> fahren,
/// - Infrastruktur-Sidecars von echten App-Containern trennen.
/// </summary>
public static class SshConfigDiscoveryService
{
    /// <summary>
    /// Bekannte infrastrukturelle Helfer- und Sidecar-System-Container-Muster.
    /// Bei Namenstreffern werden diese als <see cref="DiscoveredContainerChoice.IsPrimarySelected"/> = false deklariert.
    /// </summary>
    private static readonly string[] InfraSuffixesOrTokens = new[]
    {
        "-db", "_db", "postgres", "mariadb", "mysql", "mongo", "redis", "valkey", "memcached",
        "proxy", "traefik", "caddy", "sentinel", "tika", "gotenberg", "logrotate", "error-pages",
        "socket-proxy", "watchtower", "endlessh", "exporter", "cadvisor", "agent", "worker", "celery", "beat"
    };

    /// <summary>
    /// Anchored at both ends, so the whole path must start with '/' and use only the listed
    /// characters; "/srv/data" matches, while "/mnt/my disk" and a relative "data" do not.
    /// </summary>
    private static readonly Regex SafeMountRegex = new(@"^/[a-zA-Z0-9_./-]*$", RegexOptions.Compiled);

    /// <summary>
    /// <c>true</c>, wenn <paramref name="mountPath"/> ein absoluter POSIX-Pfad aus alphanumerischen Zeichen, '_', '.', '/' und '-' ist.
    /// Leere Pfade liefern <c>false</c>.
    /// </summary>
    public static bool IsSafeDiskMountPath(string mountPath)
    {
        // Null, empty and whitespace-only paths are rejected before the regex runs.
        if (string.IsNullOrWhiteSpace(mountPath)) return false;
        // Trimming first means surrounding spaces do not fail the match, but callers get only a
        // yes or no back, not the trimmed value.
        return SafeMountRegex.IsMatch(mountPath.Trim());
    }

    /// <summary>
    /// <c>true</c>, wenn der Containername auf einen Infrastruktur-Sidecar hindeutet
    /// (case-insensitive-Substring auf <see cref="InfraSuffixesOrTokens"/>).
    /// </summary>
    public static bool IsLikelyInfrastructureContainer(string containerName)
    {
        if (string.IsNullOrWhiteSpace(containerName)) return false;
        // Lowercasing once lets the ordinal Contains below act case-insensitively against the
        // all-lowercase token list.
        var lower = containerName.Trim().ToLowerInvariant();
        foreach (var token in InfraSuffixesOrTokens)
        {
            // Any substring hit counts, not only a suffix, so "app-db" matches through "-db" and
            // "billing-worker" through "worker"; the first hit returns.
            if (lower.Contains(token, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Liest <c>~/.ssh/config</c> und sammelt explizit deklarierte Host-Aliase ohne Wildcards.
    /// </summary>
    public static List<string> DiscoverSshConfigHosts(string? sshConfigPath = null)
    {
        // A null or blank argument falls back to .ssh/config under the user profile folder; any
        // other value is used as given.
        var path = string.IsNullOrWhiteSpace(sshConfigPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config")
            : sshConfigPath!;

        // A missing file yields an empty list rather than an exception.
        if (!File.Exists(path)) return new List<string>();
        try
        {
            var text = File.ReadAllText(path);
            return ParseSshConfigHosts(text);
        }
        catch
        {
            // Any read or parse failure also yields an empty list, so callers cannot tell an
            // unreadable file from one with no hosts.
            return new List<string>();
        }
    }

    // ------------------------------------------------------------
    // Parsen der ssh-config
    // ------------------------------------------------------------

    /// <summary>
    /// Parst eine SSH-Konfigurationsdatei inhaltlich. Kommentare (#) und Wildcards (*, ?, !) werden verworfen.
    /// Jede gefundene Host-Line erzeugt alle expliziten Alias-Namen (getrennt durch Whitespace).
    /// </summary>
    public static List<string> ParseSshConfigHosts(string content)
    {
        var hosts = new List<string>();
        // Case-insensitive set, so "Web" after "web" is dropped and the first spelling and its
        // position are kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(content)) return hosts;

        // Splitting only on '\n' leaves '\r' on CRLF lines; the Trim below removes it.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;

            // Requiring a space or tab after the keyword keeps keywords such as "HostName" from
            // being read as Host lines; case is ignored.
            if (!line.StartsWith("Host ", StringComparison.OrdinalIgnoreCase) &&
                !line.StartsWith("Host\t", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Cutting four characters removes the keyword, and Trim drops the separator that
            // follows it.
            var aliasPart = line.Substring(4).Trim();
            // Inline-Kommentar hinter dem Host-Alias ab dem ersten '#' abschneiden
            var hashIdx = aliasPart.IndexOf('#');
            if (hashIdx >= 0) aliasPart = aliasPart.Substring(0, hashIdx).Trim();

            foreach (var alias in aliasPart.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Patterns with '*' or '?' and negated entries starting with '!' are skipped; for
                // "Host web db-* !old" only "web" is kept.
                if (alias.Contains('*') || alias.Contains('?') || alias.StartsWith("!", StringComparison.Ordinal)) continue;
                if (seen.Add(alias)) hosts.Add(alias);
            }
        }
        return hosts;
    }

    // ------------------------------------------------------------
    // Probing-Pipeline (eine simultane SSH-Verbindung)
    // ------------------------------------------------------------

    /// <summary>
    /// Eine simultane SSH-Verbindung: Echo-Host, Kernel/OS-Pretty, beschreibbare Disk-Mountpoints,
    /// Docker-Vorhandensein und Container-Liste (<c>docker ps -a --format {{.Names}}|{{.State}}|{{.Status}}</c>).
    /// </summary>
    public static async Task<VpsDiscoveryResult> ProbeVpsAsync(
        VpsMonitorService vpsService,
        SshConnectionProfile profile,
        IEnumerable<string>? existingPrimaryContainers = null,
        CancellationToken ct = default)
    {
        var result = new VpsDiscoveryResult();
        // Returns before any SSH call when the profile has no host set.
        if (!profile.IsConfigured)
        {
            result.Success = false;
            result.Message = "Bitte gib zuerst einen SSH-Host oder Alias an.";
            return result;
        }

        // Ein einziges konsistentes Dashboard (abweichende ===NAME=== Platzhalter würden das Widget unbrauchbar machen)
        var script = string.Join("\n",
            "export LC_ALL=C",
            "echo '===HOST==='",
            "hostname 2>/dev/null || echo 'vps'",
            "echo '===OS==='",
            "{ grep '^PRETTY_NAME=' /etc/os-release 2>/dev/null || uname -sr; } | head -n 1 | cut -d= -f2- | tr -d '\"'",
            "echo '===MOUNTS==='",
            "df -h --output=target -x tmpfs -x devtmpfs -x overlay -x squashfs 2>/dev/null | tail -n +2 | grep '^/' | head -n 12 || echo '/'",
            "echo '===DOCKER_CHECK==='",
            "command -v docker >/dev/null 2>&1 && echo 'YES' || echo 'NO'",
            "echo '===DOCKER==='",
            "docker ps -a --format '{{.Names}}|{{.State}}|{{.Status}}' 2>/dev/null || true",
            "echo '===END==='") + "\n";

        // The script above is sent in one SSH call with a ten-second timeout; its marker lines are
        // what SplitSections keys on.
        var (code, stdout, stderr) = await vpsService.ExecuteRawSshScriptAsync(profile, script, TimeSpan.FromSeconds(10.0), ct).ConfigureAwait(false);

        // Failure is reported only when the exit code is nonzero and stdout is empty; a nonzero
        // exit that still produced output is parsed normally.
        if (code != 0 && string.IsNullOrWhiteSpace(stdout))
        {
            result.Success = false;
            // When stderr has text, it becomes the message as is.
            result.Message = string.IsNullOrWhiteSpace(stderr)
                ? "SSH-Verbindung fehlgeschlagen (prüfe Host, Port, SSH-Key und ssh-config)."
                : stderr.Trim();
            return result;
        }

        var sections = SplitSections(stdout);
        result.Success = true;
        // Missing or empty sections fall back: the hostname to profile.Host, the OS name to
        // "Linux", and Docker to false unless the first check line reads "YES".
        result.RemoteHostname = sections.TryGetValue("HOST", out var hLines) && hLines.Count > 0 ? hLines[0] : profile.Host;
        result.OsPrettyName = sections.TryGetValue("OS", out var osLines) && osLines.Count > 0 ? osLines[0] : "Linux";
        result.DockerAvailable = sections.TryGetValue("DOCKER_CHECK", out var dCheck) && dCheck.Count > 0
            && string.Equals(dCheck[0], "YES", StringComparison.OrdinalIgnoreCase);

        // Disk-Mounts auswerten (Root immer an Bord, kürzeste Pfade zuerst).
        var mounts = new HashSet<string>(StringComparer.Ordinal) { "/" };
        // Root is always in the set; mount lines that fail IsSafeDiskMountPath or start with /boot
        // or /snap are skipped, and the set removes duplicates.
        if (sections.TryGetValue("MOUNTS", out var mountLines))
        {
            foreach (var path in mountLines)
            {
                var trimmed = path.Trim();
                if (!IsSafeDiskMountPath(trimmed)) continue;
                if (trimmed.StartsWith("/boot", StringComparison.Ordinal) || trimmed.StartsWith("/snap", StringComparison.Ordinal)) continue;
                mounts.Add(trimmed);
            }
        }
        // Shorter paths come first, with ordinal order breaking ties: "/", "/srv", "/data",
        // "/mnt/x".
        result.DiskMountPoints = mounts.OrderBy(m => m.Length).ThenBy(m => m, StringComparer.Ordinal).ToList();

        // Container-Klassierung. Falls bereits primäre Container übergeben wurden, bleibt deren Selektion erhalten.
        var existingSelection = existingPrimaryContainers != null
            ? new HashSet<string>(existingPrimaryContainers, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null or empty earlier selection counts as none, so the name check decides instead.
        var hasExistingSelection = existingSelection.Count > 0;

        if (sections.TryGetValue("DOCKER", out var dockerLines))
        {
            foreach (var rawLine in dockerLines)
            {
                var parts = rawLine.Split('|');
                // Lines with fewer than three '|'-separated fields are skipped, and any fields
                // past the third are ignored.
                if (parts.Length < 3) continue;
                var name = parts[0].Trim();
                var state = parts[1].Trim();
                var status = parts[2].Trim();

                // A name containing this text in any case sets the detection flag; if several
                // match, the last one's name is kept.
                if (name.IndexOf("paperless-ai", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.PaperlessAiDetected = true;
                    result.DetectedPaperlessContainer = name;
                }

                // With an earlier selection, only names in it are primary, so new containers start
                // unselected; without one, every container that matches no infrastructure token is
                // primary.
                var isPrimary = hasExistingSelection
                    ? existingSelection.Contains(name)
                    : !IsLikelyInfrastructureContainer(name);

                result.Containers.Add(new DiscoveredContainerChoice
                {
                    Name = name,
                    State = state,
                    StatusText = status,
                    IsPrimarySelected = isPrimary
                });
            }
            // Primary containers come first, then the rest by name, ignoring case; this sort only
            // runs when a DOCKER section exists.
            result.Containers = result.Containers
                .OrderByDescending(c => c.IsPrimarySelected)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // The container count is shown only when the Docker check said YES.
        result.Message = result.DockerAvailable
            ? $"Verbunden mit {result.RemoteHostname} ({result.OsPrettyName}) · {result.Containers.Count} Container erkannt"
            : $"Verbunden mit {result.RemoteHostname} ({result.OsPrettyName}) · Docker nicht installiert";

        return result;
    }

    /// <summary>Zerlegt den simultanen Script-Output strikt nach '===SECTION===' Markierungen.</summary>
    private static Dictionary<string, List<string>> SplitSections(string raw)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Starts empty, so lines before the first marker are dropped.
        var currentKey = "";
        foreach (var rawLine in (raw ?? "").Split('\n'))
        {
            // Strips the '\r' that CRLF output leaves after splitting on '\n'.
            var line = rawLine.TrimEnd('\r');
            // A marker is any line that starts and ends with "===", and Trim('=') turns
            // "===HOST===" into "HOST"; a repeated marker adds to the list that already exists.
            if (line.StartsWith("===", StringComparison.Ordinal) && line.EndsWith("===", StringComparison.Ordinal))
            {
                currentKey = line.Trim('=');
                if (!result.ContainsKey(currentKey)) result[currentKey] = new List<string>();
                continue;
            }
            // Blank lines are not stored, and kept lines are trimmed.
            if (!string.IsNullOrEmpty(currentKey) && !string.IsNullOrWhiteSpace(line))
            {
                result[currentKey].Add(line.Trim());
            }
        }
        return result;
    }
}
