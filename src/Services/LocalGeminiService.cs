/*
 * Collects local usage data for the widget and edits the active model in the CLI settings file.
 * CollectSnapshotAsync reads the active model first, then runs two jobs at once: the quota query
 * against the local language server and a transcript scan on the thread pool. The quota query
 * tries each discovered endpoint until one returns usable status JSON. On success it saves that
 * status to a cache file, and if no endpoint answers it shows the cached copy instead. The
 * transcript scan keeps per-file offsets and parsed records in a locked dictionary, so each
 * refresh parses only newly appended lines before summing today's and the last seven days' totals.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GeminiServerWidget.Models;

namespace GeminiServerWidget.Services;

/// <summary>
/// Lokale Nutzungsdaten:
///   - Modell kommt aus ~/.gemini/antigravity-cli/settings.json
///   - Tokens werden aus jedem einzelnen Aufruf (Step) in den Conversation-
///     Transkripten summiert: .../antigravity-cli/brain/{uuid}/.system_generated/logs/transcript.jsonl ,
///     dort ist der echte Modellname pro Aufruf enthalten.
/// Quotas laufen über den lokalen Antigravity-Language-Server (Daemon-JSON),
/// Endpoint: LanguageServerService.GetUserStatus → userStatus.cascadeModelConfigData.clientModelConfigs
/// </summary>
public class LocalGeminiService
{
    /// <summary>
    /// Shared client for plain-http endpoints; a six-second timeout caps how long one unresponsive
    /// endpoint can stall the quota loop.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    // Local language server cert is self-signed for 127.0.0.1
    private static readonly HttpClient LocalHttps = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (req, _, _, _) =>
            req?.RequestUri?.IsLoopback == true
    })
    {
        // Same timeout as Http, so switching between the two clients does not change how long a
        // failed attempt can block.
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// Fixed factor applied to both the cost and the savings figure in EstimateCostEur; it is not
    /// refreshed at runtime.
    /// </summary>
    private const double UsdToEur = 0.92;

    /// <summary>
    /// Guards _transcriptCache; PopulateTranscriptUsage runs on a thread-pool thread and holds this
    /// lock through both the file scan and the aggregation.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Keyed by full transcript path, case-insensitive. Each entry keeps the byte offset already
    /// consumed and the records parsed so far, so a refresh reads only bytes appended since the
    /// last scan.
    /// </summary>
    private readonly Dictionary<string, CachedTranscriptEntry> _transcriptCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default picker list used until the settings file or the language server supplies labels.
    /// ReadActiveCliModel prepends an unknown active model, and PopulateQuotaAsync replaces the
    /// whole list with server-reported labels.
    /// </summary>
    private List<string> _knownCliModels = new()
    {
        "Gemini 4 Neon (High)",
        "Gemini 4 Neon (Medium)",
        "Gemini 4 Neon (Low)",
        "Gemini 4 Carbon (Medium)",
        "Gemini 3.1 Pro (High)",
        "Gemini 3 Flash"
    };

    /// <summary>Leer = Standard: %USERPROFILE%\.gemini</summary>
    public string CustomGeminiRootPath { get; set; } = "";

    /// <summary>Optionaler voller Pfad zur settings.json (leer = Standard unter der .gemini-Wurzel)</summary>
    public string CustomCliSettingsPath { get; set; } = "";

    /// <summary>
    /// Returns the list instance current at call time; because PopulateQuotaAsync assigns a new
    /// list, a reference obtained earlier keeps pointing at the old one.
    /// </summary>
    public IReadOnlyList<string> KnownCliModels => _knownCliModels;

    /// <summary>
    /// A blank or whitespace-only custom path falls back to %USERPROFILE%\.gemini; a custom path is
    /// only trimmed and is not checked for existence.
    /// </summary>
    public string GetGeminiRoot()
    {
        if (string.IsNullOrWhiteSpace(CustomGeminiRootPath))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
        return CustomGeminiRootPath.Trim();
    }

    /// <summary>
    /// Same fallback rule as GetGeminiRoot: the default settings location is derived from whatever
    /// root GetGeminiRoot resolves, including a custom root.
    /// </summary>
    public string GetCliSettingsPath()
    {
        if (string.IsNullOrWhiteSpace(CustomCliSettingsPath))
            return Path.Combine(GetGeminiRoot(), "antigravity-cli", "settings.json");
        return CustomCliSettingsPath.Trim();
    }

    /// <summary>
    /// Static, so it cannot see the instance's custom paths and takes them as arguments instead;
    /// the path returned is the resolved root, not the settings file.
    /// </summary>
    public static (bool exists, bool cliSettingsExists, int conversations, string path) DetectEnvironment(
        string? customRoot = null, string? customSettingsPath = null)
    {
        string root = !string.IsNullOrWhiteSpace(customRoot)
            ? customRoot.Trim()
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
        string settingsFile = !string.IsNullOrWhiteSpace(customSettingsPath)
            ? customSettingsPath.Trim()
            : Path.Combine(root, "antigravity-cli", "settings.json");

        bool exists = Directory.Exists(root);
        bool cliSettingsExists = File.Exists(settingsFile);
        int conv = 0;
        if (exists)
        {
            try
            {
                // Conversations are counted across every antigravity* folder, but only brain
                // subfolders that already contain a transcript.jsonl count. Any IO error ends the
                // scan and keeps the partial count.
                foreach (string distroDir in Directory.GetDirectories(root, "antigravity*"))
                {
                    string brainDir = Path.Combine(distroDir, "brain");
                    if (!Directory.Exists(brainDir)) continue;
                    conv += Directory.GetDirectories(brainDir)
                        .Count(d => File.Exists(Path.Combine(d, ".system_generated", "logs", "transcript.jsonl")));
                }
            }
            catch { }
        }
        // When the root is missing, the conversation count stays 0 and the other flags still
        // report what was found.
        return (exists, cliSettingsExists, conv, root);
    }

    // ---------- Model settings ----------

    /// <summary>Persisted last-known quota snapshot so the widget works while the language server is not running.</summary>
    private string GetQuotaCachePath()
        => Path.Combine(WidgetConfig.GetAppDataDirectory(), "quota-cache.json");

    /// <summary>
    /// Returns the settings file's "model" string. It returns "Standard" when the file is missing,
    /// the JSON is invalid, the value is not a string (GetValue throws and the catch handles it) or
    /// the value is blank.
    /// </summary>
    public string ReadActiveCliModel()
    {
        try
        {
            string settings = GetCliSettingsPath();
            if (File.Exists(settings))
            {
                var node = JsonNode.Parse(File.ReadAllText(settings));
                string? model = node?["model"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(model))
                {
                    // A model the list does not know yet is placed first, so it appears at the top
                    // of the picker.
                    if (!_knownCliModels.Contains(model)) _knownCliModels.Insert(0, model);
                    return model;
                }
            }
        }
        catch { }
        return "Standard";
    }

    /// <summary>
    /// Returns false for a blank model or any IO or parse failure. Keys other than "model" are
    /// kept, but a root that is not a JSON object is replaced by an empty object.
    /// </summary>
    public bool WriteActiveCliModel(string newModel)
    {
        if (string.IsNullOrWhiteSpace(newModel)) return false;
        try
        {
            string settings = GetCliSettingsPath();
            JsonObject node;
            if (File.Exists(settings))
            {
                node = JsonNode.Parse(File.ReadAllText(settings)) as JsonObject ?? new JsonObject();
            }
            else
            {
                // The settings folder is created only when the file does not exist yet, so writing
                // to a fresh install works.
                Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
                node = new JsonObject();
            }
            // Only the "model" key is overwritten; the document is then written back indented.
            node["model"] = newModel;
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(settings, node.ToJsonString(options));
            return true;
        }
        catch { return false; }
    }

    // ---------- Public ----------

    public async Task<LocalGeminiSnapshot> CollectSnapshotAsync()
    {
        // The active model is read before the quota task starts because PopulateQuotaAsync uses it
        // to keep that model in the server-supplied list.
        var snapshot = new LocalGeminiSnapshot
        {
            ActiveCliModel = ReadActiveCliModel(),
            ScannedAt = DateTime.Now
        };

        // The quota query and the transcript scan run at the same time. The scan is synchronous
        // file IO, so Task.Run keeps it off the caller's thread, and the two jobs fill separate
        // snapshot properties.
        var quotaTask = PopulateQuotaAsync(snapshot);
        var transcriptTask = Task.Run(() => PopulateTranscriptUsage(snapshot));
        // Because of ConfigureAwait(false), the returned task may complete on a thread-pool thread
        // rather than the caller's context.
        await Task.WhenAll(quotaTask, transcriptTask).ConfigureAwait(false);

        return snapshot;
    }

    // ---------- Quota: Language-Server /GetUserStatus ----------

    private async Task PopulateQuotaAsync(LocalGeminiSnapshot snapshot)
    {
        // Endpoints are ordered with the environment address first, then daemon-file ports from
        // the newest files. The first endpoint that answers with parsable status wins and ends the
        // method.
        var endpoints = DiscoverLanguageServerEndpoints();
        foreach (var (scheme, hostPort, csrfToken, isDirectEnv) in endpoints)
        {
            try
            {
                // Daemon ports can be stale, so they get a 900 ms TCP probe first rather than
                // waiting for the full HTTP timeout. An address from the environment skips the
                // probe.
                if (!isDirectEnv && !await IsPortReachableAsync(hostPort).ConfigureAwait(false))
                    continue;

                // Connect-protocol unary call: a JSON POST to the service/method path, marked by
                // the Connect-Protocol-Version header.
                string url = scheme + "://" + hostPort
                                      + "/exa.language_server_pb.LanguageServerService/GetUserStatus";
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.TryAddWithoutValidation("Connect-Protocol-Version", "1");
                // The same token is sent under both header names, so servers expecting either one
                // accept it.
                if (!string.IsNullOrWhiteSpace(csrfToken))
                {
                    req.Headers.TryAddWithoutValidation("x-codeium-csrf-token", csrfToken);
                    req.Headers.TryAddWithoutValidation("x-antigravity-csrf-token", csrfToken);
                }
                req.Content = new StringContent("{\"metadata\":{\"ideName\":\"antigravity\"}}",
                    Encoding.UTF8, "application/json");

                // https endpoints use the client that accepts certificates only for loopback
                // request URIs.
                using var resp = await (scheme == "https" ? LocalHttps : Http).SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;

                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A successful HTTP response whose body lacks userStatus or the model config array
                // is treated like a failure, and the next endpoint is tried.
                if (!TryParseUserStatusJson(json, out PersistedQuotaCache cache)) continue;

                snapshot.LanguageServerOnline = true;
                snapshot.QuotaCacheSavedAtUtc = cache.SavedAtUtc;
                snapshot.PlanTier = cache.PlanTier;
                // An empty label list keeps the current picker list. When the list is replaced,
                // the active model is prepended if the server did not report it.
                if (cache.AvailableModels.Count > 0)
                {
                    _knownCliModels = cache.AvailableModels;
                    if (!string.IsNullOrWhiteSpace(snapshot.ActiveCliModel) &&
                        !_knownCliModels.Contains(snapshot.ActiveCliModel))
                        _knownCliModels.Insert(0, snapshot.ActiveCliModel);
                }

                // The cache is saved before conversion so the offline fallback always has the
                // latest successful answer.
                SaveQuotaCache(cache);
                snapshot.Quotas = ConvertBucketsForUi(cache.Buckets, liveData: true);
                return;
            }
            catch { }
        }

        // Fallback: Language Server läuft nicht — der letzte Cache enthält den Reset-Zeitpunkt.
        var cached = LoadQuotaCache();
        // Reached only when no endpoint succeeded. Without a readable cache file, Quotas and
        // LanguageServerOnline keep their defaults.
        if (cached != null)
        {
            snapshot.LanguageServerOnline = false;
            snapshot.QuotaCacheSavedAtUtc = cached.SavedAtUtc;
            snapshot.PlanTier = cached.PlanTier;
            // As with a live answer, the active model is prepended when the cached labels lack it.
            if (cached.AvailableModels.Count > 0)
            {
                _knownCliModels = cached.AvailableModels;
                if (!string.IsNullOrWhiteSpace(snapshot.ActiveCliModel) &&
                    !_knownCliModels.Contains(snapshot.ActiveCliModel))
                    _knownCliModels.Insert(0, snapshot.ActiveCliModel);
            }
            snapshot.Quotas = ConvertBucketsForUi(cached.Buckets, liveData: false);
        }
    }

    /// <summary>
    /// Expects exactly "host:port"; anything else, including a bare IPv6 literal with extra colons,
    /// returns false without trying to connect.
    /// </summary>
    private static async Task<bool> IsPortReachableAsync(string hostPort)
    {
        try
        {
            string[] parts = hostPort.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int port)) return false;
            using var tcp = new TcpClient();
            Task connectTask = tcp.ConnectAsync(parts[0], port);
            Task finished = await Task.WhenAny(connectTask, Task.Delay(900)).ConfigureAwait(false);
            // True only if the connect task finished before the 900 ms delay and the socket
            // actually connected. A refused connection finishes first but leaves Connected false.
            return ReferenceEquals(finished, connectTask) && tcp.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds the deduplicated list of candidate endpoints in priority order. It reads environment
    /// variables and daemon JSON files and never throws.
    /// </summary>
    private List<(string scheme, string hostPort, string csrf, bool isDirectEnv)> DiscoverLanguageServerEndpoints()
    {
        var list = new List<(string scheme, string hostPort, string csrf, bool isDirectEnv)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Deduplication is by scheme plus host:port, ignoring case; when the same address appears
        // twice, the first entry's token is kept.
        void AddEndpoint(string scheme, string hostPort, string token, bool isDirectEnv)
        {
            string basicUrl = scheme + "://" + hostPort;
            if (seen.Add(basicUrl))
                list.Add((scheme, hostPort, token, isDirectEnv));
        }

        // ANTIGRAVITY_LS_ADDRESS wird vor den Daemon-Dateien eingetragen
        string? envAddr = Environment.GetEnvironmentVariable("ANTIGRAVITY_LS_ADDRESS");
        // The environment token applies only to the environment address; daemon endpoints use the
        // csrfToken from their own file.
        string? envToken = Environment.GetEnvironmentVariable("ANTIGRAVITY_CSRF_TOKEN");
        if (!string.IsNullOrWhiteSpace(envAddr))
        {
            string addr = envAddr.Trim();
            string scheme = "http";
            if (addr.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                scheme = "https";
                addr = addr.Substring(8);
            }
            else if (addr.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                addr = addr.Substring(7);
            AddEndpoint(scheme, addr.TrimEnd('/'), envToken?.Trim() ?? "", isDirectEnv: true);
        }

        // Daemon-Dateien: {geminiRoot}\antigravity*\daemon\*.json → httpPort / httpsPort / csrfToken
        string root = GetGeminiRoot();
        // Missing folders or an enumeration error just leave the environment endpoint, if there is
        // one.
        if (Directory.Exists(root))
        {
            try
            {
                // At most 12 JSON files are read, newest first by write time, taken together from
                // all antigravity*\daemon folders.
                var recent = Directory.GetDirectories(root, "antigravity*")
                    .Select(d => Path.Combine(d, "daemon"))
                    .Where(Directory.Exists)
                    .SelectMany(d => Directory.GetFiles(d, "*.json"))
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(fi => fi.LastWriteTimeUtc)
                    .Take(12);
                foreach (var fi in recent)
                {
                    try
                    {
                        // Read sharing with write and delete lets the file be read while its
                        // writer still has it open.
                        using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        using var doc = JsonDocument.Parse(fs);
                        var rootEl = doc.RootElement;
                        // A file whose positive pid belongs to no running process is skipped; a
                        // missing or zero pid does not exclude the file.
                        if (rootEl.TryGetProperty("pid", out var pidEl) && pidEl.TryGetInt32(out int pid) && pid > 0 && !IsProcessAlive(pid))
                            continue;

                        // One csrfToken serves both the http and the https endpoint declared in
                        // the same file.
                        string csrf = rootEl.TryGetProperty("csrfToken", out var c) ? c.GetString() ?? "" : "";
                        if (rootEl.TryGetProperty("httpPort", out var hp) && hp.TryGetInt32(out int httpPort) && httpPort > 0)
                            AddEndpoint("http", $"127.0.0.1:{httpPort}", csrf, isDirectEnv: false);

                        if (rootEl.TryGetProperty("httpsPort", out var hsp) && hsp.TryGetInt32(out int httpsPort) && httpsPort > 0)
                            AddEndpoint("https", $"127.0.0.1:{httpsPort}", csrf, isDirectEnv: false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>
    /// Any exception, such as no process with that id or denied access, counts as not alive.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch { return false; }
    }

    /// <summary>
    /// The out value is created before parsing so it is never null. SavedAtUtc records when the
    /// answer was parsed, not a server time.
    /// </summary>
    private static bool TryParseUserStatusJson(string json, out PersistedQuotaCache cache)
    {
        cache = new PersistedQuotaCache { SavedAtUtc = DateTimeOffset.UtcNow };
        try
        {
            using var doc = JsonDocument.Parse(json);
            // userStatus and cascadeModelConfigData.clientModelConfigs as an array are required;
            // planStatus.planInfo.planName is optional.
            if (!doc.RootElement.TryGetProperty("userStatus", out var us)) return false;

            if (us.TryGetProperty("planStatus", out var ps) &&
                ps.TryGetProperty("planInfo", out var pi) &&
                pi.TryGetProperty("planName", out var pn))
                cache.PlanTier = pn.GetString() ?? "";

            if (!us.TryGetProperty("cascadeModelConfigData", out var cascade) ||
                !cascade.TryGetProperty("clientModelConfigs", out var cmc) ||
                cmc.ValueKind != JsonValueKind.Array)
                return false;

            // One bucket per model family: the first label of a family sets its fraction and reset
            // time, and later variants of that family are ignored.
            var seenModelFamily = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in cmc.EnumerateArray())
            {
                string label = item.TryGetProperty("label", out var lbl)
                    ? lbl.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(label)) continue;

                if (!cache.AvailableModels.Contains(label))
                    cache.AvailableModels.Add(label);

                // A label without quotaInfo still counts as an available model but gets no bucket.
                if (!item.TryGetProperty("quotaInfo", out var qi)) continue;

                // A missing or non-numeric remainingFraction means full quota; out-of-range values
                // are clamped to 0–1.
                double remaining = 1.0;
                if (qi.TryGetProperty("remainingFraction", out var rf) && rf.TryGetDouble(out double rfv))
                    remaining = Math.Clamp(rfv, 0.0, 1.0);

                DateTimeOffset? reset = null;
                // A reset time without an offset is read as UTC; an unparsable one leaves the
                // bucket without a reset time.
                if (qi.TryGetProperty("resetTime", out var rt) &&
                    DateTimeOffset.TryParse(rt.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var rp))
                    reset = rp.ToUniversalTime();

                string family = NormalizeModelFamily(label);
                if (seenModelFamily.Add(family))
                    cache.Buckets.Add(new PersistedQuotaBucket
                    {
                        Label = family,
                        RemainingFraction = remaining,
                        ResetTimeUtc = reset
                    });
            }

            // A response with model labels but no quota buckets still counts as a success.
            return cache.Buckets.Count > 0 || cache.AvailableModels.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removes one trailing variant suffix in parentheses, ignoring case. Example: "Gemini 4 Neon
    /// (High)" becomes "Gemini 4 Neon", while "Gemini 3 Flash" is unchanged. A label that is only a
    /// suffix, such as "(Low)", returns the original label rather than an empty string.
    /// </summary>
    private static string NormalizeModelFamily(string label)
    {
        string f = Regex.Replace(label, @"\s*\((?:XHigh|High|Medium|Low|Thinking|Fast)\)\s*$",
            "", RegexOptions.IgnoreCase).Trim();
        return string.IsNullOrWhiteSpace(f) ? label : f;
    }

    /// <summary>
    /// Labels starting with "Gemini" come first, then the lowest remaining fraction; at most five
    /// rows are shown.
    /// </summary>
    private static List<QuotaBucketItem> ConvertBucketsForUi(List<PersistedQuotaBucket> buckets, bool liveData)
    {
        var list = new List<QuotaBucketItem>();
        var now = DateTimeOffset.UtcNow;

        foreach (var b in buckets
                     .OrderByDescending(b => b.Label.StartsWith("Gemini", StringComparison.OrdinalIgnoreCase))
                     .ThenBy(b => b.RemainingFraction)
                     .Take(5))
        {
            double pct = b.RemainingFraction * 100.0;
            bool expiredCache = false;
            string resetText = "";
            // Example: a reset 2 h 5 min away gives "Reset in 2h 5m", and 30 s away gives "Reset
            // in 1m" because of Math.Max. Cached rows get a "(Cache)" suffix.
            if (b.ResetTimeUtc != null)
            {
                TimeSpan left = b.ResetTimeUtc.Value - now;
                // Once the reset time has passed, live data is shown as full and ready. Cached
                // data can no longer be trusted, so it shows 0 and is flagged as expired.
                if (left <= TimeSpan.Zero)
                {
                    if (liveData)
                    {
                        pct = 100.0;
                        resetText = "Bereit";
                    }
                    else
                    {
                        expiredCache = true;
                        pct = 0;
                        resetText = "Cache abgelaufen";
                    }
                }
                else if (left.TotalHours >= 1)
                    resetText = liveData
                        ? $"Reset in {(int)left.TotalHours}h {left.Minutes}m"
                        : $"Reset in {(int)left.TotalHours}h {left.Minutes}m (Cache)";
                else
                    resetText = liveData
                        ? $"Reset in {Math.Max(1, left.Minutes)}m"
                        : $"Reset in {Math.Max(1, left.Minutes)}m (Cache)";
            }
            else if (!liveData)
            {
                // A cached bucket without a reset time is still labeled as coming from the cache.
                resetText = "Cache";
            }

            // An expired cache row gets its own color; otherwise there are three bands split at 55
            // and 25 percent. Example: 40 % falls in the middle band.
            string color = expiredCache ? "#565F89"
                : pct >= 55 ? "#9ECE6A" : pct >= 25 ? "#E0AF68" : "#F7768E";

            // RemainingPercent is rounded to a whole number here; the color above uses the
            // unrounded value.
            list.Add(new QuotaBucketItem
            {
                Label = b.Label,
                RemainingPercent = Math.Round(pct, 0),
                IsExpiredCache = expiredCache,
                ResetText = resetText,
                ColorHex = color
            });
        }

        return list;
    }

    /// <summary>
    /// Overwrites the whole file with the latest answer; write errors are ignored, so the fallback
    /// keeps the previous copy.
    /// </summary>
    private void SaveQuotaCache(PersistedQuotaCache cache)
    {
        try
        {
            File.WriteAllText(GetQuotaCachePath(),
                JsonSerializer.Serialize(cache));
        }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing, unreadable or invalid cache file, so the fallback then leaves
    /// quotas empty.
    /// </summary>
    private PersistedQuotaCache? LoadQuotaCache()
    {
        try
        {
            string path = GetQuotaCachePath();
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<PersistedQuotaCache>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    // ---------- Tokens & Modell aus Conversation-Transkripten ----------

    /// <summary>Summiert die Token-Nutzung aus den Conversation-Transkripten.</summary>
    private void PopulateTranscriptUsage(LocalGeminiSnapshot snapshot)
    {
        // Without the root folder no usage is collected, and the snapshot keeps its zero totals.
        string root = GetGeminiRoot();
        if (!Directory.Exists(root)) return;

        // Bekannte brain-Verzeichnisse plus alle weiteren antigravity*-Ordner
        var brainRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(root, "antigravity-cli", "brain"),
            Path.Combine(root, "antigravity", "brain"),
            Path.Combine(root, "antigravity-ide", "brain")
        };
        // Any other antigravity* folder with a brain subfolder is added; the HashSet drops
        // duplicates of the three fixed paths.
        try
        {
            foreach (string distroDir in Directory.GetDirectories(root, "antigravity*"))
            {
                string brainDir = Path.Combine(distroDir, "brain");
                if (Directory.Exists(brainDir)) brainRoots.Add(brainDir);
            }
        }
        catch { }

        // Wir zeigen Tokens-Statistik der letzten 7 Tage in lokaler Zeit!
        DateTime today = DateTime.Now.Date;
        // The window covers today plus the six previous local days, seven calendar days in total.
        DateTime weekCutoff = today.AddDays(-6);
        // Collects every transcript seen in this scan; cache entries whose path is not seen are
        // removed afterwards.
        var activePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The lock covers the scan, the pruning and the aggregation, so overlapping refreshes
        // cannot change records while they are being summed.
        lock (_cacheLock)
        {
            // Alle Transkripte auflisten und inkrementell einlesen
            foreach (string brainRoot in brainRoots)
            {
                if (!Directory.Exists(brainRoot)) continue;
                string[] convDirs;
                try
                {
                    convDirs = Directory.GetDirectories(brainRoot);
                }
                catch { continue; }
                foreach (string convDir in convDirs)
                {
                    string transcriptPath = Path.Combine(convDir, ".system_generated", "logs", "transcript.jsonl");
                    if (!File.Exists(transcriptPath)) continue;

                    try
                    {
                        // A transcript not yet cached is admitted only if it or its folder changed
                        // within the window plus a two-day margin. Transcripts already cached are
                        // updated on every scan, however old they are.
                        if (!_transcriptCache.TryGetValue(transcriptPath, out var entry))
                        {
                            var fi = new FileInfo(transcriptPath);
                            // The newer of the file's and the folder's write time decides whether
                            // the transcript is still recent.
                            var updateAt = fi.LastWriteTime > new DirectoryInfo(convDir).LastWriteTime
                                           ? fi.LastWriteTime : new DirectoryInfo(convDir).LastWriteTime;

                            // Noch nicht gecachte Konversationen, die älter als das Wochenfenster plus 2 Tage sind, überspringen
                            if (updateAt < weekCutoff.AddDays(-2)) continue;

                            entry = new CachedTranscriptEntry();
                            _transcriptCache[transcriptPath] = entry;
                        }

                        activePaths.Add(transcriptPath);
                        // An IO or parse error for one file leaves its entry at the previous
                        // offset, and the scan continues with the next file.
                        UpdateTranscriptEntryIncremental(transcriptPath, entry);
                    }
                    catch { }
                }
            }

            // Remove cache entries for files/folders not in our brain dirs anymore
            foreach (var key in _transcriptCache.Keys.Where(k => !activePaths.Contains(k)).ToList())
                _transcriptCache.Remove(key);

            // Aggregation runs over every cached entry; the weekly and daily filtering happens per
            // step inside AggregateUsageLocked.
            AggregateUsageLocked(snapshot, today, weekCutoff);
        }
    }

    /// <summary>
    /// Reads only the bytes appended since LastOffset and parses them up to the last newline.
    /// Example: offset 100, file length 250, last newline at buffer index 119 → 120 bytes are
    /// parsed, the offset becomes 220, and the remaining 30 bytes are read again next time.
    /// </summary>
    private static void UpdateTranscriptEntryIncremental(string path, CachedTranscriptEntry entry)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long fileLen = fs.Length;

        // Wenn Datei kleiner geworden ist, neu parsen
        if (fileLen < entry.LastOffset)
        {
            // A file shorter than the saved offset has been rewritten, so earlier records are
            // dropped and the whole file is parsed again.
            entry.LastOffset = 0;
            entry.Records.Clear();
        }

        if (fileLen == entry.LastOffset) return;

        long bytesToRead = fileLen - entry.LastOffset;
        if (bytesToRead <= 0) return;

        fs.Seek(entry.LastOffset, SeekOrigin.Begin);
        byte[] buffer = new byte[bytesToRead];
        int totalRead = 0;
        while (totalRead < bytesToRead)
        {
            int read = fs.Read(buffer, totalRead, (int)(bytesToRead - totalRead));
            // Stops early if the stream returns fewer bytes than its reported length.
            if (read <= 0) break;
            totalRead += read;
        }

        if (totalRead <= 0) return;

        // Nur vollständige Zeilen verarbeiten
        int lastNewLine = Array.LastIndexOf(buffer, (byte)'\n', totalRead - 1);
        // With no complete line yet nothing is consumed, and the offset stays where it was.
        if (lastNewLine < 0) return;

        int completeBytes = lastNewLine + 1;
        string chunk = Encoding.UTF8.GetString(buffer, 0, completeBytes);
        ParseTranscriptChunk(chunk, entry.Records);
        // Advancing only past a newline keeps the offset on a line boundary, so a multi-byte UTF-8
        // character is never split across reads.
        entry.LastOffset += completeBytes;
        entry.LastWriteUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Turns complete JSONL lines into step records appended to target; lines that do not parse are
    /// dropped one by one.
    /// </summary>
    private static void ParseTranscriptChunk(string chunk, List<StepUsageRecord> target)
    {
        using var reader = new StringReader(chunk);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A cheap substring check skips JSON parsing for lines without either token key; a
            // line carrying only cache_read_tokens is therefore skipped.
            if (line.IndexOf("\"output_tokens\"", StringComparison.Ordinal) < 0 &&
                line.IndexOf("\"input_tokens\"", StringComparison.Ordinal) < 0) continue;

            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                long input = root.TryGetProperty("input_tokens", out var itEl) && itEl.TryGetInt64(out long it) ? it : 0;
                long cache = root.TryGetProperty("cache_read_tokens", out var ctEl) && ctEl.TryGetInt64(out long ct) ? ct : 0;
                long output = root.TryGetProperty("output_tokens", out var otEl) && otEl.TryGetInt64(out long ot) ? ot : 0;
                // A step whose three counts are all zero, or missing, adds no record.
                if (input == 0 && cache == 0 && output == 0) continue;

                // A missing model falls back to "gemini"; a non-string model throws, and the catch
                // drops the whole line.
                string model = root.TryGetProperty("model", out var modEl) ? modEl.GetString() ?? "gemini" : "gemini";

                // A missing or unparsable created_at falls back to the current time, so the step
                // is counted as today.
                DateTimeOffset ts = DateTimeOffset.UtcNow;
                if (root.TryGetProperty("created_at", out var atEl))
                {
                    if (atEl.ValueKind == JsonValueKind.String &&
                        DateTimeOffset.TryParse(atEl.GetString(),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedTs))
                        ts = parsedTs.ToUniversalTime();
                    else if (atEl.ValueKind == JsonValueKind.Number && atEl.TryGetInt64(out long epoch))
                        ts = epoch > 10_000_000_000L
                            ? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
                            : DateTimeOffset.FromUnixTimeSeconds(epoch);
                }

                target.Add(new StepUsageRecord
                {
                    TimestampUtc = ts,
                    LocalDate = ts.ToLocalTime().Date,
                    Model = model,
                    InputTokens = input,
                    CacheTokens = cache,
                    OutputTokens = output
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Must run under _cacheLock. It adds into the snapshot's totals with +=, so it expects a
    /// freshly created snapshot.
    /// </summary>
    private void AggregateUsageLocked(LocalGeminiSnapshot snapshot, DateTime today, DateTime weekCutoff)
    {
        var perModel = new Dictionary<string, ModelTokenUsageItem>(StringComparer.OrdinalIgnoreCase);
        var byDay = new Dictionary<DateTime, long>();
        // All seven days start at zero, so days with no activity still produce a bar.
        for (int i = 0; i < 7; i++) byDay[weekCutoff.AddDays(i)] = 0;

        DateTimeOffset? lastTurn = null;
        int sessionsActive = 0;

        foreach (var entry in _transcriptCache.Values)
        {
            bool convToday = false;
            foreach (var step in entry.Records)
            {
                // The latest turn is tracked over all records, including ones older than the
                // window.
                if (lastTurn == null || step.TimestampUtc > lastTurn.Value) lastTurn = step.TimestampUtc;

                if (step.LocalDate < weekCutoff) continue;
                long total = step.InputTokens + step.CacheTokens + step.OutputTokens;
                // Cost is estimated per step from its own model id, so mixed models in one
                // conversation are priced separately.
                var (costEur, savingsEur) = EstimateCostEur(step.Model, step.InputTokens, step.CacheTokens, step.OutputTokens);

                snapshot.WeekInputTokens += step.InputTokens;
                snapshot.WeekCacheTokens += step.CacheTokens;
                snapshot.WeekOutputTokens += step.OutputTokens;
                snapshot.WeekSteps++;
                snapshot.WeekEstimatedCostEur += costEur;
                // A step dated after today passes the cutoff and counts in the week totals, but
                // has no day bucket and adds no bar.
                if (byDay.ContainsKey(step.LocalDate)) byDay[step.LocalDate] += total;

                // Grouping uses the prettified name in a case-insensitive dictionary, so raw ids
                // that differ only in underscores, hyphens or case merge into one row.
                string nice = PrettifyModelId(step.Model);
                if (!perModel.TryGetValue(nice, out var mentry))
                {
                    mentry = new ModelTokenUsageItem { ModelName = nice };
                    perModel[nice] = mentry;
                }
                mentry.WeekTokens += total;
                mentry.WeekTurns += 1;

                // Cache savings are summed only for today; the week totals carry no savings
                // figure.
                if (step.LocalDate == today)
                {
                    convToday = true;
                    snapshot.TodayInputTokens += step.InputTokens;
                    snapshot.TodayCacheTokens += step.CacheTokens;
                    snapshot.TodayOutputTokens += step.OutputTokens;
                    snapshot.TodaySteps++;
                    snapshot.TodayEstimatedCostEur += costEur;
                    snapshot.TodayCacheSavingsEur += savingsEur;
                    mentry.TodayTokens += total;
                    mentry.TodayTurns += 1;
                }
            }
            // An active session is a transcript with at least one step dated today.
            if (convToday) sessionsActive++;
        }

        snapshot.LastTurnUtc = lastTurn;
        snapshot.TodayActiveSessions = sessionsActive;

        // If any model has tokens today, the top list ranks only today's models; otherwise it
        // ranks by week totals.
        bool useTodayModels = perModel.Values.Any(m => m.TodayTokens > 0);

        var sorted = (useTodayModels
                ? perModel.Values.Where(m => m.TodayTokens > 0).OrderByDescending(m => m.TodayTokens)
                : perModel.Values.OrderByDescending(m => m.WeekTokens))
            .Take(3).ToList();
        // The largest shown value, floored at 1, serves as the divisor for share bars and avoids
        // division by zero.
        long maxBase = sorted.Count > 0
            ? Math.Max(1, sorted.Max(m => useTodayModels ? m.TodayTokens : m.WeekTokens))
            : 1;
        foreach (var m in sorted)
        {
            long displayTok = useTodayModels ? m.TodayTokens : m.WeekTokens;
            int displayTurns = useTodayModels ? m.TodayTurns : m.WeekTurns;
            m.DisplayTokensText = FormatCompactTokens(displayTok);
            m.DisplayMetaText = useTodayModels
                ? $"{displayTurns} Turns (Heute)"
                : $"{displayTurns} Turns (7T)";
            // Share is measured against the top model and clamped to 6–100 so small rows stay
            // visible. Example: top model 2M tokens, another 50k → 2.5, raised to 6.
            m.SharePercent = Math.Clamp(displayTok * 100.0 / maxBase, 6, 100);
        }
        snapshot.TopModels = sorted;

        // Floored at 1 so an all-zero week divides safely.
        long maxDay = Math.Max(1, byDay.Values.Max());
        for (int i = 0; i < 7; i++)
        {
            var date = weekCutoff.AddDays(i);
            long tok = byDay[date];
            // Zero days get a height of 3; other days are scaled to a maximum of 34 with a floor
            // of 6. Example: max 1M, day 500k → 17.
            double heightPct = tok == 0 ? 3 : Math.Max(6, tok * 34.0 / maxDay);
            // Today gets a fixed label; other days use the German weekday abbreviation with its
            // trailing dot removed.
            string dayLabel = date == today
                ? "Heu"
                : date.ToString("ddd", new System.Globalization.CultureInfo("de-DE")).TrimEnd('.');
            snapshot.Last7Days.Add(new DailyTokenBar
            {
                DayLabel = dayLabel,
                TotalTokens = tok,
                NormalizedHeight = heightPct,
                TooltipText = $"{date:dd.MM.yyyy}: {FormatCompactTokens(tok)} Tokens"
            });
        }
    }

    /// <summary>Schätzwerte für Gemini/Antigravity-Modelle (USD je 1 Mio Tokens → EUR).</summary>
    private static (double eur, double savingsEur) EstimateCostEur(string rawModel, long inputTok, long cacheTok, long outputTok)
    {
        // Substrings are checked in order and the first match wins, which is why "flash-lite" must
        // be tested before "flash". Unmatched ids use the last tier.
        string m = (rawModel ?? "").ToLowerInvariant();
        double inRate, cacheRate, outRate;
        if (m.Contains("flash-lite") || m.Contains("hydrogen"))
        { inRate = 0.15; cacheRate = 0.0375; outRate = 0.6; }
        else if (m.Contains("flash") || m.Contains("carbon") || m.Contains("argon"))
        { inRate = 0.5; cacheRate = 0.125; outRate = 2.0; }
        else if (m.Contains("opus"))
        { inRate = 5.0; cacheRate = 0.5; outRate = 25.0; }
        else if (m.Contains("sonnet"))
        { inRate = 3.0; cacheRate = 0.3; outRate = 15.0; }
        else
        { inRate = 2.5; cacheRate = 0.625; outRate = 10.0; } // pro / übrige Modelle

        // Rates are USD per million tokens. Example, last tier: 1M input and 100k output → 2.5 +
        // 1.0 = 3.5 USD → 3.22 EUR.
        double usd = (inputTok * inRate + cacheTok * cacheRate + outputTok * outRate) / 1_000_000.0;
        // Savings is what the cache tokens would have cost at the input rate minus what they cost
        // at the cache rate, never negative.
        double saved = cacheTok * Math.Max(0, inRate - cacheRate) / 1_000_000.0;
        return (usd * UsdToEur, saved * UsdToEur);
    }

    /// <summary>
    /// A value type stored directly in each entry's Records list.
    /// </summary>
    private struct StepUsageRecord
    {
        public DateTimeOffset TimestampUtc;
        public DateTime LocalDate;
        public string Model;
        public long InputTokens, CacheTokens, OutputTokens;
    }

    /// <summary>
    /// Per-transcript incremental read state; LastOffset counts bytes already parsed and always
    /// ends on a line boundary.
    /// </summary>
    private class CachedTranscriptEntry
    {
        public long LastOffset { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public List<StepUsageRecord> Records { get; set; } = new();
    }

    /// <summary>
    /// One family's quota as stored in the cache file; a missing fraction defaults to full.
    /// </summary>
    private class PersistedQuotaBucket
    {
        public string Label { get; set; } = "";
        public double RemainingFraction { get; set; } = 1.0;
        public DateTimeOffset? ResetTimeUtc { get; set; }
    }

    /// <summary>
    /// Serialized with default System.Text.Json options under these property names; renaming one
    /// would make existing cache files load without that value.
    /// </summary>
    private class PersistedQuotaCache
    {
        public DateTimeOffset SavedAtUtc { get; set; }
        public string PlanTier { get; set; } = "";
        public List<string> AvailableModels { get; set; } = new();
        public List<PersistedQuotaBucket> Buckets { get; set; } = new();
    }

    /// <summary>
    /// Example: "gemini_3-pro" → parts "gemini", "3", "pro" → "Gemini 3 Pro". Parts of two
    /// characters or fewer are fully uppercased; longer parts only get their first letter raised.
    /// </summary>
    private static string PrettifyModelId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Gemini";
        string[] parts = raw.Replace("MODEL_", "").Replace("_", "-").Split('-', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts.Select(p => p.Length > 2 ? char.ToUpperInvariant(p[0]) + p.Substring(1) : p.ToUpperInvariant()));
    }

    /// <summary>
    /// Example: 1,234,567 → "1.23M" and 4,560 → "4.6k", with the current culture's decimal
    /// separator; counts below 1,000 print as invariant integers.
    /// </summary>
    public static string FormatCompactTokens(long count)
    {
        if (count >= 1_000_000) return (count / 1_000_000.0).ToString("0.00") + "M";
        if (count >= 1_000) return (count / 1000.0).ToString("0.0") + "k";
        return count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whole units are truncated, so 90 minutes gives "vor 1h"; a future timestamp has a negative
    /// delta and gives "gerade".
    /// </summary>
    public static string FormatRelativeAge(DateTimeOffset utcTimestamp)
    {
        TimeSpan delta = DateTimeOffset.UtcNow - utcTimestamp;
        if (delta.TotalSeconds < 45) return "gerade";
        if (delta.TotalMinutes < 60) return $"vor {(int)delta.TotalMinutes}m";
        if (delta.TotalHours < 24) return $"vor {(int)delta.TotalHours}h";
        return $"vor {(int)delta.TotalDays}d";
    }
}
